/*
 * A full-screen page plays either on-demand items or live channels through the shared VLC player
 * in Player.Mp, with its own controls drawn as content of the video view. OnShown subscribes to
 * the player's events, binds the player to the view, starts a 500 ms timer and calls Start to load
 * the current item. The player's event handlers post work to the UI thread, where they update the
 * status text, reconnect live streams, or move to the next item or close the page for VOD. Tick
 * refreshes the clock, seek bar and play icon, hides the controls after four idle seconds and
 * saves the resume position. OnHidden saves, unsubscribes and stops playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using ObdaRix.Core;

namespace ObdaRix.Views
{
    /// <summary>
    /// Pełnoekranowy odtwarzacz: VOD (z wznawianiem) lub telewizja (lista kanałów do zmiany).
    /// </summary>
    public class PlayerPage : Page
    {
        // Ostatnio oglądany kanał telewizji (ustawiany przy zamknięciu odtwarzacza).
        public static Channel LastLiveChannel;
        /// <summary>
        /// The playlist and the current position in it; Item reads _items[_index], and Zap, Next
        /// and NumberKey move _index only to positions that exist in the list.
        /// </summary>
        private readonly List<PlayItem> _items;
        private int _index;
        /// <summary>
        /// Fixed for the page's lifetime; it chooses channel switching (live) or seeking, pause and
        /// next-item controls (VOD).
        /// </summary>
        private readonly bool _live;
        /// <summary>
        /// Resume offset in milliseconds. Start reads it and sets it back to zero, so a reconnect
        /// or restart begins from zero unless Next has set a new value.
        /// </summary>
        private long _startMs;

        private readonly PtVideoView _video = new PtVideoView();
        private readonly Grid _overlay;
        private readonly Border _bar, _topInfo;
        private readonly TextBlock _title, _sub, _pos, _dur, _status, _epgNow, _clock;
        private readonly Slider _seek, _vol;
        private readonly Button _playBtn, _favBtn, _muteBtn;
        /// <summary>
        /// Drives Tick twice a second; it runs only between OnShown and OnHidden.
        /// </summary>
        private readonly DispatcherTimer _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// The controls hide once more than four seconds have passed since this time.
        /// </summary>
        private DateTime _lastActivity = DateTime.Now;
        /// <summary>
        /// _seeking is true while the seek slider is held. _ended and _errorShown make OnEnded and
        /// OnError act once per Start, which clears both.
        /// </summary>
        private bool _seeking, _ended, _errorShown;
        /// <summary>
        /// Reconnect attempts for live streams, shared by OnEnded and OnError. OnPlaying and Zap
        /// reset it to zero.
        /// </summary>
        private int _retries;
        /// <summary>
        /// Index into Player.AspectModes, used to preselect the entry in the aspect menu.
        /// </summary>
        private int _aspect;
        /// <summary>
        /// Starts at MinValue, so the first VOD Tick already counts as overdue for a save.
        /// </summary>
        private DateTime _lastSave = DateTime.MinValue;
        /// <summary>
        /// Digits typed so far for a channel number; _numTimer commits them after a pause.
        /// </summary>
        private string _numBuf = "";
        private IDisposable _numTimer;
        /// <summary>Pending reconnect after a live stream ended or failed.</summary>
        private IDisposable? _retryTimer;
        /// <summary>
        /// Whether the window was already full screen before the page opened, so OnHidden leaves it
        /// that way.
        /// </summary>
        private bool _wasFull;

        // Kursor wykrywany globalnie (GetCursorPos) – zdarzenia myszy dochodzą tylko nad dzieckiem VideoView,
        // a obraz rysuje VLC bezpośrednio w natywnej kontrolce.
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        /// <summary>
        /// Two sequential ints, matching the point structure that GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        /// <summary>
        /// Cursor position from the previous poll, compared in CursorMoved.
        /// </summary>
        private POINT _lastCursor;

        // Prywatne okno nakładki VideoView – ukrywane razem z paskiem sterowania.
        private static readonly System.Reflection.FieldInfo FloatingField =
            typeof(VideoView).GetField("_floatingContent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// _overlayShown mirrors the floating window's state so SetOverlayWindow skips redundant
        /// calls. _menuOpen keeps the controls visible while a chooser is open.
        /// </summary>
        private bool _overlayHooked, _overlayShown = true, _menuOpen;

        /// <summary>
        /// Shows or hides the VideoView's private floating window, read through reflection. If the
        /// field is missing or does not hold a Window, _overlayShown is left unchanged, so later
        /// calls try again.
        /// </summary>
        private void SetOverlayWindow(bool show)
        {
            if (show == _overlayShown) return;
            if (FloatingField?.GetValue(_video) is not Window w) return;
            _overlayShown = show;
            try
            {
                // The window is shown only while the video view is still in the visual tree.
                // Hiding it reactivates the main window, which CursorMoved needs in order to
                // report movement.
                if (show) { if (!w.IsVisible && _video.IsAttachedToVisualTree()) w.Show(Ui.Main); }
                else { w.Hide(); Ui.Main.Activate(); }
            }
            catch (Exception ex) { Log.Error("overlay", ex); }
        }

        /// <summary>
        /// Polls the global cursor position because pointer events do not arrive over the native
        /// video surface. On other systems it always returns false, so only pointer events and keys
        /// reveal the controls there.
        /// </summary>
        private bool CursorMoved()
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                if (!GetCursorPos(out var c)) return false;
                // Manhattan distance since the last poll. For example, moving from (100,100) to
                // (102,102) gives 4, which is more than 3 and counts as movement; jitter of a
                // pixel or two does not.
                var moved = Math.Abs(c.X - _lastCursor.X) + Math.Abs(c.Y - _lastCursor.Y) > 3;
                _lastCursor = c;
                return moved && Ui.Main.IsActive;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the whole control tree. The index is clamped to the list, so index 7 with 3 items
        /// becomes 2.
        /// </summary>
        public PlayerPage(List<PlayItem> items, int index, bool live, long startMs = 0)
        {
            _items = items;
            _index = Math.Clamp(index, 0, Math.Max(0, items.Count - 1));
            _live = live;
            _startMs = startMs;

            Background = Brushes.Black;
            Focusable = true;

            _title = Ui.Txt("", 22, FontWeight.Bold);
            _sub = Ui.Txt("", 15, FontWeight.Normal, Ui.Grey);
            _pos = Ui.Txt("00:00", 15);
            _dur = Ui.Txt("00:00", 15);
            _status = Ui.Txt("", 20, wrap: true);
            _epgNow = Ui.Txt("", 15, FontWeight.Normal, Ui.Yellow);
            _clock = Ui.Txt("", 18);

            _playBtn = Ui.IconBtn("M6,19h4V5H6v14zm8,-14v14h4V5h-4z", () => TogglePause(), "Pauza / odtwarzaj (spacja)", 32);
            _favBtn = Ui.IconBtn("M16.5,3c-1.74,0 -3.41,0.81 -4.5,2.09C10.91,3.81 9.24,3 7.5,3 4.42,3 2,5.42 2,8.5c0,3.78 3.4,6.86 8.55,11.54L12,21.35l1.45,-1.32C18.6,15.36 22,12.28 22,8.5 22,5.42 19.58,3 16.5,3zM12.1,18.55l-0.1,0.1 -0.1,-0.1C7.14,14.24 4,11.39 4,8.5 4,6.5 5.5,5 7.5,5c1.54,0 3.04,0.99 3.57,2.36h1.87C13.46,5.99 14.96,5 16.5,5c2,0 3.5,1.5 3.5,3.5 0,2.89 -3.14,5.74 -7.9,10.05z", () => ToggleFav(), "Ulubione");
            _muteBtn = Ui.IconBtn("M3,9v6h4l5,5V4L7,9H3zM16.5,12c0,-1.77 -1.02,-3.29 -2.5,-4.03v8.05c1.48,-0.73 2.5,-2.25 2.5,-4.02zM14,3.23v2.06c2.89,0.86 5,3.54 5,6.71s-2.11,5.85 -5,6.71v2.06c4.01,-0.91 7,-4.49 7,-8.77s-2.99,-7.86 -7,-8.77z", () => ToggleMute(), "Wycisz (M)");

            _seek = new Slider { Minimum = 0, Maximum = 1000, VerticalAlignment = VerticalAlignment.Center };
            _vol = new Slider { Minimum = 0, Maximum = 150, Width = 120, VerticalAlignment = VerticalAlignment.Center };
            // The volume slider runs from 0 to 150 and starts from the saved preference.
            _vol.Value = Prefs.Volume;
            _vol.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property, so only changes to Value are acted on.
                if (e.Property != RangeBase.ValueProperty) return;
                Prefs.Volume = (int)_vol.Value;
                // Any volume change also unmutes, so moving the slider always makes the sound
                // audible again.
                if (Player.Mp is { } mp) { mp.Volume = (int)_vol.Value; mp.Mute = false; }
                UpdateMuteIcon();
            };
            // Tunnel handlers set _seeking before the slider handles the press, so Tick stops
            // overwriting the value during a drag. A drag seeks once, on release.
            _seek.AddHandler(PointerPressedEvent, (_, _) => _seeking = true, RoutingStrategies.Tunnel, false);
            _seek.AddHandler(PointerReleasedEvent, (_, _) => { _seeking = false; SeekToSlider(); }, RoutingStrategies.Tunnel, false);
            // Keys that move the focused slider seek too, once the slider has taken them.
            _seek.AddHandler(KeyDownEvent, (_, e) => { if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End) SeekToSlider(); }, RoutingStrategies.Bubble, true);

            // Pas sterowania -------------------------------------------------
            var leftRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            // Live mode shows two channel buttons that use the same arrow icon, rotated by +90 and
            // -90 degrees.
            if (_live)
            {
                // Strzałki zmiany kanału
                leftRow.Children.Add(Ui.IconBtn("M20,11H7.83l5.59,-5.59L12,4l-8,8 8,8 1.41,-1.41L7.83,13H20v-2z", () => Zap(-1), "Poprzedni kanał (↑ / PgUp)").Also(b => b.RenderTransform = new RotateTransform(90)));
                leftRow.Children.Add(Ui.IconBtn("M20,11H7.83l5.59,-5.59L12,4l-8,8 8,8 1.41,-1.41L7.83,13H20v-2z", () => Zap(1), "Następny kanał (↓ / PgDn)").Also(b => b.RenderTransform = new RotateTransform(-90)));
            }
            else
            {
                leftRow.Children.Add(Ui.IconBtn("M12,5V1L7,6l5,5V7c3.31,0 6,2.69 6,6s-2.69,6 -6,6 -6,-2.69 -6,-6H4c0,4.42 3.58,8 8,8s8,-3.58 8,-8 -3.58,-8 -8,-8z", () => SeekBy(-10000), "-10 s (←)"));
                leftRow.Children.Add(_playBtn);
                leftRow.Children.Add(Ui.IconBtn("M18,13c0,3.31 -2.69,6 -6,6s-6,-2.69 -6,-6 2.69,-6 6,-6v4l5,-5 -5,-5v4c-4.42,0 -8,3.58 -8,8s3.58,8 8,8 8,-3.58 8,-8h-2z", () => SeekBy(30000), "+30 s (→)"));
                // The Next button appears only when there is more than one item.
                if (_items.Count > 1) leftRow.Children.Add(Ui.IconBtn("M6,18l8.5,-6L6,6v12zM16,6v12h2V6h-2z", () => Next(), "Następny"));
            }

            // Ścieżki, format obrazu, ulubione, głośność, pełny ekran, zamknij
            var rightRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            rightRow.Children.Add(Ui.IconBtn("M12,3v9.28c-0.47,-0.17 -0.97,-0.28 -1.5,-0.28C8.01,12 6,14.01 6,16.5S8.01,21 10.5,21c2.31,0 4.2,-1.75 4.45,-4H15V6h4V3h-7z", () => TrackMenu(false), "Ścieżka dźwiękowa"));
            rightRow.Children.Add(Ui.IconBtn("M20,4H4c-1.1,0 -2,0.9 -2,2v12c0,1.1 0.9,2 2,2h16c1.1,0 2,-0.9 2,-2V6c0,-1.1 -0.9,-2 -2,-2zM4,12h4v2H4v-2zM14,18H4v-2h10v2zM20,18h-4v-2h4v2zM20,14H10v-2h10v2z", () => TrackMenu(true), "Napisy"));
            rightRow.Children.Add(Ui.IconBtn("M19,12h-2v3h-3v2h5v-5zM7,9h3V7H5v5h2V9zM21,3H3c-1.1,0 -2,0.9 -2,2v14c0,1.1 0.9,2 2,2h18c1.1,0 2,-0.9 2,-2V5c0,-1.1 -0.9,-2 -2,-2zM21,19.01H3V4.99h18v14.02z", () => AspectMenu(), "Format obrazu"));
            rightRow.Children.Add(_favBtn);
            rightRow.Children.Add(_muteBtn);
            rightRow.Children.Add(_vol);
            rightRow.Children.Add(Ui.IconBtn("M7,14H5v5h5v-2H7v-3zm-2,-4h2V7h3V5H5v5zm12,7h-3v2h5v-5h-2v3zM14,5v2h3v3h2V5h-5z", () => Ui.Main.ToggleFullScreen(), "Pełny ekran (F11)"));
            rightRow.Children.Add(Ui.IconBtn("M19,6.41L17.59,5 12,10.59 6.41,5 5,6.41 10.59,12 5,17.59 6.41,19 12,13.41 17.59,19 19,17.59 13.41,12z", () => Ui.Main.Back(), "Zamknij (Esc)"));

            // Pasek dolny -----------------------------------------------------
            var timeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), IsVisible = !_live };
            timeGrid.Children.Add(_pos.Also(t => { t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(0, 0, 12, 0); }));
            timeGrid.Children.Add(_seek.Also(s => Grid.SetColumn(s, 1)));
            timeGrid.Children.Add(_dur.Also(t => { Grid.SetColumn(t, 2); t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(12, 0, 0, 0); }));

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Children.Add(leftRow);
            row.Children.Add(rightRow.Also(r => Grid.SetColumn(r, 2)));

            // The bottom bar fades from transparent at the top to almost opaque black, which keeps
            // the text readable over the video.
            _bar = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(30, 40, 30, 18),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#00000000"), 0),
                        new GradientStop(Color.Parse("#E6000000"), 0.35),
                    },
                },
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children = { _title, _sub, _epgNow, timeGrid, row },
                },
            };

            // Zegar (prawy górny róg)
            _topInfo = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 20, 30, 0),
                Background = new SolidColorBrush(Color.Parse("#99000000")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 6),
                Child = _clock,
            };

            // The centred status box appears only while _status has text (see its PropertyChanged
            // handler below).
            _status.HorizontalAlignment = HorizontalAlignment.Center;
            _status.VerticalAlignment = VerticalAlignment.Center;
            _status.TextAlignment = TextAlignment.Center;
            _status.MaxWidth = 700;
            var statusBox = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#B3000000")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 12),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _status,
                IsVisible = false,
            };
            // Clearing _status.Text anywhere also hides the box, so an empty string is how the
            // code dismisses status messages.
            _status.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBlock.TextProperty) statusBox.IsVisible = !string.IsNullOrEmpty(_status.Text);
            };

            // The alpha of 1 is effectively invisible, but a non-null background makes the grid
            // receive pointer events over empty areas, where a null background would not.
            _overlay = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                Focusable = true,
                Children = { statusBox, _topInfo, _bar },
            };
            _overlay.PointerMoved += (_, _) => Activity();
            _overlay.PointerPressed += (_, e) =>
            {
                Activity();
                // Only presses on the overlay itself count, not presses on its buttons. On a
                // double-click, the first press toggles pause (VOD) and the second toggles full
                // screen.
                if (e.Source == _overlay && e.ClickCount >= 2) Ui.Main.ToggleFullScreen();
                else if (e.Source == _overlay && !_live && e.GetCurrentPoint(_overlay).Properties.IsLeftButtonPressed) TogglePause();
            };
            // Powłoka nakładki to osobne okno tuż nad oknem głównym, więc zdarzenia klawiatury trafiają w nie, nie w PlayerPage.
            _overlay.AttachedToVisualTree += (_, _) =>
            {
                // The overlay lives in a separate top level above the main window. The key handler
                // is attached once, because AttachedToVisualTree can fire again.
                var top = TopLevel.GetTopLevel(_overlay);
                if (top != null && top != Ui.Main && !_overlayHooked)
                {
                    _overlayHooked = true;
                    top.AddHandler(KeyDownEvent, (_, e) =>
                    {
                        // F11 is handled before OnKey. Keys that OnKey declines fall through to
                        // the Esc/Backspace close.
                        if (e.Handled) return;
                        if (e.Key == Key.F11) { Ui.Main.ToggleFullScreen(); e.Handled = true; return; }
                        if (OnKey(e)) { e.Handled = true; return; }
                        // Esc i Backspace w oknie nakładki zamykają odtwarzacz
                        if (e.Key is Key.Escape or Key.Back) { e.Handled = true; Ui.Main.Back(); }
                    }, RoutingStrategies.Tunnel);
                }
            };

            // The overlay becomes the video view's content, which is what puts it in the floating
            // window; the video view fills the page.
            _video.Content = _overlay;
            Content = _video;

            _tick.Tick += (_, _) => Tick();
            PointerMoved += (_, _) => Activity();
        }

        /// <summary>
        /// The page draws its own black background instead of the shared one.
        /// </summary>
        public override bool ShowBackground => false;
        private PlayItem Item => _items[_index];

        // ------------------------------------------------------------------ lifecycle
        public override void OnShown()
        {
            Log.Info("player shown");
            // Records the window state before forcing full screen, so OnHidden can restore it.
            _wasFull = Ui.Main.WindowState == WindowState.FullScreen;
            Ui.Main.SetFullScreen(true);
            var mp = Player.Mp;
            // Without a player, only the init error is shown: no handlers, no timer and no
            // playback.
            if (mp == null) { _status.Text = "Odtwarzacz VLC nie uruchomił się.\n" + Player.InitError; return; }
            // These handlers are removed again in OnHidden. Each one posts its work to the UI
            // thread.
            mp.EndReached += OnEnded;
            mp.EncounteredError += OnError;
            mp.Playing += OnPlaying;
            mp.Buffering += OnBuffering;
            _video.MediaPlayer = mp;
            _tick.Start();
            Start();
            Activity();
        }

        public override void OnHidden()
        {
            Log.Info("player hidden");
            // Saves the position first, while mp.Time still reflects the item, before StopNow
            // stops the player.
            SavePosition();
            _tick.Stop();
            // Pending reconnects and channel numbers are dropped; OnShown starts the item again.
            _retryTimer?.Dispose(); _numTimer?.Dispose(); _numBuf = "";
            if (Player.Mp is { } mp)
            {
                mp.EndReached -= OnEnded;
                mp.EncounteredError -= OnError;
                mp.Playing -= OnPlaying;
                mp.Buffering -= OnBuffering;
            }
            Player.StopNow();
            _video.MediaPlayer = null;
            // Remembers the channel that was on screen when the page closed.
            if (_live) LastLiveChannel = Item.Channel;
            if (!_wasFull) Ui.Main.SetFullScreen(false);
        }

        private void Start()
        {
            // Resets the state for this item, fills in the labels, records a live channel in
            // recents and preferences, and starts loading its guide without waiting for it.
            var it = Item;
            _ended = false; _errorShown = false;
            _title.Text = it.Title;
            _sub.Text = it.Subtitle;
            // An empty subtitle hides its line instead of leaving a blank gap.
            _sub.IsVisible = it.Subtitle != "";
            _epgNow.Text = "";
            _status.Text = "Ładowanie…";
            _seek.Value = 0;
            _pos.Text = "00:00"; _dur.Text = "00:00";
            UpdateFavIcon();

            if (it.Channel is Channel ch)
            {
                Repo.AddRecent(Section.Live, ch.Id);
                Prefs.LastChannel = ch.Id;
                // Fire-and-forget: LoadEpgNow catches its own errors and checks that the channel
                // is still current.
                _ = LoadEpgNow(ch);
            }
            // The resume offset is used once; later calls to Start replay from zero unless
            // _startMs is set again.
            long resume = _startMs;
            _startMs = 0;
            Player.PlayIn(_video, it.Url, resume);
        }

        private async Task LoadEpgNow(Channel ch)
        {
            try
            {
                var list = await Repo.Epg(ch);
                // now is the first programme that IsNow reports as current; next is the first
                // programme starting at or after the current time.
                var now = list.FirstOrDefault(p => p.IsNow());
                var next = list.FirstOrDefault(p => p.Start >= DateTime.Now);
                // If the user switched channel while the guide was loading, the stale result is
                // dropped. Any failure leaves the guide line empty.
                if (Item.Channel != ch) return;
                _epgNow.Text = (now != null ? $"Teraz: {Fmt.Time(now.Start)}–{Fmt.Time(now.End)}  {now.Title}" : "")
                             + (next != null ? $"     Potem: {Fmt.Time(next.Start)}  {next.Title}" : "");
            }
            catch { }
        }

        /// <summary>
        /// Playback has begun: this clears loading, buffering and reconnect messages, resets the
        /// retry count and shows the pause icon.
        /// </summary>
        private void OnPlaying(object s, EventArgs e) => Dispatcher.UIThread.Post(() =>
        {
            Log.Info("playing");
            _status.Text = "";
            _retries = 0;
            _playBtn.Content = Ui.Icon("M6,19h4V5H6v14zm8,-14v14h4V5h-4z", 32);
        });

        private void OnBuffering(object s, MediaPlayerBufferingEventArgs e) => Dispatcher.UIThread.Post(() =>
        {
            // The buffering percentage is shown only when no other message is displayed, so it
            // never replaces loading or error text. When the cache reaches 100, only a buffering
            // message is cleared. For example, a Cache of 42.6 shows as 43%.
            if (e.Cache < 100 && _status.Text is null or "") _status.Text = $"Buforowanie… {e.Cache:0}%";
            else if (e.Cache >= 100 && (_status.Text?.StartsWith("Buforowanie") ?? false)) _status.Text = "";
        });

        private void OnEnded(object s, EventArgs e) => Dispatcher.UIThread.Post(() =>
        {
            // The end event can arrive more than once; only the first one per Start is handled.
            if (_ended) return;
            _ended = true;
            if (_live)
            {
                // Strumień TS potrafi się przerwać – kilka prób ponownego połączenia.
                if (_retries++ < 5) { _status.Text = "Ponowne łączenie…"; _retryTimer = DispatcherTimer.RunOnce(Start, TimeSpan.FromSeconds(2)); }
                else _status.Text = "Strumień został przerwany.";
                // For live, `_retries++ < 5` allows reconnects while the count is 0 to 4, each
                // after a two-second delay; the next end shows the final message.
                return;
            }
            // A finished VOD item has its resume position reset. It then moves to the next item
            // only when autoplay is on, a next item exists and the current item is an episode;
            // otherwise the page closes.
            if (Item.ResumeKey is { } key) Prefs.SetPosition(key, 0);
            if (Prefs.AutoplayNext && _index + 1 < _items.Count && Item.Episode != null) Next();
            else Ui.Main.Back();
        });

        /// <summary>
        /// Live errors retry only while the shared counter is below 2. For example, after three
        /// reconnects from OnEnded the counter is 3, so the next error shows the message at once.
        /// </summary>
        private void OnError(object s, EventArgs e) => Dispatcher.UIThread.Post(() =>
        {
            if (_errorShown) return;
            if (_live && _retries++ < 2) { _status.Text = "Ponowne łączenie…"; _retryTimer = DispatcherTimer.RunOnce(Start, TimeSpan.FromSeconds(2)); return; }
            _errorShown = true;
            _status.Text = "Nie można odtworzyć tego materiału.\nSerwer nie odpowiada albo format nie jest obsługiwany.\n" + (_live ? "Spróbuj innego kanału albo zmień format strumienia w Ustawieniach." : "Spróbuj ponownie później.");
        });

        // ------------------------------------------------------------------ tick / overlay
        private void Tick()
        {
            // Runs every 500 ms. It refreshes the clock, decides whether the controls are visible
            // and, for VOD only, updates the seek bar, times and play icon, then saves
            // periodically.
            var mp = Player.Mp;
            _clock.Text = Fmt.Time(DateTime.Now);

            if (CursorMoved()) Activity();
            // The controls stay visible while the slider is held or a chooser is open, whatever
            // the idle time.
            var hide = DateTime.Now - _lastActivity > TimeSpan.FromSeconds(4) && !_seeking && !_menuOpen;
            _bar.IsVisible = _topInfo.IsVisible = !hide;
            // The floating window also stays up while a status message is shown, even after the
            // bar has hidden.
            SetOverlayWindow(!hide || !string.IsNullOrEmpty(_status.Text));
            if (mp == null || _live) return;
            var len = mp.Length;
            var cur = mp.Time;
            if (len > 0 && !_seeking)
            {
                // The slider holds per-mille progress. For example, 90,000 ms into 3,600,000 ms
                // gives 25.
                _seek.Value = cur * 1000.0 / len;
                _pos.Text = Fmt.Duration(cur);
                _dur.Text = Fmt.Duration(len);
            }
            _playBtn.Content = Ui.Icon(mp.IsPlaying ? "M6,19h4V5H6v14zm8,-14v14h4V5h-4z" : "M8,5v14l11,-7z", 32);
            // Saves at most once every ten seconds.
            if (DateTime.Now - _lastSave > TimeSpan.FromSeconds(10)) SavePosition();
        }

        private void SavePosition()
        {
            // The timestamp is updated even when nothing is saved, so Tick tries again only ten
            // seconds later.
            _lastSave = DateTime.Now;
            var mp = Player.Mp;
            if (mp == null || _live || Item.ResumeKey is not { } key) return;
            var cur = mp.Time;
            var len = mp.Length;
            if (cur <= 0 || len <= 0) return;
            // Within the last 60 s the stored position is 0, so the item restarts from the
            // beginning: with a length of 3,000,000 ms, 2,950,000 ms is past 2,940,000 and is
            // stored as 0. The length is stored under the key plus ".dur".
            Prefs.SetPosition(key, cur > len - 60000 ? 0 : cur);
            Prefs.SetPosition(key + ".dur", len);
        }

        /// <summary>
        /// Any pointer, key or control action restarts the four-second hide countdown and shows
        /// everything immediately.
        /// </summary>
        private void Activity() { _lastActivity = DateTime.Now; _bar.IsVisible = _topInfo.IsVisible = true; SetOverlayWindow(true); }

        // ------------------------------------------------------------------ sterowanie
        private void SeekToSlider()
        {
            // Converts per-mille back to milliseconds: 250 of 3,600,000 ms gives 900,000 ms.
            var mp = Player.Mp;
            if (mp == null || mp.Length <= 0) return;
            mp.Time = (long)(_seek.Value / 1000.0 * mp.Length);
        }

        private void SeekBy(long ms)
        {
            var mp = Player.Mp;
            if (mp == null || _live || mp.Length <= 0) return;
            // The result is clamped to between zero and one second before the end. For example,
            // +30 s at 3,590,000 ms in a 3,600,000 ms item lands on 3,599,000 ms.
            mp.Time = Math.Clamp(mp.Time + ms, 0, mp.Length - 1000);
            Activity();
        }

        private void TogglePause()
        {
            var mp = Player.Mp;
            if (mp == null) return;
            // When the player is neither playing nor paused, for example after it stopped or
            // failed, the item is loaded again through Start.
            if (mp.IsPlaying) mp.SetPause(true);
            else if (mp.State == VLCState.Paused) mp.SetPause(false);
            else Start();
            Activity();
        }

        /// <summary>
        /// The mute icon shows as muted when the player is muted or the volume is 0.
        /// </summary>
        private void ToggleMute() { if (Player.Mp is { } mp) mp.Mute = !mp.Mute; UpdateMuteIcon(); }
        private void UpdateMuteIcon() => _muteBtn.Content = Ui.Icon((Player.Mp?.Mute ?? false) || _vol.Value == 0 ? "M16.5,12c0,-1.77 -1.02,-3.29 -2.5,-4.03v2.21l2.45,2.45c0.03,-0.2 0.05,-0.41 0.05,-0.63zM19,12c0,0.94 -0.2,1.82 -0.54,2.64l1.51,1.51C20.63,14.91 21,13.5 21,12c0,-4.28 -2.99,-7.86 -7,-8.77v2.06c2.89,0.86 5,3.54 5,6.71zM4.27,3L3,4.27 7.73,9H3v6h4l5,5v-6.73l4.25,4.25c-0.67,0.52 -1.42,0.93 -2.25,1.18v2.06c1.38,-0.31 2.63,-0.95 3.69,-1.81L19.73,21 21,19.73l-9,-9L4.27,3zM12,4L9.91,6.09 12,8.18V4z" : "M3,9v6h4l5,5V4L7,9H3zM16.5,12c0,-1.77 -1.02,-3.29 -2.5,-4.03v8.05c1.48,-0.73 2.5,-2.25 2.5,-4.02zM14,3.23v2.06c2.89,0.86 5,3.54 5,6.71s-2.11,5.85 -5,6.71v2.06c4.01,-0.91 7,-4.49 7,-8.77s-2.99,-7.86 -7,-8.77z", 26);

        private void ChangeVolume(int delta)
        {
            // Setting Value goes through the slider's change handler, which saves the volume,
            // applies it and unmutes. The value is clamped: 145 + 10 gives 150.
            _vol.Value = Math.Clamp(_vol.Value + delta, _vol.Minimum, _vol.Maximum);
            Ui.Toast($"Głośność: {(int)_vol.Value}%");
        }

        private void Zap(int delta)
        {
            if (!_live || _items.Count < 2) return;
            // Wraps around the list: with 3 items, index 0 and delta -1 gives (0 - 1 + 3) % 3 = 2.
            _index = (_index + delta + _items.Count) % _items.Count;
            _retries = 0;
            Player.StopNow();
            Start();
            Activity();
        }

        private void Next()
        {
            // Does nothing at the last item. It saves the current position before switching, then
            // resumes the new item from its stored position, if it has one.
            if (_index + 1 >= _items.Count) return;
            SavePosition();
            _index++;
            Player.StopNow();
            _startMs = Item.ResumeKey is { } k ? Prefs.Position(k) : 0;
            Start();
        }

        // ------------------------------------------------------------------ ulubione
        private (Section sec, string id)? FavTarget()
        {
            // Channels are keyed by channel id under Live. A null result hides the favourite
            // button.
            var it = Item;
            if (it.Channel is { } ch) return (Section.Live, ch.Id);
            // Episodes are stored under Series and other VOD items under Vod, both by the Vod id.
            if (it.Vod is { } v) return (it.Episode != null ? Section.Series : Section.Vod, v.Id);
            return null;
        }

        private void UpdateFavIcon()
        {
            // The button is hidden when the item cannot be a favourite. Otherwise it shows a
            // filled red icon for a favourite and an outline white icon for anything else.
            var t = FavTarget();
            _favBtn.IsVisible = t != null;
            if (t.HasValue) _favBtn.Content = Ui.Icon(Repo.IsFavorite(t.Value.sec, t.Value.id) ? "M12,21.35l-1.45,-1.32C5.4,15.36 2,12.28 2,8.5 2,5.42 4.42,3 7.5,3c1.74,0 3.41,0.81 4.5,2.09C13.09,3.81 14.76,3 16.5,3 19.58,3 22,5.42 22,8.5c0,3.78 -3.4,6.86 -8.55,11.54L12,21.35z" : "M16.5,3c-1.74,0 -3.41,0.81 -4.5,2.09C10.91,3.81 9.24,3 7.5,3 4.42,3 2,5.42 2,8.5c0,3.78 3.4,6.86 8.55,11.54L12,21.35l1.45,-1.32C18.6,15.36 22,12.28 22,8.5 22,5.42 19.58,3 16.5,3zM12.1,18.55l-0.1,0.1 -0.1,-0.1C7.14,14.24 4,11.39 4,8.5 4,6.5 5.5,5 7.5,5c1.54,0 3.04,0.99 3.57,2.36h1.87C13.46,5.99 14.96,5 16.5,5c2,0 3.5,1.5 3.5,3.5 0,2.89 -3.14,5.74 -7.9,10.05z", 26, Repo.IsFavorite(t.Value.sec, t.Value.id) ? Ui.Red : Brushes.White);
        }

        private void ToggleFav()
        {
            // ToggleFavorite returns the new state, which chooses the toast text.
            if (FavTarget() is not { } t) return;
            Ui.Toast(Repo.ToggleFavorite(t.sec, t.id) ? "Dodano do ulubionych" : "Usunięto z ulubionych");
            UpdateFavIcon();
        }

        // ------------------------------------------------------------------ nakładki wyboru
        private async Task TrackMenu(bool subs)
        {
            // Track id -1 is listed as the "off" entry. The current track is preselected by its
            // id, and an id not in the list passes -1.
            if (Player.Mp is not { } mp) return;
            var tracks = subs ? mp.SpuDescription.ToList() : mp.AudioTrackDescription.ToList();
            if (tracks.Count == 0) { Ui.Toast(subs ? "Brak napisów" : "Brak ścieżek dźwiękowych"); return; }
            var cur = subs ? mp.Spu : mp.AudioTrack;
            // _menuOpen keeps the controls from hiding while the chooser is open. A negative
            // selection means it was cancelled.
            _menuOpen = true;
            var sel = await Ui.Choose(subs ? "Napisy" : "Ścieżka dźwiękowa", tracks.Select(t => t.Id == -1 ? "Wyłączone" : t.Name).ToList(), tracks.FindIndex(t => t.Id == cur));
            _menuOpen = false;
            Activity();
            if (sel < 0) return;
            if (subs) mp.SetSpu(tracks[sel].Id); else mp.SetAudioTrack(tracks[sel].Id);
        }

        private async Task AspectMenu()
        {
            // The chooser opens on the current _aspect. The view's current size is passed along
            // with the choice.
            _menuOpen = true; var sel = await Ui.Choose("Format obrazu", Player.AspectModes.Select(a => a.Label).ToList(), _aspect);
            _menuOpen = false;
            Activity();
            if (sel < 0) return;
            _aspect = sel;
            Player.SetAspect(sel, _video.Bounds.Width, _video.Bounds.Height);
        }

        /// <summary>
        /// Live only. Each digit is added to the buffer and restarts the 1.5 s timer, so typing 1
        /// and then 2 within that time selects channel 12.
        /// </summary>
        private void NumberKey(int d)
        {
            if (!_live) return;
            _numBuf += d;
            _status.Text = "Kanał: " + _numBuf;
            _numTimer?.Dispose();
            _numTimer = DispatcherTimer.RunOnce(() =>
            {
                // Digits beyond the int range fail to parse and give -1. The first channel whose
                // Num matches is played; if none matches, a toast reports it.
                var n = int.TryParse(_numBuf, out var v) ? v : -1;
                _numBuf = "";
                _status.Text = "";
                int i = _items.FindIndex(x => x.Channel?.Num == n);
                if (i >= 0) { _index = i; Player.StopNow(); Start(); }
                else Ui.Toast("Nie ma kanału " + n);
            }, TimeSpan.FromSeconds(1.5));
        }

        /// <summary>
        /// Returns true when the key was consumed. Every key counts as activity, and keys aimed at
        /// a focused slider are left to the slider.
        /// </summary>
        public override bool OnKey(KeyEventArgs e)
        {
            Activity();
            if (e.Source is Slider) return false; // strzałki steruje suwak

            switch (e.Key)
            {
                case Key.Space or Key.MediaPlayPause: TogglePause(); return true;
                // Enter is swallowed without effect on live streams.
                case Key.Enter: if (_live) return true; TogglePause(); return true;
                // On live streams, Left and Right are not handled, so they remain free for other
                // handling.
                case Key.Left: if (_live) return false; SeekBy(-10000); return true;
                case Key.Right: if (_live) return false; SeekBy(30000); return true;
                case Key.Up: if (_live) Zap(-1); else ChangeVolume(10); return true;
                case Key.Down: if (_live) Zap(1); else ChangeVolume(-10); return true;
                // PageUp always reports handled, though Zap does nothing outside live mode.
                case Key.PageUp or Key.MediaPreviousTrack: Zap(-1); return true;
                case Key.PageDown or Key.MediaNextTrack: if (_live) Zap(1); else Next(); return true;
                case Key.VolumeMute or Key.M: ToggleMute(); return true;
                case Key.VolumeUp or Key.Add or Key.OemPlus: ChangeVolume(10); return true;
                case Key.VolumeDown or Key.Subtract or Key.OemMinus: ChangeVolume(-10); return true;
                case Key.F: Ui.Main.ToggleFullScreen(); return true;
                case Key.Escape or Key.Back: return false; // obsługuje Ui.Main
                case Key.A: _ = TrackMenu(false); return true;
                case Key.S: _ = TrackMenu(true); return true;

                default:
                    // Top-row and numpad digits both feed the channel number buffer.
                    if (e.Key is >= Key.D0 and <= Key.D9) { NumberKey(e.Key - Key.D0); return true; }
                    if (e.Key is >= Key.NumPad0 and <= Key.NumPad9) { NumberKey(e.Key - Key.NumPad0); return true; }
                    return false;
            }
        }
    }
}
