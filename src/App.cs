using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ObdaRix.Views;

namespace ObdaRix;

/// <summary>Ciemny motyw Fluent i klasy stylów używane przez widoki.</summary>
public class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // Buttons: "red" for actions, "flat" for icons, "poster" for the VOD grid, "chip" for seasons.
        Styles.Add(Style(x => x.Is<Button>().Class("red"),
            (TemplatedControl.BackgroundProperty, Ui.Red), (TemplatedControl.ForegroundProperty, Brushes.White),
            (TemplatedControl.PaddingProperty, new Thickness(18, 10)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(6))));
        Styles.Add(Style(x => x.Is<Button>().Class("red").Class(":focus"), (TemplatedControl.BackgroundProperty, Ui.RedDark)));
        Styles.Add(Style(x => x.Is<Button>().Class("flat"), (TemplatedControl.BackgroundProperty, Brushes.Transparent)));
        Styles.Add(Style(x => x.Is<Button>().Class("poster"),
            (TemplatedControl.BackgroundProperty, Brushes.Transparent), (TemplatedControl.PaddingProperty, new Thickness(0)),
            (Layoutable.MarginProperty, new Thickness(5))));
        Styles.Add(Style(x => x.Is<Button>().Class("poster").Class(":focus"),
            (TemplatedControl.BorderBrushProperty, Ui.Red), (TemplatedControl.BorderThicknessProperty, new Thickness(3))));
        Styles.Add(Style(x => x.Is<Button>().Class("chip"),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(16)), (Layoutable.MarginProperty, new Thickness(0, 0, 8, 0))));
        // List rows: the main text of the selected row turns yellow.
        Styles.Add(Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>().Class("main"),
            (TextBlock.ForegroundProperty, Ui.Yellow)));
    }

    private static Style Style(Func<Selector?, Selector> sel, params (AvaloniaProperty P, object V)[] setters)
    {
        var s = new Style(sel);
        foreach (var (p, v) in setters) s.Setters.Add(new Setter(p, v));
        return s;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            d.MainWindow = new MainWindow();
            // Without this the native libVLC core keeps the process alive after the window closes.
            d.Exit += (_, _) => Player.Shutdown();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
