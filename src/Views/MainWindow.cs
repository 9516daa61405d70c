using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using ObdaRix.Core;

namespace ObdaRix.Views;

/// <summary>Shared libVLC instance so playback can move between pages.</summary>
public static class Player
{
    private static readonly object InitLock = new();
    private static LibVLC? _lib;
    private static MediaPlayer? _mp;
    // Play and the queued Stop take turns; a Stop gives way to any Play that came after it.
    private static readonly object PlayLock = new();
    private static int _plays;
    public static string? InitError { get; private set; }
    /// <summary>First libVLC use initializes the engine. Touching this
    /// from the splash page keeps the first stream instant.</summary>
    public static void Preload()
    {
        // Runs on a pool thread so native loading does not block the UI. Only the side effect of
        // creating the engine matters.
        _ = Task.Run(() => { _ = Mp; });
    }

    public static MediaPlayer? Mp
    {
        get
        {
            // Fast path without the lock. Once init has succeeded or failed, the outcome never
            // changes, so a failed engine is never retried and Mp stays null.
            if (_mp != null || InitError != null) { return _mp; }
            lock (InitLock)
            {
                // Check again under the lock, because the Preload pool task may have finished init
                // while this thread waited.
                if (_mp != null || InitError != null) { return _mp; }
                try
                {
                    LibVLCSharp.Shared.Core.Initialize();
                    _lib = new LibVLC(
                        "--http-reconnect",
                        "--no-drop-late-frames",
                        "--no-skip-frames",
                        "--avcodec-skiploopfilter=1",
                        // Hide VLC's own OSD banners/title (we have our own HUD)
                        "--quiet", "--no-video-title-show", "--audio-time-stretch",
                        "--no-osd", "--no-snapshot-preview",
                        "--no-mouse-events", "--no-keyboard-events",
                        "--http-user-agent=VLC/3.0.20 LibVLC/3.0.20");
                    _mp = new MediaPlayer(_lib)
                    {
                        EnableHardwareDecoding = Prefs.HwDecode,
                        EnableKeyInput = false, EnableMouseInput = false
                    };
                    _mp.Volume = Prefs.Volume;
                }
                catch (Exception ex)
                {
                    // Setting InitError makes every later Mp call return at once without retrying.
                    InitError = ex.Message;
                    Log.Error("libVLC", ex);
                }
            }
            return _mp;
        }
    }

    /// <summary>URL the engine is currently playing/loading (null after Stop).</summary>
    public static string? CurrentUrl { get; private set; }

    public static void Play(string url, long startMs = 0)
    {
        var mp = Mp;
        if (mp is null || _lib is null) { return; }
        CurrentUrl = url;
        using var media = new Media(_lib, new Uri(url));
        // Instant-zap knobs
        media.AddOption(":network-caching=" + (Prefs.LargeBuffer ? 5000 : 1500));
        media.AddOption(":http-user-agent=VLC/3.0.20 LibVLC/3.0.20");
        if (!Prefs.HwDecode)
        {
            media.AddOption(":avcodec-hw=none");
            media.AddOption(":deinterlace=-1");
            media.AddOption(":deinterlace-mode=yadif");
        }
        // start-time is in whole seconds. For example, startMs 90500 becomes 90 and the remaining
        // 500 ms are dropped.
        if (startMs > 0) { media.AddOption(":start-time=" + startMs / 1000); }
        // Applied on every play so a changed HwDecode preference takes effect without recreating
        // the engine.
        mp.EnableHardwareDecoding = Prefs.HwDecode;
        lock (PlayLock) { _plays++; mp.Play(media); }
        // VLC resets the volume at every Play() – re-assert it here so the
        // very first zap after app start also respects the saved level.
        mp.Volume = Prefs.Volume;
    }

    /// <summary>
    /// A null V means the default fit. "fill" and "orig" are handled specially by SetAspect, and
    /// every other value is passed to libVLC as a ratio.
    /// </summary>
    public static readonly (string Label, string? V)[] AspectModes =
    {
        ("Dopasuj (domyślnie)", null),   // LetterBox/pillarbox, never crop
        ("Wypełnij ekran", "fill"),       // stretches to the view's ratio
        ("16:9", "16:9"),
        ("4:3", "4:3"),
        ("21:9", "21:9"),
        ("Oryginalny rozmiar", "orig"),
    };

