/*
 * Shows the device's MAC address, key and status, plus a QR code that links the panel portal with
 * the MAC, and keeps them current by syncing with the panel. The constructor fills the view from
 * cached data. OnShown starts one sync at once and a 15-second poll, which OnHidden stops. Each
 * successful sync stores the device in Repo and redraws through Show. Outside account mode it then
 * calls Forward, which leaves for the home or playlists page once viewing is allowed. In account
 * mode Forward only goes back, and only when the continue button forces it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ObdaRix.Core;
using QRCoder;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ObdaRix.Views;

// Aktywacja urządzenia: klucz MAC, kod QR, status.
public class ActivationPage : Page, IBrandAware
{
    /// <summary>
    /// True for the account view. In that mode the poll keeps syncing whatever the playlists are,
    /// syncs never navigate by themselves, and the exit button goes back instead of closing.
    /// </summary>
    private readonly bool _account;
    private readonly TextBlock _key, _status, _extra, _info;
    private readonly Image _qr;
    private readonly Image _logo;
    private readonly Button _continue, _refresh;
    private readonly ProgressBar _progress;
    private DispatcherTimer? _poll;
    /// <summary>
    /// Set once Forward navigates away, so later syncs cannot push a second page. OnShown resets it
    /// each time the page appears.
    /// </summary>
    private bool _forwarded;
    /// <summary>
    /// Guards SyncNow, so a poll tick or refresh press during a running sync is dropped rather than
    /// queued.
    /// </summary>
    private bool _busy;

    public ActivationPage(bool accountMode)
    {
        _account = accountMode;
        _logo = new Image { Source = Ui.LogoBitmap(), Height = 90, HorizontalAlignment = HorizontalAlignment.Center };
        _qr = new Image { Width = 220, Height = 220 };
        _key = Ui.Txt("------", 34, FontWeight.Bold, Ui.Red);
        _status = Ui.Txt("Łączenie z panelem…", 17, FontWeight.Normal, Brushes.LightGray, wrap: true);
        _extra = Ui.Txt("", 15, FontWeight.Normal, Ui.Yellow, wrap: true);
        _info = Ui.Txt("", 16, wrap: true); _info.IsVisible = false;

        var info = new StackPanel { Spacing = 6 };
        info.Children.Add(Ui.Txt(accountMode ? "Konto" : "Aktywacja urządzenia", 26, FontWeight.Bold));
        info.Children.Add(new Border { Height = 8 });
        info.Children.Add(Ui.Txt("Adres MAC", 15, FontWeight.Normal, Ui.Grey));
        info.Children.Add(Ui.Txt(DeviceId.Mac, 34, FontWeight.Bold));
        info.Children.Add(new Border { Height = 6 });
        info.Children.Add(Ui.Txt("Klucz urządzenia", 15, FontWeight.Normal, Ui.Grey));
        info.Children.Add(_key);
        info.Children.Add(new Border { Height = 6 });
        info.Children.Add(_status);
        info.Children.Add(_info);
        info.Children.Add(_extra);

        var qrBox = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        qrBox.Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(10), CornerRadius = new CornerRadius(4), Child = _qr, HorizontalAlignment = HorizontalAlignment.Center });
        qrBox.Children.Add(Ui.Txt("Zeskanuj, aby dodać playlistę", 15, FontWeight.Normal, Ui.Grey).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center));

        _continue = Ui.Btn("Przejdź dalej", () => { if (Repo.Device is { } d) Forward(d, force: true); });
        _refresh = Ui.Btn("Odśwież", () => _ = SyncNow(true));
        var exitBtn = Ui.Btn(accountMode ? "Wróć" : "Wyjście", () => { if (_account) Ui.Main.Back(); else Ui.Main.Close(); });
        foreach (var b in new[] { _continue, _refresh, exitBtn }) b.Width = 190;

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,40,2*"), MaxWidth = 1100, Margin = new Thickness(40, 0) };
        row.Children.Add(Ui.Panel(info));
        row.Children.Add(qrBox.Also(q => Grid.SetColumn(q, 2)));
        _progress = Ui.Spinner();
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center };
        btnRow.Children.Add(_continue);
        btnRow.Children.Add(_refresh);
        btnRow.Children.Add(exitBtn);

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(0, 30) };
        grid.Children.Add(_logo);
        grid.Children.Add(row.Also(m => { Grid.SetRow(m, 1); m.VerticalAlignment = VerticalAlignment.Center; }));
        grid.Children.Add(_progress.Also(p => { Grid.SetRow(p, 2); p.Margin = new Thickness(0, 0, 0, 14); }));
        grid.Children.Add(btnRow.Also(s => Grid.SetRow(s, 3)));
        Content = grid;
        // Draws cached data at once, so the key and QR code appear before the first network sync
        // ends. A null cache shows the placeholders.
        Show(PanelApi.Cached());
    }

    public void BrandingChanged() => _logo.Source = Ui.LogoBitmap();

    public override void OnShown()
    {
        _forwarded = false;
        _ = SyncNow(manual: false);
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Outside account mode, polling stops syncing once the device has at least one playlist. A
        // missing device counts as zero playlists.
        _poll.Tick += (_, _) => { if (_account || Repo.Device?.Playlists.Count is null or 0) _ = SyncNow(false); };
        _poll.Start();
        // Posted at Loaded priority so the focus request runs after the page has been laid out.
        Dispatcher.UIThread.Post(() => _refresh.Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);
    }

    public override void OnHidden() { _poll?.Stop(); _poll = null; }

    private async Task SyncNow(bool manual)
    {
        if (_busy) return;
        _busy = true;
        _progress.IsVisible = true;
        try
        {
            var d = await PanelApi.Sync();
            Repo.Device = d;
            Show(d);
            if (!_account) Forward(d, force: false);
        }
        catch (Exception e)
        {
            // On failure the cached device still replaces Repo.Device. An automatic sync may
            // forward from it, while a manual refresh only reports the error text.
            var cached = PanelApi.Cached();
            _extra.Text = "Brak połączenia z panelem: " + e.Message;
            if (cached is not null)
            {
                Repo.Device = cached;
                if (!_account && !manual) Forward(cached, force: false);
            }
        }
        finally { _progress.IsVisible = false; _busy = false; }
    }

    private void Show(DeviceInfo? d)
    {
        // A null or empty key falls back to the dash placeholder.
        _key.Text = d is { Key.Length: > 0 } ? d.Key : "------";
        (_status.Text, _status.Foreground) = d?.Status switch
        {
            "active" => ("Status: aktywne" + (d.ExpiresAt.HasValue ? $" (do {Fmt.Date(d.ExpiresAt.Value)})" : ""), Ui.Green),
            "trial" => ("Status: okres próbny" + (d.ExpiresAt.HasValue ? $" (do {Fmt.Date(d.ExpiresAt.Value)})" : ""), Ui.Yellow),
            "expired" => ("Status: ważność wygasła" + (d.ExpiresAt.HasValue ? $" (do {Fmt.Date(d.ExpiresAt.Value)})" : ""), Ui.Error),
            "blocked" => ("Status: urządzenie zablokowane", Ui.Error),
            null => ("Łączenie z panelem…", Brushes.LightGray),
            _ => ("Status: " + d.Status, Brushes.LightGray),
        };
        // Clears any earlier error text when the device has no message.
        _extra.Text = d?.Message ?? "";
        // Shown only when CanWatch is true and at least one playlist exists, the same test Forward
        // applies.
        _continue.IsVisible = d is { CanWatch: true } && d.Playlists.Count > 0;
        // An empty or missing portal URL falls back to Config.PanelUrl. A trailing slash is
        // trimmed before "/?mac=" is appended, and reserved characters in the MAC are
        // percent-escaped.
        var portal = d?.PortalUrl is { Length: > 0 } p ? p : Config.PanelUrl;
        _qr.Source = MakeQr(portal.TrimEnd('/') + "/?mac=" + Uri.EscapeDataString(DeviceId.Mac));
        if (_account)
        {
            var active = Repo.Playlist;
            // The account lookup runs off the UI thread, and its result is posted back to the
            // dispatcher because controls may only be changed there. If no account is found, the
            // info block stays hidden or unchanged.
            if (active is not null) _ = Task.Run(async () =>
            {
                var acc = await Repo.AccountFor(active);
                if (acc is null) return;
                Dispatcher.UIThread.Post(() =>
                {
                    _info.IsVisible = true;
                    // An account without an expiry date reads as no limit.
                    _info.Text = $"Playlista: {active.Name}\nWażna do: {(acc.ExpDate is { } e ? Fmt.Date(e) : "bez limitu")}\nPołączenia: {acc.ActiveConnections} / {acc.MaxConnections}";
                });
            });
        }
    }

    private static Bitmap MakeQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Uses medium error correction and renders a PNG at 10 pixels per module, black on white,
        // which is then decoded into an Avalonia bitmap.
        var png = new PngByteQRCode(data).GetGraphic(10, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 });
        using var ms = new MemoryStream(png);
        return new Bitmap(ms);
    }

    private void Forward(DeviceInfo d, bool force = false)
    {
        // Does nothing after an earlier forward, or when viewing is not allowed, or when there are
        // no playlists.
        if (_forwarded || !d.CanWatch || d.Playlists.Count == 0) return;
        if (_account) { if (force) Ui.Main.Back(); return; }
        _forwarded = true;
        // Prefers the saved playlist id, and otherwise picks a lone playlist automatically. For
        // example, two playlists with a saved id matching neither give null, so the playlists page
        // opens for a choice.
        var pick = d.Playlists.FirstOrDefault(p => p.Id == Prefs.PlaylistId) ?? (d.Playlists.Count == 1 ? d.Playlists[0] : null);
        if (pick is null) { Ui.Main.Replace(new PlaylistsPage(first: true)); return; }
        Repo.Select(pick);
        Ui.Main.Replace(new HomePage());
    }
}

public static class Ext
{
    /// <summary>
    /// Runs f on o and returns o, so controls can be configured inline inside Children.Add calls.
    /// </summary>
    public static T Also<T>(this T o, Action<T> f) { f(o); return o; }
}
