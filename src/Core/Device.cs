/*
 * Holds the records built from the panel's device reply and gives the device a fixed identity. Mac
 * and Secret are made on first read and cached in Prefs through ??=, so every later read returns
 * the same values.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace ObdaRix.Core;

public record DeviceInfo(
    string Mac, string Key, string Status, DateTime? ExpiresAt, string Message, string PortalUrl,
    List<Playlist> Playlists, List<Notice> Notices, int RemindDays)
{
    /// <summary>Only an active or trial device may watch.</summary>
    public bool CanWatch => Status is "active" or "trial";
}

public record Playlist(string Id, string Name, string Type, string Url, string Username, string Password, string EpgUrl)
{
    public bool IsXtream => Type == "xtream";
}

public record Notice(string Id, string Title, string Body, string CreatedAt);

public record UpdateInfo(int VersionCode, string VersionName, string Notes, bool Force, string Url);

/// <summary>Tożsamość urządzenia dla panelu: MAC, sekret i model.</summary>
public static class DeviceId
{
    /// <summary>
    /// The first adapter address that passes FirstMac's filter wins. A random address is made only
    /// when none passes or when the lookup throws.
    /// </summary>
    public static string Mac => Prefs.Mac ??= FirstMac() ?? RandomMac();

    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters.
    /// </summary>
    public static string Secret => Prefs.Secret ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static string Model => Environment.MachineName;

    private static string? FirstMac()
    {
        try
        {
            // Loopback adapters are skipped, and so is any address that is not six bytes long or
            // is all zeros.
            var b = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(a => a.Length == 6 && a.Any(x => x != 0));
            return b is null ? null : Format(b);
        }
        catch { return null; }
    }

    // Locally administered, unicast.
    private static string RandomMac()
    {
        var b = RandomNumberGenerator.GetBytes(6);
        // Example: a first byte of 0x3F becomes 0x3E after the mask and stays 0x3E after the OR. A
        // first byte of 0x41 becomes 0x40, then 0x42.
        b[0] = (byte)((b[0] & 0xFE) | 0x02);
        return Format(b);
    }

    private static string Format(byte[] b) => string.Join(":", b.Select(x => x.ToString("X2")));
}