    /// <summary>Wait for the view's native window before playing, otherwise
    /// libVLC opens its own top-level window.
    /// Bounded wait, and silently abandons if a newer URL superseded this one.</summary>
    public static async void PlayIn(PtVideoView view, string url, long startMs = 0)
    {
        var mp = Mp;
        if (mp is null) { return; }
        // Set before waiting so that a later PlayIn or Stop overwrites it and this call gives up.
        CurrentUrl = url;
        // Polls up to 60 × 30 ms, about 1.8 s, until the view holds this player and it has a
        // native window handle.
        for (int i = 0; i < 60; i++)
        {
            if (view.MediaPlayer == mp && (mp.Hwnd != IntPtr.Zero || mp.XWindow != 0)) { break; }
            await Task.Delay(30);
        }
        // A newer PlayIn or Stop replaced the URL during the wait. Playing now would override it.
        if (CurrentUrl != url) { return; }
        // Timed out, so playback is skipped rather than letting libVLC open a separate window.
        if (view.MediaPlayer != mp || (mp.Hwnd == IntPtr.Zero && mp.XWindow == 0))
        {
            Log.Info("Brak okna wideo");
            return;
        }
        // Only the part before '?' is logged, so the query string never reaches the log.
        Log.Info($"play {url.Split('?')[0]} start={startMs} hwnd={mp.Hwnd} xw={mp.XWindow}");
        Play(url, startMs);
    }

    public static void Stop()
    {
        CurrentUrl = null;
        // Reads the field, not Mp, so stopping never triggers engine init.
        var mp = _mp;
        if (mp is null) { return; }
        // Never stop() on the UI thread (it can block while the engine tears
        // down). VLC finishes on a pool thread, unless a newer Play has started meanwhile.
        var plays = _plays;
        ThreadPool.QueueUserWorkItem(_ => { lock (PlayLock) { if (_plays == plays) try { mp.Stop(); } catch {} } });
    }

    /// <summary>Synchronous engine stop for teardown (window close). Call it
    /// before the native VideoView window is destroyed.</summary>
    public static void StopNow()
    {
        CurrentUrl = null;
        try { _mp?.Stop(); } catch {}
    }

    /// <summary>Dispose the engine instance so the process can exit cleanly.
    /// libVLC's native core keeps the process alive otherwise – the window
    /// disappears on close but Task Manager still shows it as running.</summary>
    public static void Shutdown()
    {
        try
        {
            // The player is stopped and disposed before the LibVLC instance it was created from.
            _mp?.Stop();
            _mp?.Dispose();
            _lib?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// i indexes AspectModes, so an out-of-range value throws. The view size is used only by
    /// "fill".
    /// </summary>
    public static void SetAspect(int i, double viewW, double viewH)
    {
        var mp = Mp;
        if (mp is null) { return; }
        var v = AspectModes[i].V;
        mp.Scale = 0f;   // 0 = fit to the view (clears custom zoom)
        switch (v)
        {
            case "fill":
            {
                mp.CropGeometry = null;
                // A 1280.6×720 view gives "1280:720", because fractions are truncated.
                mp.AspectRatio = $"{(int)viewW}:{(int)viewH}";
                break;
            }
            case "orig":
            {
                mp.AspectRatio = null; mp.CropGeometry = null;
                mp.Scale = 1f;   // real pixel size
                break;
            }
            case null:
            {
                mp.AspectRatio = null; mp.CropGeometry = null;
                break;
            }
            default:
            {
                mp.CropGeometry = null;
                mp.AspectRatio = v;
                break;
            }
        }
    }
}

/// <summary>App shell: global page navigation (no animations), bottom-left
/// toast notifications, branding hooks and application-wide key routing.</summary>
public class MainWindow : Window
{
    public static MainWindow Instance { get; private set; } = null!;

    readonly Image _bg;
    readonly Border _bgShade;
    readonly ContentControl _host;
    /// <summary>
    /// The top is the visible page. Pages below stay alive and are shown again on Back.
    /// </summary>
    readonly Stack<Page> _stack = new();
    // Bottom-left toast
    readonly Border _toast;
    readonly TextBlock _toastText;
    DispatcherTimer? _toastTimer;
    /// <summary>
    /// Restored on leaving full screen. Starting fullscreen from prefs leaves it at Maximized.
    /// </summary>
    WindowState _beforeFull = WindowState.Maximized;

    public MainWindow()
    {
        Instance = this;
        Title = "ObdaRix";
        Width = 1280; Height = 760; MinWidth = 1000; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;
        try { Icon = new WindowIcon(Ui.Asset("icon.png")); } catch {}

        _bg = new Image { Stretch = Stretch.UniformToFill };
        _bgShade = new Border { Background = new SolidColorBrush(Color.Parse("#33000000")) };
        _host = new ContentControl();
        _toastText = new TextBlock { Foreground = Brushes.White, FontSize = 16,
            TextWrapping = TextWrapping.Wrap };
        _toast = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E6141414")),
            BorderBrush = Ui.Red, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(18, 10),
            Child = _toastText, IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 40), MaxWidth = 700,
            IsHitTestVisible = false
        };

        // Children stack in order: background, shade, page, then toast on top.
        var root = new Grid();
        root.Children.Add(_bg);
        root.Children.Add(_bgShade);
        root.Children.Add(_host);
        root.Children.Add(_toast);
        Content = root;

        LoadBackground();
        // Posting keeps the reload on the UI thread whichever thread raises Changed.
        Branding.Changed += () => Dispatcher.UIThread.Post(LoadBackground);

        // Tunnel routing sees keys before the focused control does, so F11 and Back reach the
        // window first.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel, handledEventsToo: false);
        Opened += (_, _) =>
        {
            WindowState = Prefs.StartFullscreen ? WindowState.FullScreen : WindowState.Maximized;
            Push(new ActivationPage(false));
            // Warms the engine after the first page is shown.
            Player.Preload();
        };
        // Stops synchronously while the native video window still exists, then persists prefs.
        Closing += (_, _) => { Player.StopNow(); Prefs.Flush(); };
    }

