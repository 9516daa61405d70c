/*
 * Decides whether a newer update is offered, streams the installer to the temp folder while
 * reporting percentage progress, checks its first two bytes, and launches it; callers run
 * Download, then pass the returned path to RunInstaller.
 */
namespace ObdaRix.Core;

/// <summary>
/// Self-update: we download the installer to the temp folder, check that it is
/// a Windows executable, and start it with /S /RUN.
/// </summary>
public static class Updater
{
    /// <summary>
    /// True only for a non-null entry with a higher VersionCode than Config.VersionCode and a
    /// non-empty Url.
    /// </summary>
    public static bool Available(UpdateInfo u) => u is not null && u.VersionCode > Config.VersionCode && u.Url != "";

    public static async Task<string> Download(UpdateInfo u, IProgress<double>? progress, CancellationToken ct)
    {
        // The name depends only on the version code, so downloading the same update again
        // overwrites the earlier file.
        var path = Path.Combine(Path.GetTempPath(), $"ObdaRix-Setup-{u.VersionCode}.exe");
        using var r = await Http.Client.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        // Without a Content-Length header, total stays 0 and no progress is reported.
        var total = r.Content.Headers.ContentLength ?? 0;
        await using var src = await r.Content.ReadAsStreamAsync(ct);
        await using (var dst = File.Create(path))
        {
            var buf = new byte[64 * 1024];
            long done = 0; int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Example: 3 MB received of a 12 MB file reports 25.0.
                if (total > 0) progress?.Report(done * 100.0 / total);
            }
        }
        // Is it really an executable? (Windows executables start with "MZ")
        await using var chk = File.OpenRead(path);
        // The write stream is closed by the block above before the file is reopened here; a file
        // shorter than two bytes also fails the check.
        var hdr = new byte[2];
        if (await chk.ReadAsync(hdr, ct) != 2 || hdr[0] != 'M' || hdr[1] != 'Z')
            throw new InvalidOperationException("Pobrany plik nie jest instalatorem Windows.");
        return path;
    }

    /// <summary>
    /// The shell starts it on Windows; elsewhere the file is run directly, so a system that cannot
    /// run it fails here instead of handing it to a file opener.
    /// </summary>
    public static void RunInstaller(string path)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/S /RUN") { UseShellExecute = OperatingSystem.IsWindows() });
}
