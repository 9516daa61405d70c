/*
 * Builds the app's red-on-dark Avalonia interface in code: shared brushes, factories for text,
 * icons and buttons, cached network images, modal dialogs, and a reusable poster tile. Every
 * dialog follows one pattern. It builds its controls and wraps them in a borderless window through
 * DialogWindow. It then awaits ShowDialog on the main window and returns a local result that a
 * button, Enter or tap handler sets before closing. Network images go through SetNetImage, which
 * tags each Image with its URL so that a late download only lands if the control still wants that
 * URL. PosterButton is built from these helpers and is refilled through Bind, which resets its
 * text, image, badge and progress for a new item.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ObdaRix.Core;

namespace ObdaRix.Views;

/// <summary>Dialogi w stylu czerwono-kremowym + wspólne budulce UI (ramka skupienia, plakaty, przyciski).</summary>
public static class Ui
{
    // Paleta wg guideline
    public static readonly IBrush Red        = new SolidColorBrush(Color.Parse("#E30613"));
    public static readonly IBrush RedDark    = new SolidColorBrush(Color.Parse("#8A0410"));
    public static readonly IBrush Yellow     = new SolidColorBrush(Color.Parse("#FFC93C"));
    public static readonly IBrush Grey       = new SolidColorBrush(Color.Parse("#B0B0B0"));
    /// <summary>
    /// Both PanelBg and the colours used further down are written in #AARRGGBB form, so the leading
    /// byte is alpha and panels let the background show through.
    /// </summary>
    public static readonly IBrush PanelBg    = new SolidColorBrush(Color.Parse("#B3141414"));
    public static readonly IBrush Solid      = new SolidColorBrush(Color.Parse("#1E1E1E"));
    public static readonly IBrush Green      = new SolidColorBrush(Color.Parse("#4CD964"));
    public static readonly IBrush Error      = new SolidColorBrush(Color.Parse("#FF453A"));

    /// <summary>
    /// Every dialog below is owned by this window and copies its Topmost flag, so a dialog cannot
    /// open behind a topmost main window.
    /// </summary>
    public static MainWindow Main => MainWindow.Instance;

    public static Bitmap Asset(string name)
    {
        // The stream is disposed when the method returns, after the Bitmap has already been built
        // from it.
        using var stream = AssetLoader.Open(new Uri("avares://ObdaRix/Assets/" + name));
        return new Bitmap(stream);
    }

    /// <summary>Logo z URL-a portalu (po zalogowaniu) albo wbudowane.</summary>
    public static Bitmap LogoBitmap()
    {
        // If a path is set but the file cannot be loaded, the exception is swallowed and the
        // embedded logo is used instead.
        var p = Branding.LogoPath;
        if (p != null)
            try { return new Bitmap(p); } catch { }
        return Asset("logo.png");
    }

    /// <summary>
    /// Text is white by default. Without wrapping, overflowing text is cut with an ellipsis, and
    /// with wrapping no trimming is applied.
    /// </summary>
    public static TextBlock Txt(string text, double size = 16, FontWeight weight = FontWeight.Normal,
                                IBrush? color = null, bool wrap = false) => new()
    {
        Text = text, FontSize = size, FontWeight = weight,
        Foreground = color ?? Brushes.White,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
    };

    public static PathIcon Icon(string data, double size = 24, IBrush? color = null) => new()
    {
        Data = StreamGeometry.Parse(data),
        Width = size, Height = size,
        Foreground = color ?? Brushes.White
    };

    /// <summary>
    /// With an icon, the content becomes a centred icon-and-label row, and an empty text gives an
    /// icon-only button. The cls value is added as a style class, "red" by default.
    /// </summary>
    public static Button Btn(string text, Action onClick, string cls = "red", string? icon = null)
    {
        object content = text;
        if (icon != null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                      HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(Icon(icon, 20));
            if (text != "")
                sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, FontSize = 15 });
            content = sp;
        }
        var b = new Button { Content = content };
        b.Classes.Add(cls);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Icon-only variant with the "flat" class, where the tip text is the only label a user sees.
    /// </summary>
    public static Button IconBtn(string icon, Action onClick, string tip, double size = 26) =>
        new Button
        {
            Content = Icon(icon, size),
            Padding = new Thickness(8),
            Classes = { "flat" },
            [ToolTip.TipProperty] = tip
        }.Also(b => b.Click += (_, _) => onClick());

    public static Border Panel(Control child, double pad = 16) => new()
    {
        Background = PanelBg, CornerRadius = new CornerRadius(10),
        Padding = new Thickness(pad), Child = child
    };

    /// <summary>
    /// Starts hidden, so the caller has to set IsVisible while work is running.
    /// </summary>
    public static ProgressBar Spinner() => new()
    {
        IsIndeterminate = true, Width = 160, Height = 4,
        Foreground = Red, Background = Brushes.Transparent,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        IsVisible = false,
    };

    /// <summary>
    /// Obraz z URL-a (plakat / tło / banner): placeholder (ikona) + Image z cache.
    /// Uwaga: dla list używaj PosterButton — ten helper tworzy kontrolki per wywołanie.
    /// </summary>
    public static Control NetImage(string url, int decodeWidth, string placeholderIcon,
                                   double w, double h, Stretch stretch = Stretch.Uniform)
    {
        var root = new Grid { Width = w, Height = h };
        // The placeholder takes 60% of the smaller side, so a 168×252 area gives an icon of about
        // 101. It is added before the image, so a loaded bitmap is drawn over it.
        var ph = Icon(placeholderIcon, Math.Min(w, h) * 0.6, new SolidColorBrush(Color.Parse("#66FFFFFF")));
        ph.HorizontalAlignment = HorizontalAlignment.Center; ph.VerticalAlignment = VerticalAlignment.Center;
        var img = new Image { Stretch = stretch };
        root.Children.Add(ph);
        root.Children.Add(img);
        SetNetImage(img, ph, url, decodeWidth);
        return root;
    }

    public static void SetNetImage(Image img, Control? placeholder, string url, int decodeWidth)
    {
        // Tag records the URL this Image should now show. It is compared again when a download
        // finishes, so a control that was rebound meanwhile ignores the older result.
        img.Tag = url;
        // On a cache hit the bitmap appears at once. On a miss Source becomes null and the
        // placeholder is shown, clearing any picture left from a previous URL.
        var bmp = ImageCache.Peek(url, decodeWidth);
        img.Source = bmp;
        if (placeholder != null) placeholder.IsVisible = bmp == null;
        // An empty URL ends here with the placeholder visible and no download started.
        if (bmp != null || string.IsNullOrEmpty(url)) return;
        // The continuation runs on a pool thread. A null bitmap leaves the placeholder in place,
        // and the control changes are posted to the UI thread.
        _ = ImageCache.Get(url, decodeWidth).ContinueWith(t =>
        {
            var b = t.Result;
            if (b == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                if (!Equals(img.Tag, url)) return; // element przeznaczony do innego URL-a
                img.Source = b;
                if (placeholder != null) placeholder.IsVisible = false;
            });
        }, TaskScheduler.Default);
    }

    // ----- okna dialogowe -----

    /// <summary>Okno modalne bez systemowej belki, z nagłówkiem; ESC zamyka.</summary>
    private static Window DialogWindow(string title, Control body, double width = 520)
    {
        // Borderless window whose height follows its content, centred over the owner and kept out
        // of the taskbar.
        var w = new Window
        {
            Width = width, SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.None, Background = Solid,
            Title = title,
            Topmost = Main.Topmost
        };
        var root = new Border { BorderBrush = Red, BorderThickness = new Thickness(2), Padding = new Thickness(24),
            Child = new StackPanel { Spacing = 16, Children = { Txt(title, 22, FontWeight.Bold), body } } };
        w.Content = root;
        // Escape closes without touching the caller's result, so each dialog returns its cancel
        // value: false, -1 or null.
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) { w.Close(); e.Handled = true; } };
        return w;
    }

    private static StackPanel ButtonRow(params Button[] b)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                                  HorizontalAlignment = HorizontalAlignment.Right };
        // Each button gets the same minimum width, so short labels such as "OK" still line up with
        // longer ones.
        foreach (var x in b) { x.MinWidth = 110; sp.Children.Add(x); }
        return sp;
    }

    public static async Task Alert(string title, string message)
    {
        // w is declared before the button so the click lambda can capture it. It is assigned
        // before the dialog opens, so no click can reach a null window.
        Window w = null!;
        var ok = Btn("OK", () => w.Close());
        w = DialogWindow(title, new StackPanel { Spacing = 20 }.Also(sp =>
        {
            sp.Children.Add(Txt(message, 16, wrap: true));
            sp.Children.Add(ButtonRow(ok));
        }));
        // Focusing OK on open lets Enter confirm right away without first moving focus.
        w.Opened += (_, _) => ok.Focus(NavigationMethod.Tab);
        await w.ShowDialog(Main);
    }

    public static async Task<bool> Confirm(string title, string message, string yes = "Tak", string no = "Nie")
    {
        // res only becomes true through the yes button. The no button, Escape and any other close
        // leave it false.
        bool res = false;
        Window w = null!;
        var bY = Btn(yes, () => { res = true; w.Close(); });
        var bN = Btn(no, () => w.Close());
        w = DialogWindow(title, new StackPanel { Spacing = 20 }.Also(sp =>
        {
            sp.Children.Add(Txt(message, 16, wrap: true));
            sp.Children.Add(ButtonRow(bY, bN));
        }));
        w.Opened += (_, _) => bY.Focus(NavigationMethod.Tab);
        await w.ShowDialog(Main);
        return res;
    }

    /// <summary>Wybierz jedną pozycję z listy (modal pilotem).</summary>
    public static async Task<int> Choose(string title, IList<string> options, int selected = -1)
    {
        int res = -1; Window w = null!;
        var lb = new ListBox { MaxHeight = 420 };
        foreach (var o in options) lb.Items.Add(new ListBoxItem { Content = Txt(o) });
        // A selected index outside the list is ignored, and the list then starts with no
        // selection.
        if (selected >= 0 && selected < options.Count) lb.SelectedIndex = selected;
        // Tap or Enter with nothing selected does nothing, so the dialog stays open.
        void Ok() { if (lb.SelectedIndex >= 0) { res = lb.SelectedIndex; w.Close(); } }
        lb.Tapped += (_, _) => Ok();
        lb.KeyDown += (_, e) => { if (e.Key == Key.Return) { Ok(); e.Handled = true; } };
        w = DialogWindow(title, new StackPanel { Spacing = 16 }.Also(sp =>
        {
            sp.Children.Add(lb);
            sp.Children.Add(ButtonRow(Btn("Anuluj", () => w.Close())));
        }), width: 460);
        // Focusing the selected item's container puts remote navigation on the current choice
        // rather than at the top of the list.
        w.Opened += (_, _) =>
        {
            lb.Focus();
            if (lb.SelectedIndex >= 0)
                (lb.ContainerFromIndex(lb.SelectedIndex) as ListBoxItem)?.Focus(NavigationMethod.Pointer);
        };
        await w.ShowDialog(Main);
        // The index of the chosen option, or -1 when the dialog was cancelled.
        return res;
    }

    /// <summary>Pole tekstowe z klawiaturą ekranową (fokusuje pole — Avalonia pokaże OSK na Androidzie).</summary>
    public static async Task<string?> Input(string title, string hint = "", bool password = false, string value = "")
    {
        string? res = null; Window w = null!;
        var tb = new TextBox { Text = value, Watermark = hint, FontSize = 18,
            PasswordChar = password ? '•' : '\0' };
        // OK returns the text even when it is empty, with a null Text turned into "". Only cancel
        // or Escape yield null.
        void Ok() { res = tb.Text ?? ""; w.Close(); }
        tb.KeyDown += (_, e) => { if (e.Key == Key.Return) { Ok(); e.Handled = true; } };
        w = DialogWindow(title, new StackPanel { Spacing = 16 }.Also(sp =>
        {
            sp.Children.Add(tb);
            sp.Children.Add(ButtonRow(Btn("OK", Ok), Btn("Anuluj", () => w.Close())));
        }), width: 440);
        w.Opened += (_, _) => tb.Focus();
        await w.ShowDialog(Main);
        return res;
    }

    /// <summary>Dialog PIN – true, gdy poprawny.</summary>
    public static async Task<bool> AskPin()
    {
        // Cancelling returns false silently, while a wrong PIN also shows a toast.
        var pin = await Input("Podaj PIN rodzicielski", "PIN", password: true);
        if (pin == null) return false;
        if (pin == Prefs.Pin) return true;
        Toast("Błędny PIN");
        return false;
    }

    /// <summary>Tymczasowy komunikat (np. "Porównywanie listy kanałów...").</summary>
    public static void Toast(string msg) => Main.ShowToast(msg);
}

/// <summary>Plakat (panel VOD/SERIE): 2:3 obraz + tytuł + odznaka oceny + pasek postępu.</summary>
public class PosterButton : Button
{
    /// <summary>
    /// Fixed tile size, so every poster in a grid takes the same cell.
    /// </summary>
    public const double W = 168, H = 300;
    private readonly Image _img = new() { Stretch = Stretch.UniformToFill };
    private readonly PathIcon _ph = Ui.Icon("M10,16.5l6,-4.5 -6,-4.5v9zM12,2C6.48,2 2,6.48 2,12s4.48,10 10,10 10,-4.48 10,-10S17.52,2 12,2zM12,20c-4.41,0 -8,-3.59 -8,-8s3.59,-8 8,-8 8,3.59 8,8 -3.59,8 -8,8z",
                                            70, new SolidColorBrush(Color.Parse("#55FFFFFF")));
    private readonly TextBlock _name = Ui.Txt("", 14, wrap: false);
    private readonly TextBlock _rating = Ui.Txt("", 13, FontWeight.Bold);
    private readonly Border _badge;
    private readonly Border _progress;
    private readonly Grid _progressHost;
    public Vod Vod { get; private set; }
    /// <summary>
    /// Grid coordinates, set by the caller, used for remote-control navigation between tiles.
    /// </summary>
    public int Row, Col; // pozycja w siatce (dla nawigacji pilotem)

    public PosterButton()
    {
        Classes.Add("poster");
        Width = W; Height = H;
        _name.TextWrapping = TextWrapping.Wrap; _name.MaxLines = 2;
        _name.TextAlignment = TextAlignment.Center;
        _name.HorizontalAlignment = HorizontalAlignment.Center;
        _ph.HorizontalAlignment = HorizontalAlignment.Center; _ph.VerticalAlignment = VerticalAlignment.Center;
        _badge = new Border { Background = Ui.Red, Padding = new Thickness(5, 1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0), Child = _rating };
        _progress = new Border { Background = Ui.Red, HorizontalAlignment = HorizontalAlignment.Left, Height = 4 };
        _progressHost = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom, Height = 4,
            Background = new SolidColorBrush(Color.Parse("#88000000")),
            Children = { _progress },
        };
        var poster = new Border
        {
            ClipToBounds = true, CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.Parse("#FF2A2A2A")),
            Child = new Grid { Children = { _ph, _img, _badge, _progressHost } }
        };
        // Two rows: the poster fills whatever height is left above a fixed 44-pixel strip for the
        // two-line title.
        Content = new Grid { RowDefinitions = new RowDefinitions("*,44"),
            Children = { poster, _name.Also(n =>
            { Grid.SetRow(n, 1); n.VerticalAlignment = VerticalAlignment.Center; }) } };
    }

    /// <summary>
    /// The same tile is rebound to another item, so every visible part is reset here, including
    /// hiding the badge and progress bar when they do not apply.
    /// </summary>
    public void Bind(Vod v, Section s)
    {
        Vod = v;
        _name.Text = v.Name;
        // Ratings longer than three characters are parsed with the invariant culture and rounded
        // to one decimal, so "7.456" shows as "7.5". Shorter or unparseable values are shown
        // unchanged.
        _rating.Text = v.Rating.Length > 3 && double.TryParse(v.Rating,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r)
            ? r.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : v.Rating;
        // The badge is hidden only for an empty rating; any other text, parsed or not, is shown.
        _badge.IsVisible = v.Rating != "";
        Ui.SetNetImage(_img, _ph, v.Poster, 240);

        // pasek postępu wg zapamiętanej pozycji
        var key = (s == Section.Vod ? "vod_" : "series_") + v.Id;
        // Position and duration are stored under separate keys, such as vod_42 and vod_42.dur.
        long pos = Prefs.Position(key), dur = Prefs.Position(key + ".dur");
        // The bar is shown only in the Vod section and only when both stored values are positive,
        // which also avoids dividing by zero below.
        _progressHost.IsVisible = s == Section.Vod && pos > 0 && dur > 0;
        if (_progressHost.IsVisible)
            _progress.Width = 156 * Math.Clamp((double)pos / dur, 0, 1);
    }
}
