/*
 * Asks the user about an available update, then shows a borderless progress dialog while the
 * package downloads, launches the installer and closes the main window. Cancelling or failing ends
 * the app only for a forced update that was not started manually. CatRow and ChannelRow are list
 * rows that fill themselves from their DataContext. Static predicates set elsewhere decide whether
 * the lock and favourite icons show.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObdaRix.Core;

namespace ObdaRix.Views;

public static class UpdateFlow
{
    public static async Task Run(UpdateInfo u, bool manual)
    {
        // An empty VersionName falls back to the numeric VersionCode.
        string text = $"Dostępna jest nowa wersja {(u.VersionName != "" ? u.VersionName : u.VersionCode.ToString())} (masz {Config.VersionName}).";
        if (u.Notes != "") text += "\n\nCo nowego:\n" + u.Notes;
        // A forced update only gets an alert with no way to decline. An optional one returns here
        // if Confirm yields false.
        if (u.Force)
            await Ui.Alert("Wymagana aktualizacja", text);
        else if (!await Ui.Confirm("Aktualizacja", text, "Aktualizuj", "Później"))
            return;

        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Foreground = Ui.Red };
        var txt = Ui.Txt("Pobieranie…", 15);
        var win = new Window
        {
            Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            SystemDecorations = SystemDecorations.None, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Ui.Solid, ShowInTaskbar = false,
            Content = new Border { BorderBrush = Ui.Red, BorderThickness = new Thickness(2), Padding = new Thickness(24), Child = new StackPanel { Spacing = 14, Children = { Ui.Txt("Aktualizacja ObdaRix", 20, FontWeight.Bold), bar, txt } } }
        };
        var cts = new CancellationTokenSource();
        // Closing the progress window cancels the token, so the download ends with
        // OperationCanceledException and is handled by the first catch.
        win.Closed += (_, _) => cts.Cancel();
        // The dialog is not awaited yet, so the download runs while it is open. The await at the
        // end keeps Run from returning before the window closes.
        var dlg = win.ShowDialog(Ui.Main);

        try
        {
            // Progress values are taken as 0 to 100 to match the bar's range. For example, p =
            // 42.4 sets the bar to 42.4 and shows "42%".
            string file = await Updater.Download(u, new Progress<double>(p =>
            {
                bar.Value = p;
                txt.Text = $"Pobieranie… {p:0}%";
            }), cts.Token);
            txt.Text = "Uruchamiam instalator…";
            Updater.RunInstaller(file);
            await Task.Delay(800);
            Ui.Main.Close();
        }
        // A forced update closed before it finished ends the app, as a failed one does.
        catch (OperationCanceledException) { if (u.Force && !manual) Ui.Main.Close(); }
        catch (Exception e)
        {
            // The progress window is closed before the alert appears. Its Closed handler then
            // cancels a token the failed download no longer uses.
            win.Close();
            await Ui.Alert("Aktualizacja", "Nie udało się pobrać aktualizacji: " + e.Message);
            if (u.Force && !manual) Ui.Main.Close();
        }
        await dlg;
    }
}

public class CatRow : Grid
{
    /// <summary>
    /// Shared by every row. When it is null, no lock icon is shown.
    /// </summary>
    public static Func<Category, bool>? IsLocked;
    private readonly TextBlock _name = Ui.Txt("", 16);
    private readonly TextBlock _count = Ui.Txt("", 15);
    private readonly PathIcon _lock = Ui.Icon("M18,8h-1V6c0,-2.76 -2.24,-5 -5,-5S7,3.24 7,6v2H6c-1.1,0 -2,0.9 -2,2v10c0,1.1 0.9,2 2,2h12c1.1,0 2,-0.9 2,-2V10c0,-1.1 -0.9,-2 -2,-2zM12,17c-1.1,0 -2,-0.9 -2,-2s0.9,-2 2,-2 2,0.9 2,2 -0.9,2 -2,2zM15.1,8H8.9V6c0,-1.71 1.39,-3.1 3.1,-3.1 1.71,0 3.1,1.39 3.1,3.1v2z", 16);
    public CatRow()
    {
        // The name column stretches, while the lock and count columns size to their content on the
        // right.
        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
        _name.Classes.Add("main");
        _lock.Margin = new Thickness(6, 0, 6, 0); _lock.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_name);
        Children.Add(_lock.Also(l => Grid.SetColumn(l, 1)));
        Children.Add(_count.Also(c => { Grid.SetColumn(c, 2); c.Margin = new Thickness(8, 0, 0, 0); c.Classes.Add("main"); }));
        // Each DataContext change refills the row, so one instance can show different categories.
        // A non-Category context leaves the previous text in place.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not Category c) return;
            // The category with Id "__fav" is prefixed with a star.
            _name.Text = c.Id == "__fav" ? "★ " + c.Name : c.Name;
            _count.Text = c.Count.ToString();
            _lock.IsVisible = IsLocked?.Invoke(c) ?? false;
        };
    }
}

public class ChannelRow : Grid
{
    private readonly TextBlock _num = Ui.Txt("", 15, FontWeight.Normal, Ui.Grey);
    private readonly TextBlock _name = Ui.Txt("", 16);
    private readonly Image _img = new() { Width = 42, Height = 28, Stretch = Stretch.Uniform };
    private readonly PathIcon _ph = Ui.Icon("M21,3H3c-1.1,0 -2,0.9 -2,2v12c0,1.1 0.9,2 2,2h5v2h8v-2h5c1.1,0 1.99,-0.9 1.99,-2L23,5c0,-1.1 -0.9,-2 -2,-2zM21,17H3V5h18v12z", 26);
    private readonly PathIcon _arch = Ui.Icon("M13,3c-4.97,0 -9,4.03 -9,9H1l3.89,3.89 0.07,0.14L9,12H6c0,-3.87 3.13,-7 7,-7s7,3.13 7,7 -3.13,7 -7,7c-1.93,0 -3.68,-0.79 -4.94,-2.06l-1.42,1.42C8.27,19.99 10.51,21 13,21c4.97,0 9,-4.03 9,-9s-4.03,-9 -9,-9zM12,8v5l4.28,2.54 0.72,-1.21 -3.5,-2.08V8H12z", 15);
    private readonly PathIcon _fav = Ui.Icon("M12,17.27L18.18,21l-1.64,-7.03L22,9.24l-7.19,-0.61L12,2 9.19,8.63 2,9.24l5.46,4.73L5.82,21z", 16, Brushes.White);
    /// <summary>
    /// Shared by every row. When it is null, favourite icons stay hidden.
    /// </summary>
    public static Func<Channel, bool>? IsFav;
    public ChannelRow()
    {
        // Columns hold the number (44), the logo cell (50), the archive icon, the stretching name
        // and the favourite icon.
        ColumnDefinitions = new ColumnDefinitions("44,50,Auto,*,Auto");
        Height = 30;
        _num.VerticalAlignment = _name.VerticalAlignment = VerticalAlignment.Center;
        _name.Classes.Add("main");
        // The placeholder icon sits under the image in the same cell. Both are passed to
        // SetNetImage.
        var logoCell = new Grid { Children = { _ph, _img } };
        Grid.SetColumn(logoCell, 1);
        _arch.Margin = new Thickness(6, 0, 6, 0); _arch.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_num);
        Children.Add(logoCell);
        Children.Add(_arch.Also(a => Grid.SetColumn(a, 2)));
        Children.Add(_name.Also(n => { Grid.SetColumn(n, 3); n.Margin = new Thickness(4, 0, 0, 0); }));
        Children.Add(_fav.Also(f => { Grid.SetColumn(f, 4); f.VerticalAlignment = VerticalAlignment.Center; }));
        DataContextChanged += (_, _) => Bind();
    }
    /// <summary>
    /// Can be called directly to reread the current Channel. It does nothing unless DataContext is
    /// a Channel.
    /// </summary>
    public void Bind()
    {
        if (DataContext is not Channel c) return;
        _num.Text = c.Num.ToString();
        _name.Text = c.Name;
        _arch.IsVisible = c.Archive;
        _fav.IsVisible = IsFav?.Invoke(c) ?? false;
        Ui.SetNetImage(_img, _ph, c.Logo, 84);
    }
}
