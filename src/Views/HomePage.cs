/*
 * Builds the home screen once, in the constructor. The top holds the logo and playlist name, and
 * the middle holds a centred grid of tiles, each pushing a freshly created page. Below is a
 * scrolling list with the expiry reminder and panel notices from Repo.Device. OnShown moves focus
 * to the first tile and, once per run, offers PanelApi.LatestUpdate when Updater.Available accepts
 * it. BrandingChanged only swaps the logo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ObdaRix.Core;

namespace ObdaRix.Views;

/// <summary>Ekran główny po wyborze playlisty: kafelki sekcji, komunikaty panelu, przypomnienie o ważności.</summary>
public class HomePage : ButtonPage, IBrandAware
{
    /// <summary>The update offer after a sync is made once per run.</summary>
    private static bool _updateOffered;
    private readonly Image _logo = new() { Height = 80, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly WrapPanel _tiles = new() { HorizontalAlignment = HorizontalAlignment.Center };

    public HomePage()
    {
        _logo.Source = Ui.LogoBitmap();
        // Tiles are added in this order, so "Telewizja" is Children[0] and takes focus in OnShown.
        Tile("Telewizja", "M21,3H3c-1.1,0 -2,0.9 -2,2v12c0,1.1 0.9,2 2,2h5v2h8v-2h5c1.1,0 1.99,-0.9 1.99,-2L23,5c0,-1.1 -0.9,-2 -2,-2zM21,17H3V5h18v12z", () => new LivePage());
        Tile("Filmy", "M10,16.5l6,-4.5 -6,-4.5v9zM12,2C6.48,2 2,6.48 2,12s4.48,10 10,10 10,-4.48 10,-10S17.52,2 12,2zM12,20c-4.41,0 -8,-3.59 -8,-8s3.59,-8 8,-8 8,3.59 8,8 -3.59,8 -8,8z", () => new VodPage(false));
        Tile("Seriale", "M18,4l2,4h-3l-2,-4h-2l2,4h-3l-2,-4H8l2,4H7L5,4H4c-1.1,0 -1.99,0.9 -1.99,2L2,18c0,1.1 0.9,2 2,2h16c1.1,0 2,-0.9 2,-2V4h-4z", () => new VodPage(true));
        Tile("Playlisty", "M3,13h2v-2H3v2zM3,17h2v-2H3v2zM3,9h2V7H3v2zM7,13h14v-2H7v2zM7,17h14v-2H7v2zM7,7v2h14V7H7z", () => new PlaylistsPage(false));
        Tile("Konto", "M12,12c2.21,0 4,-1.79 4,-4s-1.79,-4 -4,-4 -4,1.79 -4,4 1.79,4 4,4zM12,14c-2.67,0 -8,1.34 -8,4v2h16v-2c0,-2.66 -5.33,-4 -8,-4z", () => new ActivationPage(true));
        Tile("Ustawienia", "M3,17v2h6v-2H3zM3,5v2h10V5H3zM13,21v-2h8v-2h-8v-2h-2v6h2zM7,9v2H3v2h4v2h2V9H7zM21,13v-2H11v2h10zM15,9h2V7h4V5h-4V3h-2v6z", () => new SettingsPage());

        var news = new StackPanel { Spacing = 10, MaxWidth = 900 };
        // Repo.Device may be null, and then neither the reminder nor any notice appears. Example:
        // with RemindDays 7, an expiry 5 days away shows the reminder. An expiry already past
        // shows it too, since the difference is negative.
        var d = Repo.Device;
        // The reminder shows from RemindDays before the device's expiry.
        if (d?.ExpiresAt is { } exp && exp - DateTime.Now <= TimeSpan.FromDays(d.RemindDays))
            news.Children.Add(Ui.Txt($"Ważność urządzenia kończy się {Fmt.Date(exp)}. Przedłuż ją w portalu.", 17, FontWeight.Bold, Ui.Yellow, true));
        foreach (var n in d?.Notices ?? [])
            news.Children.Add(Ui.Panel(new StackPanel { Spacing = 4, Children =
            {
                Ui.Txt(n.Title, 18, FontWeight.Bold, wrap: true),
                Ui.Txt(n.Body, 15, wrap: true),
                Ui.Txt(n.CreatedAt, 13, FontWeight.Normal, Ui.Grey),
            }}, 12));

        // The top and bottom parts are docked before the tiles, so the tiles, as the last child,
        // fill the space left in the middle.
        Content = new DockPanel { Margin = new Thickness(40, 30), Children =
        {
            new StackPanel { Spacing = 6, Children = { _logo, Ui.Txt("Playlista: " + (Repo.Playlist?.Name ?? ""), 18, FontWeight.Normal, Ui.Grey) } }
                .Also(s => DockPanel.SetDock(s, Dock.Top)),
            new ScrollViewer { Content = news, Margin = new Thickness(0, 30, 0, 0) }.Also(s => DockPanel.SetDock(s, Dock.Bottom)),
            _tiles.Also(t => t.VerticalAlignment = VerticalAlignment.Center),
        }};
    }

    /// <summary>
    /// open is a factory, so each click builds a new page instance instead of reusing one.
    /// </summary>
    private void Tile(string label, string icon, Func<Page> open)
    {
        var b = Ui.Btn(label, () => Ui.Main.Push(open()), "red", icon);
        b.Width = 190; b.Height = 120; b.Margin = new Thickness(8); b.FontSize = 18;
        _tiles.Children.Add(b);
    }

    public void BrandingChanged() => _logo.Source = Ui.LogoBitmap();

    public override void OnShown()
    {
        // Posted at Loaded priority so the first tile exists when it takes focus.
        Dispatcher.UIThread.Post(() => _tiles.Children[0].Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);
        // Returns when an offer was already made this run, when no update is known, or when
        // Available rejects it. The flag is set before posting, so repeated OnShown calls cannot
        // queue the offer twice.
        if (_updateOffered || PanelApi.LatestUpdate is not { } u || !Updater.Available(u)) return;
        _updateOffered = true;
        // Background priority lets the page render first. The task is discarded, so exceptions
        // from Run are not observed here.
        Dispatcher.UIThread.Post(() => _ = UpdateFlow.Run(u, manual: false), DispatcherPriority.Background);
    }
}
