/*
 * Tests of the player page's key handling, reconnect cancelling and resume saving, driving
 * PlayerPage through OnKey and watching the shared Player state. Because no native window hosts
 * video, two tests wait and then call Player.Play directly.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ObdaRix.Core;
using ObdaRix.Views;
using Xunit;

namespace ObdaRix.Tests;

public class PlayerTests : UiTest
{
    /// <summary>
    /// Press calls OnKey directly with a bare key event, with no routed input involved.
    /// </summary>
    private static void Press(PlayerPage p, Key k) => p.OnKey(new KeyEventArgs { Key = k });

    [AvaloniaFact]
    public async Task Live_player_zaps_around_the_list_and_picks_typed_numbers()
    {
        await T.Select(0);
        var live = await Repo.LoadLive();
        var w = await T.Window();
        var items = live.Select(c => new PlayItem($"{c.Num}. {c.Name}", c.Url, Section.Live, Channel: c)).ToList();
        // Starting at the last channel lets the test check that Down wraps to the first and PageUp
        // wraps back to the last.
        var page = new PlayerPage(items, items.Count - 1, true);
        w.Push(page);
        Assert.Equal(live[^1].Url, Player.CurrentUrl);
        Press(page, Key.Down);
        Assert.Equal(live[0].Url, Player.CurrentUrl);
        Press(page, Key.PageUp);
        Assert.Equal(live[^1].Url, Player.CurrentUrl);
        // Typed digits switch only after a pause, so the test waits up to 5 s for channel 3.
        Press(page, Key.D3);
        await T.Until(() => Player.CurrentUrl == live[2].Url, 5000);
        // The digits 9 and 9 make 99, which selects no channel here, so after the wait playback
        // stays on the third channel.
        Press(page, Key.D9);
        Press(page, Key.NumPad9);
        await Task.Delay(1800);
        Assert.Equal(live[2].Url, Player.CurrentUrl);
        w.Back();
        // Leaving the player records the last live channel watched.
        Assert.Equal(live[2], PlayerPage.LastLiveChannel);
    }

    [AvaloniaFact]
    public async Task Closing_the_player_cancels_a_pending_reconnect()
    {
        await T.Select(0);
        var ch = (await Repo.LoadLive())[0];
        var w = await T.Window();
        var page = new PlayerPage([new PlayItem(ch.Name, ch.Url, Section.Live, Channel: ch)], 0, true);
        w.Push(page);
        // Without a native window PlayIn gives up; the engine plays on its own, here a refused stream.
        await Task.Delay(2000);
        // A wrong password in the URL makes the stream refused, which must bring up the reconnect
        // overlay.
        Player.Play(ch.Url.Replace("demo123", "wrong"));
        var overlay = (Avalonia.LogicalTree.ILogical)((PtVideoView)page.Content!).Content!;
        await T.Until(() => T.Texts(overlay).Contains("Ponowne łączenie…"));
        w.Back();
        // Waiting 2.5 s after closing shows that no pending retry restarted playback once the page
        // was gone.
        await Task.Delay(2500);
        Assert.Null(Player.CurrentUrl);
    }

    [AvaloniaTheory]
    [InlineData(70_000, true)]
    [InlineData(100_000, false)]
    public async Task Closing_a_movie_saves_its_position_unless_nearly_finished(long start, bool kept)
    {
        await T.Select(0);
        var v = (await Repo.LoadVod()).Single(x => x.Id == "201");
        var w = await T.Window();
        Prefs.SetPosition("vod_201", 0);
        w.Push(new PlayerPage([new PlayItem(v.Name, v.Url, Section.Vod, null, v, null, "vod_201", "")], 0, false));
        // Without a native window PlayIn gives up; the engine plays on its own.
        await Task.Delay(2000);
        Player.Play(v.Url, start);
        // Waiting until playback has passed start and the length is known ensures a position and
        // duration exist to save.
        await T.Until(() => Player.Mp!.Time > start && Player.Mp.Length > 0, 30000);
        w.Back();
        Assert.Equal(kept, Prefs.Position("vod_201") > start);
        Assert.Equal(150_000, Prefs.Position("vod_201.dur"), 1000.0);
    }
}
