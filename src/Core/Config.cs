namespace ObdaRix.Core;

/// <summary>Adres panelu, wersja programu i folder danych.</summary>
public static class Config
{
    // The panel's address comes from the environment; the default is the stub server on this machine.
    public static string PanelUrl =>
        Environment.GetEnvironmentVariable("OBDARIX_PANEL_URL") is { Length: > 0 } u ? u.TrimEnd('/') : "http://localhost:8090";

    public const string VersionName = "1.0.0";
    public const int VersionCode = 100;

    private static string? _dataDir;

    /// <summary>Created on first use, so Prefs can write prefs.json there.</summary>
    public static string DataDir => _dataDir ??= Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaRix")).FullName;
}

/// <summary>Dziennik w pliku obok danych.</summary>
public static class Log
{
    private static readonly object L = new();

    public static void Info(string msg) => Write("INFO " + msg);

    public static void Error(string msg, Exception? e) => Write("ERROR " + msg + (e is null ? "" : ": " + e));

    private static void Write(string line)
    {
        try { lock (L) File.AppendAllText(Path.Combine(Config.DataDir, "obdarix.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n"); }
        catch { }
    }
}
