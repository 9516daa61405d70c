/*
 * Headless UI tests that drive the home page, settings, parental PIN, history clearing and the
 * update flow through the shared window from UiTest, using the T helpers to read texts, click
 * buttons and answer dialogs. Several tests change process-wide state in Prefs, Repo or a private
 * static field of HomePage. They put that state back in finally blocks or at the end, so later
 * tests start from the defaults they expect.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ObdaRix.Core;
using ObdaRix.Views;
using Xunit;

namespace ObdaRix.Tests;

public class HomeTests : UiTest
{
    [AvaloniaFact]
    public async Task Home_shows_notices_reminder_update_offer_and_opens_each_screen()
    {
        var w = await T.Window();
        // The device is made active with an expiry three days ahead, so the home page's reminder
        // must read that same day as formatted by Fmt.Date.
        var d = Repo.Device = await T.Active(DateTime.Today.AddDays(3).ToString("yyyy-MM-dd"));
        Repo.Select(d.Playlists[0]);
        // The offer is made once per run; an earlier test may have had it.
        typeof(HomePage).GetField("_updateOffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        // Reset builds a fresh HomePage only after the offer flag is cleared and a playlist is
        // selected, so the new page sees both.
        w.Reset(new HomePage());
        Assert.Contains("Witamy w ObdaRix", T.Texts(w));
        Assert.Contains(T.Texts(w), t => t.StartsWith("Ważność urządzenia kończy się " + Fmt.Date(DateTime.Today.AddDays(3))));
        // The stub offers a newer build once.
        var offer = await T.Dialog("Aktualizacja");
        T.Click(offer, "Później");
        // Each tile must push its own page type: VodPage serves both Filmy and Seriale, and Konto
        // leads to ActivationPage.
        foreach (var (tile, page) in new[] { ("Telewizja", typeof(LivePage)), ("Filmy", typeof(VodPage)), ("Seriale", typeof(VodPage)),
                     ("Playlisty", typeof(PlaylistsPage)), ("Konto", typeof(ActivationPage)), ("Ustawienia", typeof(SettingsPage)) })
        {
            T.Click(w.Current!, tile);
            Assert.IsType(page, w.Current);
            // A page still loading would keep the catalogue's lock past this test.
            await T.Until(() => T.All<ProgressBar>(w.Current!).All(b => !b.IsVisible));
            // Back must pop the pushed page and land on HomePage again before the next tile is
            // tried.
            w.Back();
            Assert.IsType<HomePage>(w.Current);
        }
        w.Reset(new HomePage());
        // After a fresh reset, no owned dialog, such as the declined update offer, may still be
        // visible.
        Assert.DoesNotContain(w.OwnedWindows, x => x.IsVisible);
    }

    [AvaloniaFact]
    public async Task Settings_are_saved_kept_after_restart_and_take_effect()
    {
        // Selecting the first playlist sets Repo.Xtream, which the live URL check below relies on.
        await T.Select(0);
        var w = await T.Window();
        var page = new SettingsPage();
        w.Push(page);
        // Full screen is left alone: the headless window does not settle in it.
        var boxes = T.All<CheckBox>(page)[..6];
        // Flipping each of the first six boxes makes the expected saved values the negations of
        // the defaults; the finally block flips them back.
        foreach (var b in boxes) b.IsChecked = !b.IsChecked;
        // The second radio button selects the other live format; selecting the first one again
        // restores ts, as checked after the finally block.
        T.All<RadioButton>(page)[1].IsChecked = true;
        try
        {
            T.Click(page, "Zapisz");
            // Flush then Init writes the preferences out and reads them back, so the values below
            // must survive a reload as they would a restart.
            Prefs.Flush();
            Prefs.Init();
            Assert.Equal([false, false, true, false, true, false],
                [Prefs.Time24h, Prefs.AutoLockAdult, Prefs.HideLocked, Prefs.HwDecode, Prefs.LargeBuffer, Prefs.AutoplayNext]);
            // With Time24h now off, 13:05 formats as a 12-hour time.
            Assert.Equal("1:05 PM", Fmt.Time(new DateTime(2026, 1, 1, 13, 5, 0)));
            // The loaded lists are dropped; live URLs are built anew with the new format.
            Assert.Empty(Repo.Live);
            // The new format changes the built URL suffix to .m3u8 for stream 101 of the demo
            // account.
            Assert.EndsWith("/live/demo/demo123/101.m3u8", (await Repo.Xtream!.LiveStreams())[0].Url);
        }
        finally
        {
            // Restoring in finally keeps the toggled settings out of later tests even when an
            // assertion above fails.
            foreach (var b in boxes) b.IsChecked = !b.IsChecked;
            T.All<RadioButton>(page)[0].IsChecked = true;
            T.Click(page, "Zapisz");
        }
        Assert.True(Prefs.Time24h);
        Assert.Equal("ts", Prefs.LiveFormat);
    }

    [AvaloniaFact]
    public async Task Hidden_locked_categories_leave_the_list()
    {
        await T.Select(0);
        // HideLocked is a global preference, so it is reset in finally and other tests still see
        // the adult category.
        Prefs.HideLocked = true;
        try
        {
            var w = await T.Window();
            var page = new LivePage();
            w.Push(page);
            var cats = T.All<ListBox>(page)[0];
            await T.Until(() => cats.ItemCount > 0);
            // The locked adult category must be missing from the category list itself, not merely
            // left empty.
            Assert.DoesNotContain((List<Category>)cats.ItemsSource!, c => c.Name == "XXX Dorośli");
        }
        finally { Prefs.HideLocked = false; }
    }

    [AvaloniaFact]
    public async Task Pin_change_asks_the_current_pin_first()
    {
        var w = await T.Window();
        var page = new SettingsPage();
        w.Push(page);
        var old = Prefs.Pin;
        T.Click(page, "Zmień PIN");
        // A wrong PIN, the current one with a digit appended, must end the flow with no dialog
        // left open and no prompt for a new PIN.
        await T.Answer("Podaj PIN rodzicielski", old + "9");
        Assert.DoesNotContain(w.OwnedWindows, x => x.IsVisible);
        T.Click(page, "Zmień PIN");
        // The right PIN leads to a second prompt, and its answer becomes the stored PIN.
        await T.Answer("Podaj PIN rodzicielski", old);
        await T.Answer("Nowy PIN", "4321");
        Assert.Equal("4321", Prefs.Pin);
        Prefs.Pin = old;
    }

    [AvaloniaFact]
    public async Task Clear_history_after_confirmation()
    {
        await T.Select(0);
        // A recent entry and a saved playback position are both created, so the test shows that
        // clearing history removes both.
        Repo.AddRecent(Section.Vod, "201");
        Prefs.SetPosition("vod_201", 5000);
        var w = await T.Window();
        var page = new SettingsPage();
        w.Push(page);
        T.Click(page, "Wyczyść historię");
        T.Click(await T.Dialog("Historia"), "Tak");
        Assert.Empty(Repo.Recent(Section.Vod));
        // A cleared position reads back as zero.
        Assert.Equal(0, Prefs.Position("vod_201"));
    }

    [AvaloniaTheory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public async Task Forced_update_that_cannot_start_closes_the_app_only_after_a_sync(bool manual, bool stays)
    {
        var w = await T.Window();
        var closed = false;
        w.Closed += (_, _) => closed = true;
        // The panel's offer is copied with Force set, so the flow opens with the mandatory-update
        // dialog.
        var u = (await PanelApi.CheckUpdate())! with { Force = true };
        var run = UpdateFlow.Run(u, manual);
        T.Click(await T.Dialog("Wymagana aktualizacja"), "OK");
        // The stub's file passes the MZ check, but this system cannot start it.
        var alert = await T.Dialog("Aktualizacja");
        Assert.StartsWith("Nie udało się pobrać aktualizacji: ", T.Texts(alert)[1]);
        T.Click(alert, "OK");
        // Waiting for Run to finish means the close decision has been made before Closed is
        // checked.
        await T.Until(() => run.IsCompleted);
        // With manual false the window must have closed; with manual true it must stay open.
        Assert.Equal(stays, !closed);
    }

    [AvaloniaFact]
    public async Task Update_offers_and_download()
    {
        // The panel's current offer must be newer than this build and point at a Windows
        // installer.
        var u = (await PanelApi.CheckUpdate())!;
        Assert.True(Updater.Available(u));
        var file = await Updater.Download(u, null, default);
        // A downloaded installer must begin with the MZ executable header.
        Assert.Equal("MZ"u8.ToArray(), File.ReadAllBytes(file)[..2]);
        // Pointing the offer at a page that is not an executable makes Download throw
        // InvalidOperationException with its fixed message.
        var notExe = u with { Url = Config.PanelUrl + "/portal" };
        Assert.Equal("Pobrany plik nie jest instalatorem Windows.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.Download(notExe, null, default))).Message);

        // An offer is not available when its version code equals the running one or when its URL
        // is empty.
        Assert.False(Updater.Available(u with { VersionCode = Config.VersionCode }));
        Assert.False(Updater.Available(u with { Url = "" }));
        // Offer builds a minimal panel reply: Parse sets LatestUpdate for version 101 with an .exe
        // URL, query string included, and clears it for an .apk URL or for version 0.
        string Offer(int code, string url) =>
            $"{{\"ok\":true,\"device\":{{}},\"update\":{{\"version_code\":{code},\"url\":\"{url}\"}}}}";
        PanelApi.Parse(Offer(101, "http://h/setup.exe?t=1"));
        Assert.NotNull(PanelApi.LatestUpdate);
        PanelApi.Parse(Offer(101, "http://h/app.apk"));
        Assert.Null(PanelApi.LatestUpdate);
        PanelApi.Parse(Offer(0, "http://h/setup.exe"));
        Assert.Null(PanelApi.LatestUpdate);
    }
}
