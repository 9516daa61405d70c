/*
 * Implements the live TV browser: a category list, a channel list and an info pane with an
 * embedded video preview, the programme guide and action buttons. The constructor builds the
 * layout and starts Load, which reads channels through Repo, builds the categories, opens the
 * remembered category and reselects the remembered channel. Choosing a category runs Open, which
 * filters channels into SetChannels. Activating a channel previews it, and activating it again
 * opens PlayerPage with the shown list. The fields _playing and _unlocked are shared across these
 * methods, and OnShown and OnHidden use _toPlayer to coordinate handing the player to and from
 * PlayerPage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ObdaRix.Core;

namespace ObdaRix.Views;

public class LivePage : Page
{
    readonly TopBar _top = new("Telewizja");
    readonly ListBox _cats = new ListBox();
    readonly ListBox _chans = new ListBox();
    /// <summary>
    /// Hosts the placeholder and the video in one cell; its height is kept at 16:9 of its width.
    /// </summary>
    readonly Border _videoBox;
    readonly PtVideoView _video = new PtVideoView();
    readonly Control _placeholder;
    readonly TextBlock _chTitle = Ui.Txt("", 22, FontWeight.Bold);
    readonly TextBlock _nowDesc = Ui.Txt("", 14, color: Ui.Grey, wrap: true);
    readonly StackPanel _epg = new StackPanel { Spacing = 4 };
    readonly Button _favBtn, _archBtn;
    readonly ProgressBar _progress = Ui.Spinner();
    readonly TextBlock _empty = Ui.Txt("", 18, color: Ui.Grey, wrap: true);

    /// <summary>
    /// Channel in the embedded preview; while null, the info pane follows the list selection
    /// instead.
    /// </summary>
    Channel? _playing;
    /// <summary>
    /// Lets a newer ShowInfo or OnHidden cancel an older guide fetch so stale rows are not drawn.
    /// </summary>
    CancellationTokenSource? _epgCts;

    /// <summary>
    /// Category ids unlocked with the PIN on this page instance; nothing here writes them back to
    /// Repo.
    /// </summary>
    readonly HashSet<string> _unlocked = new();
    List<Category> _catList = new();
    /// <summary>
    /// Channels currently bound to _chans; Fullscreen uses this list as the player's playlist.
    /// </summary>
    List<Channel> _shown = new();
    /// <summary>
    /// Id of the category whose channels are listed; clearing the search reopens it.
    /// </summary>
    string _openCat = "__all";
    /// <summary>
    /// Static, so it outlives this page and lets the next Load reopen the same category; Open never
    /// stores "__fav" or "__recent" here.
    /// </summary>
    static string? _lastCat;
    /// <summary>
    /// Set by Fullscreen so OnHidden keeps _playing instead of stopping and clearing it.
    /// </summary>
    bool _toPlayer;

    public LivePage()
    {
        // CatRow.IsLocked is static, so the lambda captures this page's _unlocked set; OnShown
        // assigns it again.
        CatRow.IsLocked = c => Repo.IsLocked(Section.Live, c) && !_unlocked.Contains(c.Id);
        ChannelRow.IsFav = c => Repo.IsFavorite(Section.Live, c.Id);
        // The second argument disables container recycling for these templates.
        _cats.ItemTemplate = new FuncDataTemplate<Category>((_, _) => new CatRow(), false);
        _chans.ItemTemplate = new FuncDataTemplate<Channel>((_, _) => new ChannelRow(), false);

        _cats.Tapped += (_, _) => OpenSelectedCategory();
        _cats.KeyDown += (_, e) =>
        {
            // Enter opens the category, and Right moves focus to the channel list.
            if (e.Key == Key.Enter) { OpenSelectedCategory(); e.Handled = true; }
            else if (e.Key == Key.Right) { FocusChannels(); e.Handled = true; }
        };
        _chans.Tapped += (_, _) => ChannelActivated();
        _chans.SelectionChanged += (_, _) =>
        {
            // Skipped while something plays, so browsing the list does not replace the playing
            // channel's info.
            if (_playing == null && _chans.SelectedItem is Channel c) { ShowInfo(c); UpdateButtons(); }
        };
        _chans.DoubleTapped += (_, _) =>
        {
            // Starts the preview only if another channel is playing, then opens the full player.
            if (_chans.SelectedItem is Channel c) { if (_playing != c) Preview(c); Fullscreen(); }
        };
        _chans.KeyDown += (_, e) =>
        {
            // Left focuses the selected category row; Math.Max turns a SelectedIndex of -1 into 0.
            if (e.Key == Key.Enter) { ChannelActivated(); e.Handled = true; }
            else if (e.Key == Key.Left) { _cats.ContainerFromIndex(Math.Max(0, _cats.SelectedIndex))?.Focus(NavigationMethod.Directional); e.Handled = true; }
        };
        // Both handlers receive null when nothing is selected, and ToggleFav and OpenCatchup
        // return early in that case.
        _chans.ContextMenu = new ContextMenu
        {
            Items =
            {
                new MenuItem { Header = "Dodaj / usuń z ulubionych" }.Also(m => m.Click += (_, _) => ToggleFav(_chans.SelectedItem as Channel)),
                new MenuItem { Header = "Archiwum" }.Also(m => m.Click += (_, _) => OpenCatchup(_chans.SelectedItem as Channel)),
            }
        };
        // ToggleLock ignores the pseudo categories whose ids start with "__".
        _cats.ContextMenu = new ContextMenu
        {
            Items =
            {
                new MenuItem { Header = "Zablokuj / odblokuj kategorię (PIN)" }.Also(m => m.Click += async (_, _) => await ToggleLock())
            }
        };

        // OnHidden detaches the shared player here and OnShown attaches it again.
        _video.MediaPlayer = Player.Mp;
        _placeholder = Ui.Icon("M21,3H3c-1.1,0 -2,0.9 -2,2v12c0,1.1 0.9,2 2,2h5v2h8v-2h5c1.1,0 1.99,-0.9 1.99,-2L23,5c0,-1.1 -0.9,-2 -2,-2zM21,17H3V5h18v12z",
            90, new SolidColorBrush(Color.Parse("#55FFFFFF"))).Also(
            p => { p.HorizontalAlignment = HorizontalAlignment.Center; p.VerticalAlignment = VerticalAlignment.Center; });

        _videoBox = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E6222222")),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = new Grid { Children = { _placeholder, _video } },
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Hidden until Preview starts playback, so the placeholder underneath is what shows.
        _video.IsVisible = false;
        // A single click opens fullscreen only while something plays; a double click always tries,
        // and Fullscreen then falls back to the selected channel.
        _videoBox.PointerPressed += (_, e) => { if (e.ClickCount >= 2 || _playing != null) Fullscreen(); };

        // These buttons act on the playing channel, or on the selected one when nothing plays.
        _archBtn = Ui.Btn("Archiwum", () => OpenCatchup(_playing ?? _chans.SelectedItem as Channel), "red");
        _favBtn = Ui.Btn("Dodaj do ulubionych", () => ToggleFav(_playing ?? _chans.SelectedItem as Channel), "red");
        var fsBtn = Ui.Btn("Pełny ekran", Fullscreen, "red");

        // Three equal columns with 8-pixel gaps, so the buttons sit in columns 0, 2 and 4.
        var btnRow = new Grid
        {
            ColumnDefinitions = new("*,8,*,8,*"),
            Children =
            {
                _archBtn.Also(b => b.HorizontalAlignment = HorizontalAlignment.Stretch),
                _favBtn.Also(b => { Grid.SetColumn(b, 2); b.HorizontalAlignment = HorizontalAlignment.Stretch; }),
                fsBtn.Also(b => { Grid.SetColumn(b, 4); b.HorizontalAlignment = HorizontalAlignment.Stretch; }),
            }
        };
        // The Viewbox around a 16×9 border gives the grid a 16:9 natural size for _videoBox to
        // stretch over.
        var videoGrid = new Grid { Children = { new Viewbox { Stretch = Stretch.Uniform, Child = new Border { Width = 16, Height = 9 } }, _videoBox } };
        _videoBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        var info = new Grid
        {
            RowDefinitions = new("Auto,Auto,*,Auto"),
            Margin = new Thickness(6, 0, 0, 0),
            Children =
            {
                new Panel { Children = { videoGrid } }.Also(
                    p => p.SizeChanged += (_, e) => _videoBox.Height = e.NewSize.Width * 9.0 / 16.0),
                _chTitle.Also(t => { Grid.SetRow(t, 1); t.Margin = new Thickness(4, 10, 0, 4); }),
                new ScrollViewer { Content = new StackPanel { Spacing = 6, Children = { _epg, _nowDesc } } }.Also(
                    s => { Grid.SetRow(s, 2); s.Margin = new Thickness(4, 0, 0, 8); }),
                btnRow.Also(b => Grid.SetRow(b, 3)),
            }
        };
        // Categories get 250 pixels, channels 330, and the info pane the rest; the list, empty
        // text and spinner share the middle cell.
        var body = new Grid
        {
            ColumnDefinitions = new("250,330,*"),
            Margin = new Thickness(10, 0, 10, 10),
            Children =
            {
                _cats,
                new Grid { Margin = new Thickness(8, 0), Children =
                {
                    _chans,
                    _empty.Also(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; t.TextAlignment = TextAlignment.Center; }),
                    _progress,
                } }.Also(g => Grid.SetColumn(g, 1)),
                info.Also(g => Grid.SetColumn(g, 2)),
            }
        };

        _top.SearchChanged += Search;
        Content = new DockPanel { Children = { _top.Also(t => DockPanel.SetDock(t, Dock.Top)), body } };

        UpdateButtons();
        // Not awaited; Load catches its own errors and shows them in _empty.
        _ = Load();
    }

    // ---------- dane ----------

    async Task Load()
    {
        _progress.IsVisible = true;
        _empty.Text = "";
        try
        {
            await Repo.LoadLive();
            BuildCats();
            // Falls back to "__all" when no category is remembered or the remembered one has
            // disappeared.
            var start = _lastCat != null && _catList.Any(c => c.Id == _lastCat) ? _lastCat! : "__all";
            int idx = _catList.FindIndex(c => c.Id == start);
            // An index of -1 becomes 0, which is always "__all" because BuildCats puts it first.
            _cats.SelectedIndex = Math.Max(0, idx);
            // askPin is false here, so a locked remembered category returns from Open without
            // showing channels.
            await Open(_catList[Math.Max(0, idx)], false);
            var last = Prefs.LastChannel;
            // The last channel is reselected only if it is in the opened list, and ShowInfo does
            // not start playback.
            var ch = last != null ? _shown.FirstOrDefault(c => c.Id == last) : null;
            if (ch != null)
            {
                _chans.SelectedItem = ch;
                _chans.ScrollIntoView(ch);
                ShowInfo(ch);
            }
            FocusChannels();
        }
        catch (Exception ex)
        {
            _empty.Text = "Nie udało się wczytać kanałów.\n" + ex.Message;
        }
        finally
        {
            _progress.IsVisible = false;
        }
    }

    void BuildCats()
    {
        var live = Repo.Live;
        // Maps each category id to its channel count; for example, three channels in one group
        // give that id a count of 3.
        var counts = live.GroupBy(c => c.CategoryId).ToDictionary(g => g.Key, g => g.Count());
        // The three pseudo categories always come first, in this fixed order.
        var cats = new List<Category>
        {
            new("__all", "Wszystkie") { Count = live.Count },
            new("__fav", "Ulubione") { Count = Repo.Favorites(Section.Live).Count },
            new("__recent", "Ostatnio oglądane") { Count = Repo.Recent(Section.Live).Count },
        };
        foreach (var c in Repo.LiveCats)
        {
            // Writes the count into Repo's own category objects; a category with no channels is
            // then skipped.
            c.Count = counts.GetValueOrDefault(c.Id);
            if (c.Count == 0) continue;
            // Locked categories are hidden only when the HideLocked preference is set, and only
            // until they are unlocked here.
            if (Prefs.HideLocked && Repo.IsLocked(Section.Live, c) && !_unlocked.Contains(c.Id)) continue;
            cats.Add(c);
        }
        _catList = cats;
        // The list is rebuilt with new pseudo objects, so the selection is restored by id; it
        // becomes null if that category is gone.
        var sel = _cats.SelectedItem as Category;
        _cats.ItemsSource = cats;
        if (sel != null) _cats.SelectedItem = cats.FirstOrDefault(c => c.Id == sel.Id);
    }

    /// <summary>
    /// Opening from user input allows the PIN prompt.
    /// </summary>
    void OpenSelectedCategory() { if (_cats.SelectedItem is Category c) _ = Open(c, true); }

    async Task Open(Category c, bool askPin)
    {
        if (Repo.IsLocked(Section.Live, c) && !_unlocked.Contains(c.Id))
        {
            // Without askPin, or when the PIN fails, the current list stays as it is.
            if (!askPin || !await Ui.AskPin()) return;
            _unlocked.Add(c.Id);
            // Rebuilding makes the row's lock state update and shows a category that HideLocked
            // had hidden.
            BuildCats();
        }
        _openCat = c.Id;
        if (c.Id is not "__fav" and not "__recent") _lastCat = c.Id;
        _top.Search.Text = "";
        var live = Repo.Live;
        // "__all", "__fav" and "__recent" leave out channels from groups that are still locked.
        var lockedIds = Repo.LiveCats.Where(x => Repo.IsLocked(Section.Live, x) && !_unlocked.Contains(x.Id)).Select(x=>x.Id).ToHashSet();
        // A specific category is not filtered by lockedIds, because reaching this point means it
        // is unlocked.
        IEnumerable<Channel> list = c.Id switch
        {
            "__all" => live.Where(x=>!lockedIds.Contains(x.CategoryId)),
            "__fav" => live.Where(x => Repo.IsFavorite(Section.Live, x.Id) && !lockedIds.Contains(x.CategoryId)),
            "__recent" => Repo.Recent(Section.Live).Select(id => live.FirstOrDefault(x => x.Id == id)).Where(x => x != null && !lockedIds.Contains(x.CategoryId))!,
            _ => live.Where(x => x.CategoryId == c.Id),
        };
        SetChannels(list.ToList(), c.Id == "__fav" ? "Brak ulubionych kanałów.\nKliknij prawym przyciskiem na kanale, aby dodać." : "Brak kanałów w tej grupie.");
    }

    void SetChannels(List<Channel> list, string emptyText)
    {
        _shown = list;
        _chans.ItemsSource = list;
        _empty.Text = list.Count == 0 ? emptyText : "";
        // Keeps the playing channel selected if it is listed; otherwise selects the first item,
        // which updates the info pane only when nothing plays.
        if (_playing != null && list.Contains(_playing))
        {
            _chans.SelectedItem = _playing;
            _chans.ScrollIntoView(_playing);
        }
        else if (list.Count > 0)
        {
            _chans.SelectedIndex = 0;
            _chans.ScrollIntoView(list[0]);
        }
    }

    void Search(string q)
    {
        // One-character queries change nothing, and an empty query reopens the current category.
        if (q.Length < 2) { if (q.Length == 0) { var c = _catList.FirstOrDefault(c => c.Id == _openCat); if (c != null) _ = Open(c, false); } return; }
        var lockedIds = Repo.LiveCats.Where(x => Repo.IsLocked(Section.Live, x) && !_unlocked.Contains(x.Id)).Select(x=>x.Id).ToHashSet();
        // Case-insensitive substring match under the current culture, capped at 1000 results.
        SetChannels(Repo.Live.Where(c => !lockedIds.Contains(c.CategoryId)&&c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).Take(1000).ToList(), "Nic nie znaleziono.");
    }

    // ---------- focus ----------

    void FocusChannels() => Avalonia.Threading.Dispatcher.UIThread.Post(() => _chans.ContainerFromIndex(Math.Max(0, _chans.SelectedIndex))?.Focus(NavigationMethod.Directional), Avalonia.Threading.DispatcherPriority.Loaded);

    void ChannelActivated()
    {
        if (_chans.SelectedItem is not Channel c) return;
        // A second activation of the playing channel goes fullscreen.
        if (_playing == c) Fullscreen();
        else Preview(c);
    }

    // ---------- odtwarzanie ----------

    void Preview(Channel c)
    {
        _playing = c;
        // Recorded as recent and as the last channel even when the player failed to start.
        Repo.AddRecent(Section.Live, c.Id);
        Prefs.LastChannel = c.Id;
        // With no player, only the toast is shown, and the video stays hidden.
        if (Player.Mp == null)
            Ui.Toast("Odtwarzacz VLC nie uruchomił się: " + Player.InitError);
        else
        {
            _video.IsVisible = true;
            _placeholder.IsVisible = false;
            Player.PlayIn(_video, c.Url);
        }
        ShowInfo(c);
        UpdateButtons();
    }

    void ShowInfo(Channel c)
    {
        _chTitle.Text = $"{c.Num}. {c.Name}";
        _epg.Children.Clear();
        _nowDesc.Text = "";
        _epgCts?.Cancel();
        // The callback checks this local source rather than the field, so only the newest fetch
        // can draw.
        var cts = _epgCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            List<Programme> epg;
            // Any failure, cancellation included, leaves the guide empty without a message.
            try { epg = await Repo.Epg(c, cts.Token); } catch { return; }
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (cts.IsCancellationRequested) return;
                var now = DateTime.Now;
                // Shows at most eight programmes that have not yet ended.
                var list = epg.Where(p => p.End > now).Take(8).ToList();
                if (list.Count == 0) { _epg.Children.Add(Ui.Txt("Brak programu TV", 15, color: Ui.Grey)); return; }
                foreach (var p in list)
                {
                    bool cur = p.IsNow(now);
                    var row = new Grid
                    {
                        ColumnDefinitions = new("120,*"),
                        Children =
                        {
                            Ui.Txt(Fmt.Time(p.Start) + " – " + Fmt.Time(p.End), 15, color: cur ? Ui.Yellow : Brushes.White),
                            Ui.Txt(p.Title, 15, color: cur ? Ui.Yellow : Brushes.White).Also(t => Grid.SetColumn(t, 1)),
                        }
                    };
                    _epg.Children.Add(row);
                    // The description comes from the current programme, and only if it is
                    // non-empty.
                    if (cur && p.Desc != "") _nowDesc.Text = p.Desc;
                }
            });
        });
    }

    void UpdateButtons()
    {
        var c = _playing ?? _chans.SelectedItem as Channel;
        _favBtn.Content = c != null && Repo.IsFavorite(Section.Live, c.Id) ? "Usuń z ulubionych" : "Dodaj do ulubionych";
        // Enabled when the channel has an archive or an Xtream source is set; OpenCatchup still
        // requires Xtream.
        _archBtn.IsEnabled = c?.Archive == true || Repo.Xtream != null;
    }

    void ToggleFav(Channel? c)
    {
        if (c == null) return;
        Ui.Toast(Repo.ToggleFavorite(Section.Live, c.Id) ? "Dodano do ulubionych" : "Usunięto z ulubionych");
        UpdateButtons();
        var fav = _catList.FirstOrDefault(x => x.Id == "__fav");
        if (fav != null) fav.Count = Repo.Favorites(Section.Live).Count;
        BuildCats();
        // When favorites are open, the list is reloaded so a removed channel disappears; otherwise
        // the visible rows rebind to refresh their favorite mark.
        if (_openCat == "__fav" && fav != null) _ = Open(fav, false);
        else foreach (var item in _chans.GetRealizedContainers().OfType<ListBoxItem>())
            (item.Presenter?.Child as ChannelRow)?.Bind();
    }

    async Task ToggleLock()
    {
        if (_cats.SelectedItem is not Category c || c.Id.StartsWith("__")) return;
        if (!await Ui.AskPin()) return;
        bool now = Repo.ToggleLock(Section.Live, c.Id);
        // Locking drops the session unlock so the category is locked at once; unlocking adds it to
        // the set.
        if (now) _unlocked.Remove(c.Id); else _unlocked.Add(c.Id);
        Ui.Toast(now ? "Kategoria zablokowana" : "Kategoria odblokowana");
        BuildCats();
    }

    void OpenCatchup(Channel? c)
    {
        if (c == null) return;
        if (Repo.Xtream == null) { Ui.Toast("Archiwum jest dostępne tylko dla playlist Xtream"); return; }
        Ui.Main.Push(new CatchupPage(c));
    }

    void Fullscreen()
    {
        var start = _playing ?? _chans.SelectedItem as Channel;
        if (start == null) return;
        // Uses the shown list as the playlist when it holds the start channel; for example, the
        // sixth of twenty channels opens at index 5.
        var list = _shown.Count > 0 && _shown.Contains(start) ? _shown : new List<Channel> { start };
        var items = list.Select(x => new PlayItem($"{x.Num}. {x.Name}", x.Url, Section.Live, Channel: x)).ToList();
        // Set before the push so the OnHidden triggered by it keeps _playing.
        _toPlayer = true;
        Player.StopNow();
        Ui.Main.Push(new PlayerPage(items, list.IndexOf(start), true));
    }

    public override void OnShown()
    {
        _toPlayer = false;
        // Assigned again so the static predicate refers to this page's unlocked set.
        CatRow.IsLocked = c => Repo.IsLocked(Section.Live, c) && !_unlocked.Contains(c.Id);
        _video.MediaPlayer = Player.Mp;
        // PlayerPage passes back its last channel; the preview resumes on it and selects it if
        // listed.
        if (PlayerPage.LastLiveChannel is { } ch)
        {
            PlayerPage.LastLiveChannel = null;
            if (_shown.Contains(ch)) { _chans.SelectedItem = ch; _chans.ScrollIntoView(ch); }
            _playing = null;
            Preview(ch);
            FocusChannels();
        }
        else if (_playing != null && Player.CurrentUrl == null)
        {
            var c = _playing;
            _playing = null;
            Preview(c);
        }
        // Once categories have loaded, rebuilding recomputes their counts and lock states.
        if (_catList.Count > 0) BuildCats();
    }

    public override void OnHidden()
    {
        _epgCts?.Cancel();
        // Unless the page is leaving for PlayerPage, playback stops and the preview state resets.
        if (!_toPlayer) { Player.StopNow(); _playing = null; }
        _video.IsVisible = false;
        _placeholder.IsVisible = true;
        // Detached so the player can be attached elsewhere while this page is hidden.
        _video.MediaPlayer = null;
    }
}
