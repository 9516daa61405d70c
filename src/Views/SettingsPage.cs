/*
 * Reads every option from Prefs when the page is built and writes the check boxes and stream
 * format back only when Zapisz is pressed, so leaving without saving changes nothing. The other
 * buttons start async flows for the PIN, history and update check. Each flow is fire-and-forget
 * with its task discarded, and each reports through a toast or dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ObdaRix.Core;

namespace ObdaRix.Views;

/// <summary>Ustawienia: przełączniki, format strumienia, PIN, historia i aktualizacje.</summary>
public class SettingsPage : ButtonPage
{
    /// <summary>
    /// Each box is paired with the setter of the Prefs value it shows, so Save can write all of
    /// them in one loop.
    /// </summary>
    private readonly (CheckBox Box, Action<bool> Set)[] _toggles;
    /// <summary>
    /// _ts and _hls share a GroupName, so checking one unchecks the other.
    /// </summary>
    private readonly RadioButton _ts = new() { Content = "TS", GroupName = "fmt" };
    private readonly RadioButton _hls = new() { Content = "HLS (m3u8)", GroupName = "fmt" };
    private readonly StackPanel _body = new() { Spacing = 8, MaxWidth = 760 };

    public SettingsPage()
    {
        // Each tuple holds a label, the current value and a setter. The array order is the
        // on-screen order, and the first box is the one OnShown focuses.
        _toggles = new (string Label, bool On, Action<bool> Set)[]
        {
            ("Zegar 24-godzinny", Prefs.Time24h, v => Prefs.Time24h = v),
            ("Automatycznie blokuj kategorie dla dorosłych", Prefs.AutoLockAdult, v => Prefs.AutoLockAdult = v),
            ("Ukrywaj zablokowane kategorie", Prefs.HideLocked, v => Prefs.HideLocked = v),
            ("Dekodowanie sprzętowe", Prefs.HwDecode, v => Prefs.HwDecode = v),
            ("Większy bufor (wolne łącze)", Prefs.LargeBuffer, v => Prefs.LargeBuffer = v),
            ("Automatycznie odtwarzaj następny odcinek", Prefs.AutoplayNext, v => Prefs.AutoplayNext = v),
            ("Uruchamiaj na pełnym ekranie", Prefs.StartFullscreen, v => Prefs.StartFullscreen = v),
        }.Select(t => (new CheckBox { Content = t.Label, IsChecked = t.On, FontSize = 17 }, t.Set)).ToArray();
        (Prefs.LiveFormat == "m3u8" ? _hls : _ts).IsChecked = true;

        _body.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 10), Children =
        {
            Ui.IconBtn("M20,11H7.83l5.59,-5.59L12,4l-8,8 8,8 1.41,-1.41L7.83,13H20v-2z", () => Ui.Main.Back(), "Wróć", 26),
            Ui.Txt("Ustawienia", 28, FontWeight.Bold).Also(t => t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center),
        }});
        foreach (var (box, _) in _toggles) _body.Children.Add(box);
        _body.Children.Add(Ui.Txt("Format strumienia telewizji", 15, FontWeight.Normal, Ui.Grey).Also(t => t.Margin = new Thickness(0, 10, 0, 0)));
        _body.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 20, Children = { _ts, _hls } });
        _body.Children.Add(new WrapPanel { Margin = new Thickness(0, 16, 0, 0), Children =
        {
            Ui.Btn("Zapisz", Save).Also(b => b.Margin = new Thickness(0, 0, 10, 10)),
            Ui.Btn("Zmień PIN", () => _ = ChangePin()).Also(b => b.Margin = new Thickness(0, 0, 10, 10)),
            Ui.Btn("Wyczyść historię", () => _ = ClearHistory()).Also(b => b.Margin = new Thickness(0, 0, 10, 10)),
            Ui.Btn("Sprawdź aktualizacje", () => _ = CheckUpdate()).Also(b => b.Margin = new Thickness(0, 0, 10, 10)),
        }});
        _body.Children.Add(Ui.Txt($"Wersja {Config.VersionName}", 13, FontWeight.Normal, Ui.Grey));
        Content = new ScrollViewer { Content = _body, Margin = new Thickness(40, 30) };
    }

    public override void OnShown() =>
        Dispatcher.UIThread.Post(() => _toggles[0].Box.Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);

    private void Save()
    {
        // A box whose IsChecked is null counts as off.
        foreach (var (box, set) in _toggles) set(box.IsChecked == true);
        var fmt = _hls.IsChecked == true ? "m3u8" : "ts";
        // Live URLs carry the format, so a change loads the channel list anew.
        if (fmt != Prefs.LiveFormat) { Prefs.LiveFormat = fmt; Repo.Reset(); }
        // The fullscreen option is applied at once, not only at the next start.
        Ui.Main.SetFullScreen(Prefs.StartFullscreen);
        Ui.Toast("Zapisano ustawienia");
    }

    private static async Task ChangePin()
    {
        // The current PIN first; AskPin shows its own toast when it is wrong.
        if (!await Ui.AskPin()) return;
        var pin = await Ui.Input("Nowy PIN", "PIN", password: true);
        // A null or empty answer keeps the current PIN.
        if (string.IsNullOrEmpty(pin)) return;
        Prefs.Pin = pin;
        Ui.Toast("PIN został zmieniony");
    }

    private static async Task ClearHistory()
    {
        if (!await Ui.Confirm("Historia", "Wyczyścić ostatnio oglądane i zapamiętane pozycje?")) return;
        Prefs.ClearHistory();
        Ui.Toast("Historia wyczyszczona");
    }

    private static async Task CheckUpdate()
    {
        UpdateInfo? u;
        // Any exception from the check is shown as a toast with its message and ends the flow.
        try { u = await PanelApi.CheckUpdate(); }
        catch (Exception e) { Ui.Toast("Nie udało się sprawdzić aktualizacji: " + e.Message); return; }
        // A null reply and an update that Available rejects both produce the same message.
        if (u != null && Updater.Available(u)) await UpdateFlow.Run(u, manual: true);
        else Ui.Toast("Masz najnowszą wersję");
    }
}
