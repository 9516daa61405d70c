using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ObdaRix.Core;
using ObdaRix.Views;
using Xunit;

namespace ObdaRix.Tests;

public class PlayerTests
{
    private static void Press(PlayerPage p, Key k) => p.OnKey(new KeyEventArgs { Key = k });

    [AvaloniaFact]
    public async Task Live_player_zaps_around_the_list_and_picks_typed_numbers()
    {
        await T.Select(0);
        var live = await Repo.LoadLive();
        var w = await T.Window();
        var items = live.Select(c => new PlayItem($"{c.Num}. {c.Name}", c.Url, Section.Live, Channel: c)).ToList();
        var page = new PlayerPage(items, items.Count - 1, true);
        w.Push(page);
        Assert.Equal(live[^1].Url, Player.CurrentUrl);
        Press(page, Key.Down);
        Assert.Equal(live[0].Url, Player.CurrentUrl);
        Press(page, Key.PageUp);
        Assert.Equal(live[^1].Url, Player.CurrentUrl);
        Press(page, Key.D3);
        await T.Until(() => Player.CurrentUrl == live[2].Url, 5000);
        Press(page, Key.D9);
        Press(page, Key.NumPad9);
        await Task.Delay(1800);
        Assert.Equal(live[2].Url, Player.CurrentUrl);
        w.Back();
        Assert.Equal(live[2], PlayerPage.LastLiveChannel);
    }
}
