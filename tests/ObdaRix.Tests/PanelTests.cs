/*
 * Tests for device activation and panel sync. They cover the activation screen's key, MAC and
 * status, and keeping the cached answer when the panel is unreachable or refuses the device. They
 * also cover storing branding images only once, the playlist that Continue chooses, and the
 * playlist and account screens. T.Panel points the panel at another address for the length of a
 * using scope; with localhost:9 the tests wait for the connection error text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ObdaRix.Core;
using ObdaRix.Views;
using Xunit;

namespace ObdaRix.Tests;

public class PanelTests : UiTest
{
    [AvaloniaFact]
    public async Task Activation_shows_mac_key_and_refused_status()
    {
        var w = await T.Window();
        // The window starts on the activation page and shows this status only after its own sync,
        // so the test waits for it rather than asserting at once.
        await T.Until(() => T.Texts(w).Contains("Status: inactive"));
        var d = Repo.Device!;
        // The key must be six uppercase hex digits and the MAC six colon-separated hex pairs, and
        // both must appear on screen.
        Assert.Matches("^[0-9A-F]{6}$", d.Key);
        Assert.Contains(d.Key, T.Texts(w));
        Assert.Contains(DeviceId.Mac, T.Texts(w));
        Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", DeviceId.Mac);
        // An inactive device cannot watch, so Przejdź dalej stays hidden.
        Assert.False(d.CanWatch);
        Assert.False(T.Find(w, "Przejdź dalej")!.IsVisible);
        Assert.IsType<ActivationPage>(w.Current);
    }

    [AvaloniaFact]
    public async Task Activation_keeps_cached_status_when_panel_is_down()
    {
        // A successful sync first fills the cache that the offline window falls back to.
        await PanelApi.Sync();
        using var _ = T.Panel("http://localhost:9");
        var w = await T.Window();
        await T.Until(() => T.Texts(w).Any(t => t.StartsWith("Brak połączenia z panelem")));
        // Once the connection error shows, the cached inactive status must still be displayed and
        // kept on the device.
        Assert.Contains("Status: inactive", T.Texts(w));
        Assert.Equal("inactive", Repo.Device!.Status);
    }

    [AvaloniaFact]
    public async Task Refused_sync_throws_and_keeps_the_cached_answer()
    {
        await PanelApi.Sync();
        var cached = Prefs.LastSync;
        var secret = Prefs.Secret;
        // A different secret makes the panel refuse; Sync must throw and leave LastSync and the
        // cached device unchanged.
        Prefs.Secret = "another-device";
        try
        {
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => PanelApi.Sync());
            Assert.Contains("innego urządzenia", e.Message);
            Assert.Equal(cached, Prefs.LastSync);
            Assert.Equal("inactive", PanelApi.Cached()!.Status);
        }
        finally { Prefs.Secret = secret; }
        // A reply without ok set is treated as a panel error.
        Assert.Equal("Błąd panelu", Assert.Throws<InvalidOperationException>(() => PanelApi.Parse("{\"device\":{}}")).Message);
    }

    [AvaloniaFact]
    public async Task Branding_is_stored_once_and_shown()
    {
        // Deleting the stored logo and background makes the first sync fetch them again, so
        // Changed fires once and the second sync finds them already stored.
        foreach (var f in new[] { Branding.LogoPath, Branding.BgPath }) if (f != null) File.Delete(f);
        var changed = 0;
        Action count = () => changed++;
        Branding.Changed += count;
        try { await PanelApi.Sync(); await PanelApi.Sync(); }
        finally { Branding.Changed -= count; }
        Assert.Equal(1, changed);
        Assert.NotNull(Branding.BgPath);
        // The stub's logo is 400 px wide; the bundled placeholder is not.
        Assert.Equal(400, Ui.LogoBitmap().PixelSize.Width);
    }

    [AvaloniaTheory]
    [InlineData(1, null, typeof(HomePage), "1")]
    [InlineData(3, null, typeof(PlaylistsPage), null)]
    [InlineData(3, "2", typeof(HomePage), "2")]
    public async Task Continue_picks_single_or_saved_playlist_else_the_list(int count, string? saved, Type page, string? picked)
    {
        // The device is copied with its first count playlists. With LastSync cleared and the panel
        // unreachable, it is assigned after the error shows, so Continue picks the only playlist,
        // the saved one, or else opens PlaylistsPage.
        var d = await T.Active();
        d = d with { Playlists = d.Playlists.Take(count).ToList() };
        Prefs.LastSync = null;
        Prefs.PlaylistId = saved;
        using var _ = T.Panel("http://localhost:9");
        var w = await T.Window();
        await T.Until(() => T.Texts(w).Any(t => t.StartsWith("Brak połączenia")));
        Repo.Device = d;
        T.Click(w, "Przejdź dalej");
        await T.Until(() => w.Current?.GetType() == page);
        if (picked != null) Assert.Equal(picked, Repo.Playlist!.Id);
    }

    [AvaloniaFact]
    public async Task Playlists_show_expiry_and_enter_selects()
    {
        Repo.Device = await T.Active();
        var w = await T.Window();
        var page = new PlaylistsPage(true);
        w.Replace(page);
        var until = Fmt.Date(DateTime.Today.AddDays(90));
        // Xtream and its get.php list have an account; the plain list has none.
        await T.Until(() => T.Texts(page).Count(t => t.EndsWith("ważna do: " + until)) == 2);
        var list = T.All<ListBox>(page).Single();
        // Index 2 is the third playlist, id 3; Enter must select it and return to HomePage.
        list.SelectedIndex = 2;
        T.Key(list, Key.Enter);
        Assert.Equal("3", Repo.Playlist!.Id);
        Assert.IsType<HomePage>(w.Current);
    }

    [AvaloniaFact]
    public async Task Account_screen_shows_expiry_and_connections()
    {
        await T.Select(0);
        var w = await T.Window();
        w.Push(new ActivationPage(true));
        // The account screen shows zero of two connections and the 90-day expiry of the selected
        // playlist's account.
        await T.Until(() => T.Texts(w).Any(t => t.Contains("Połączenia: 0 / 2")));
        Assert.Contains(T.Texts(w), t => t.Contains("Ważna do: " + Fmt.Date(DateTime.Today.AddDays(90))));
    }
}