    public void LoadBackground()
    {
        Bitmap? bmp = null;
        var path = Branding.BgPath;
        if (path != null)
        {
            // Decoded at 1920 px wide to bound memory. An unreadable file falls back to the
            // bundled bg.jpg.
            try { using var fs = File.OpenRead(path); bmp = Bitmap.DecodeToWidth(fs, 1920); }
            catch { }
        }
        _bg.Source = bmp ?? (IImage)Ui.Asset("bg.jpg");
        // Every page on the stack is notified, not just the visible one.
        foreach (var p in _stack)
        {
            if (p is IBrandAware ba) { ba.BrandingChanged(); }
        }
    }

    // ---------- Navigation ----------
    public Page? Current => _stack.Count > 0 ? _stack.Peek() : null;

    void Show(Page p)
    {
        _host.Content = p;
        // Pages that draw full-screen content can hide the backdrop and its shade.
        _bg.IsVisible = _bgShade.IsVisible = p.ShowBackground;
        p.OnShown();
        // Loaded priority lets the page and layout settle first. Focus moves only if it is not
        // already inside the page.
        Dispatcher.UIThread.Post(() =>
        {
            // keep focus if the page already moved it somewhere sensible
            if (FocusManager?.GetFocusedElement() is not Visual v || !p.IsVisualAncestorOf(v))
            {
                p.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    public void Push(Page p) { Current?.OnHidden(); _stack.Push(p); Show(p); }
    public void Replace(Page p)
    {
        if (_stack.Count > 0) { _stack.Pop().OnHidden(); }
        _stack.Push(p); Show(p);
    }
    public void Reset(Page p)
    {
        // Every page gets OnHidden, top first, before the stack holds only p.
        while (_stack.Count > 0) { _stack.Pop().OnHidden(); }
        _stack.Push(p); Show(p);
    }

    /// <summary>App-level Back (remote Back button / Escape). Exiting is
    /// always confirmed and completely undo-able: 'Nie' keeps the app open.</summary>
    public async void Back()
    {
        var cur = Current;
        // OnBack returning false means the page consumed Back itself.
        if (cur is null || !cur.OnBack()) { return; }
        // The root page is never popped. Back on it asks to exit instead.
        if (_stack.Count <= 1)
        {
            if (await Ui.Confirm("Wyjście", "Zamknąć ObdaRix?")) { Close(); }
            return;
        }
        _stack.Pop().OnHidden();
        Show(_stack.Peek());
    }

    public void ToggleFullScreen()
    {
        if (WindowState == WindowState.FullScreen)
        {
            // If the saved state was itself FullScreen, fall back to Maximized so this branch
            // always leaves full screen.
            WindowState = _beforeFull == WindowState.FullScreen ? WindowState.Maximized : _beforeFull;
        }
        else
        {
            _beforeFull = WindowState;
            WindowState = WindowState.FullScreen;
        }
    }

    /// <summary>Honour the Settings toggle: only acts on an actual change so a
    /// manual toggle (F11) sticks until the next explicit Save.</summary>
    public void SetFullScreen(bool on)
    {
        if (on && WindowState != WindowState.FullScreen)
        {
            _beforeFull = WindowState; WindowState = WindowState.FullScreen;
        }
        else if (!on && WindowState == WindowState.FullScreen && !Prefs.StartFullscreen)
        {
            WindowState = _beforeFull == WindowState.FullScreen ? WindowState.Maximized : _beforeFull;
        }
    }

    void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; return; }
        // The page gets the key next. If it returns true, Back handling is skipped.
        if (Current?.OnKey(e) == true) { e.Handled = true; return; }
        // Backspace acts as Back only outside a TextBox, so it can still delete text.
        var typing = FocusManager?.GetFocusedElement() is TextBox;
        if (e.Key == Key.Escape || e.Key == Key.BrowserBack ||
            (e.Key == Key.Back && !typing))
        {
            e.Handled = true; Back();
        }
    }

    // ---------- Toast ----------
    public void ShowToast(string msg)
    {
        _toastText.Text = msg;
        _toast.IsVisible = true;
        // Each call restarts the 3 s countdown. The old timer is stopped so it cannot hide the new
        // message early.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _toastTimer.Tick += (_, _) =>
        {
            _toast.IsVisible = false;
            // One-shot: the toast hides on the first tick.
            _toastTimer?.Stop();
        };
        _toastTimer.Start();
    }
}
