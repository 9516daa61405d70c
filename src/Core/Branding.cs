using System.Text.Json;

namespace ObdaRix.Core;

/// <summary>Strona, która odświeża logo po zmianie brandingu.</summary>
public interface IBrandAware
{
    void BrandingChanged();
}

/// <summary>Logo i tło z panelu, trzymane w folderze danych między uruchomieniami.</summary>
public static class Branding
{
    public static event Action? Changed;

    private static string LogoFile => Path.Combine(Config.DataDir, "brand_logo.img");
    private static string BgFile => Path.Combine(Config.DataDir, "brand_bg.img");

    public static string? LogoPath => File.Exists(LogoFile) ? LogoFile : null;
    public static string? BgPath => File.Exists(BgFile) ? BgFile : null;

    /// <summary>Reads "logo_url" and "background_url"; an empty URL drops the stored image.</summary>
    public static async Task Update(JsonElement b, CancellationToken ct)
    {
        var changed = await Fetch(b.S("logo_url"), LogoFile, ct) | await Fetch(b.S("background_url"), BgFile, ct);
        if (changed) Changed?.Invoke();
    }

    private static async Task<bool> Fetch(string url, string file, CancellationToken ct)
    {
        if (url == "")
        {
            if (!File.Exists(file)) return false;
            File.Delete(file);
            return true;
        }
        var data = await Http.Client.GetByteArrayAsync(url, ct);
        if (File.Exists(file) && (await File.ReadAllBytesAsync(file, ct)).AsSpan().SequenceEqual(data)) return false;
        await File.WriteAllBytesAsync(file, data, ct);
        return true;
    }
}
