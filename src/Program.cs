/*
 * Starts the desktop app. It first logs unhandled exceptions and unobserved task exceptions, then
 * exits if another instance is running, loads preferences and runs the Avalonia lifetime.
 */
using Avalonia;
using ObdaRix.Core;
using System;
using System.Threading;

namespace ObdaRix;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("Unhandled", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Log.Error("Task", e.Exception); e.SetObserved(); };
        // The mutex is held until Main returns, so a second launch gets first as false and exits
        // before loading preferences.
        using var mutex = new Mutex(true, @"Local\ObdaRix-SingleInstance", out var first);
        if (!first) return;
        Prefs.Init();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
