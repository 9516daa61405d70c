/*
 * Shows movies or series as a poster grid beside a category list, with keyboard focus moving
 * inside the grid. Load fills Repo, BuildCats builds the category list, and Open or Search pick
 * the items. SetItems and Rebuild then cut those items into PosterRow slices of _cols posters, and
 * PosterRowView draws each slice as PosterButtons. PosterKey works out the target row and column
 * for arrow keys, and FocusPoster focuses that poster once its row is realized. Categories
 * unlocked by PIN are kept in _unlocked for this page instance, while LastCat is static and shared
 * by every page of the same kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ObdaRix.Core;

namespace ObdaRix.Views;

/// <summary>Filmy / seriale — poster grid. Focus moves WITHIN the grid.</summary>
public class VodPage : Page
{
    /// <summary>
    /// Index is the row's position in the grid. Items holds at most _cols posters, and only the
    /// last row can hold fewer.
    /// </summary>
    public record PosterRow(int Index, List<Vod> Items);

    private readonly bool _series;
    private Section Sec => _series ? Section.Series : Section.Vod;
    private readonly TopBar _top;
    private readonly ListBox _cats = new();
    private readonly ItemsControl _grid = new();
    private readonly ScrollViewer _scroll;
    private readonly ProgressBar _progress = Ui.Spinner();
    private readonly TextBlock _empty = Ui.Txt("", 18, color: Ui.Grey);
    /// <summary>
    /// Ids of PIN-locked categories the user has unlocked on this page; each lock check tests this
    /// set as well as Repo.IsLocked.
    /// </summary>
    private readonly HashSet<string> _unlocked = new();
    /// <summary>
    /// Keyed by the series flag, so the movie and series pages each remember their last opened
    /// category across page instances.
    /// </summary>
    private static readonly Dictionary<bool, string> LastCat = new();
    private List<Category> _catList = new();
    private List<Vod> _items = new();
    private int _cols = 6;
    private string _openCat = "__all";
    /// <summary>
    /// Last focused poster, updated by each button's GotFocus and restored by OnShown.
    /// </summary>
    private (int Row, int Col) _focus;

    public VodPage(bool series)
    {
        _series = series;
        _top = new TopBar(series ? "Seriale" : "Filmy");
        // Assigned on the CatRow type, not on an instance, so whichever page set it last decides
        // the lock display; OnShown assigns it again for that reason.
        CatRow.IsLocked = c => Repo.IsLocked(Sec, c) && !_unlocked.Contains(c.Id);

        _cats.ItemTemplate = new FuncDataTemplate<Category>((_, _) => new CatRow());
        _cats.Tapped += (_, _) => { if (_cats.SelectedItem is Category c) _ = Open(c); };
        _cats.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _cats.SelectedItem is Category c) { _ = Open(c); e.Handled = true; }
            if (e.Key == Key.Right) { FocusPoster(0, 0); e.Handled = true; }
        };
        _cats.ContextMenu = new ContextMenu { Items = { new MenuItem { Header = "Zablokuj / odblokuj kategorię (PIN)" }.Also(
            m => m.Click += async (_, _) => await ToggleLock()) } };

        // Only visible rows are realized, which is why FocusPoster scrolls first and then looks
        // the container up after layout.
        _grid.ItemsPanel = new FuncTemplate<Panel>(() => new VirtualizingStackPanel());
        _grid.ItemTemplate = new FuncDataTemplate<PosterRow>((_, _) => new PosterRowView(this));
        _scroll = new ScrollViewer { Content = _grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _scroll.SizeChanged += (_, e) =>
        { int c = Math.Max(2, (int)((e.NewSize.Width - 10) / 178)); if (c != _cols) { _cols = c; Rebuild(); } };

        var body = new Grid { ColumnDefinitions = new("250,*"), Margin = new(10, 0, 10, 10) };
        body.Children.Add(_cats);
        var right = new Grid { Margin = new(10, 0, 0, 0) };
        right.Children.Add(_scroll);
        right.Children.Add(_progress);
        right.Children.Add(_empty);
        _empty.HorizontalAlignment = HorizontalAlignment.Center; _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.TextAlignment = TextAlignment.Center;
        Grid.SetColumn(right, 1);
        body.Children.Add(right);

        _top.SearchChanged += Search;
        Content = new DockPanel { Children = { _top.Also(t => DockPanel.SetDock(t, Dock.Top)), body } };
        _ = Load();
    }

    private async Task Load()
    {
        _progress.IsVisible = true;
        _empty.Text = _series ? "Wczytywanie seriali…" : "Wczytywanie filmów…";
        try
        {
            if (_series) await Repo.LoadSeries(); else await Repo.LoadVod(); _empty.Text = "";
            BuildCats();
            string start = LastCat.GetValueOrDefault(_series) ?? "__all";
            // FindIndex returns -1 when the remembered category no longer exists, so Max falls
            // back to index 0. Passing false means a locked remembered category is not opened and
            // no PIN is asked at startup.
            int i = Math.Max(0, _catList.FindIndex(c => c.Id == start));
            _cats.SelectedIndex = i;
            await Open(_catList[i], false);
        }
        catch (Exception e) { _empty.Text = (_series ? "Nie udało się wczytać seriali.\n" : "Nie udało się wczytać filmów.\n") + e.Message; return; }
        finally { _progress.IsVisible = false; }
    }

    private List<Vod> All => _series ? Repo.SeriesList : Repo.Vods;
    /// <summary>
    /// Series never get a continue list. A movie counts as in progress when its saved position is
    /// above zero.
    /// </summary>
    private List<string> ContinueIds() => _series ? new()
        : Repo.Recent(Section.Vod).Where(id => Prefs.Position("vod_" + id) > 0).ToList();

    private void BuildCats()
    {
        var all = All;
        // Items per category, used below to drop categories that have no items.
        var counts = all.GroupBy(v => v.CategoryId).ToDictionary(g => g.Key, g => g.Count());
        var cats = new List<Category>
        {
            new("__all", "Wszystkie") { Count = all.Count },
            new("__fav", "Ulubione") { Count = Repo.Favorites(Sec).Count },
            new("__recent", "Ostatnio oglądane") { Count = Repo.Recent(Sec).Count },
        };
        if (!_series) cats.Add(new Category("__continue", "Kontynuuj oglądanie") { Count = ContinueIds().Count });
        // Capped at 200 to match Take(200) in Open.
        cats.Add(new Category("__newest", "Najnowsze") { Count = Math.Min(200, all.Count) });
        foreach (var c in Repo.Categories(Sec))
        {
            // Writes the count onto the Category objects that Repo returns.
            c.Count = counts.GetValueOrDefault(c.Id);
            if (c.Count == 0) continue;
            if (Prefs.HideLocked && Repo.IsLocked(Sec, c) && !_unlocked.Contains(c.Id)) continue;
            cats.Add(c);
        }
        // ItemsSource is replaced, so the selection is matched again by id. If the selected
        // category has been hidden, FirstOrDefault gives null and the selection is cleared.
        string? sel = (_cats.SelectedItem as Category)?.Id;
        _catList = cats;
        _cats.ItemsSource = cats;
        if (sel != null) _cats.SelectedItem = cats.FirstOrDefault(c => c.Id == sel);
    }

    /// <summary>
    /// Categories that are still locked. Their items are left out of the combined lists and out of
    /// search.
    /// </summary>
    private HashSet<string> LockedIds() => Repo.Categories(Sec)
        .Where(x => Repo.IsLocked(Sec, x) && !_unlocked.Contains(x.Id)).Select(x => x.Id).ToHashSet();

    private async Task Open(Category c, bool askPin = true)
    {
        if (Repo.IsLocked(Sec, c) && !_unlocked.Contains(c.Id))
        {
            // With askPin false a locked category is refused without a prompt.
            if (!askPin || !await Ui.AskPin()) return;
            _unlocked.Add(c.Id);
            // Rebuilt so the row's lock mark updates, and so the category appears if HideLocked
            // had removed it.
            BuildCats();
        }
        _openCat = c.Id;
        if (c.Id is not ("__fav" or "__recent" or "__continue")) LastCat[_series] = c.Id;
        _top.Search.Text = "";
        var all = All;
        var locked = LockedIds();
        // Only the id-based lists need a lookup. The order of the id list is kept, and for a
        // duplicate id the first item wins.
        Dictionary<string, Vod>? byId = c.Id is "__recent" or "__continue"
            ? all.GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.First()) : null;
        // The combined views filter out locked categories. A single category needs no filter,
        // because reaching this point means it is unlocked.
        var items = c.Id switch
        {
            "__all" => all.Where(v => !locked.Contains(v.CategoryId)),
            "__fav" => all.Where(v => Repo.IsFavorite(Sec, v.Id) && !locked.Contains(v.CategoryId)),
            "__recent" => Repo.Recent(Sec).Select(id => byId!.GetValueOrDefault(id)).Where(v => v != null && !locked.Contains(v.CategoryId))!,
            "__continue" => ContinueIds().Select(id => byId!.GetValueOrDefault(id)).Where(v => v != null && !locked.Contains(v.CategoryId))!,
            "__newest" => all.Where(v => !locked.Contains(v.CategoryId)).OrderByDescending(v => v.Added).Take(200),
            _ => all.Where(v => v.CategoryId == c.Id),
        };
        SetItems(items.ToList(), c.Id == "__fav" ? "Brak ulubionych." : "Brak pozycji.");
    }

    private void Search(string q)
    {
        // One character does nothing, and an empty query reopens the current category without
        // asking for a PIN.
        if (q.Length < 2)
        { if (q.Length == 0) { var c = _catList.FirstOrDefault(c => c.Id == _openCat); if (c != null) _ = Open(c, false); } return; }
        var locked = LockedIds();
        // Search ignores case by the current culture and stops after 600 results.
        SetItems(All.Where(v => !locked.Contains(v.CategoryId) && v.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .Take(600).ToList(), "Nic nie znaleziono.");
    }

    private void SetItems(List<Vod> items, string emptyText)
    {
        _items = items;
        _empty.Text = items.Count == 0 ? emptyText : "";
        Rebuild();
        // Scrolls back to the top for the new list.
        _scroll.Offset = default;
    }

    private void Rebuild()
    {
        var rows = new List<PosterRow>();
        // For example, 14 items in 6 columns give rows of 6, 6 and 2 items, with Index 0, 1 and 2.
        for (int i = 0; i < _items.Count; i += _cols)
            rows.Add(new PosterRow(rows.Count, _items.Skip(i).Take(_cols).ToList()));
        _grid.ItemsSource = rows;
    }

    // ── grid focus ──
    private void PosterKey(PosterButton b, KeyEventArgs e)
    {
        // Ceiling division, so a partial last row counts as a row.
        int rows = (_items.Count + _cols - 1) / _cols;
        var (r, c) = (b.Row, b.Col);
        switch (e.Key)
        {
            case Key.Left:
                // Left from the first column focuses the selected category, or the first one if
                // none is selected.
                if (c == 0) { _cats.ContainerFromIndex(Math.Max(0, _cats.SelectedIndex))?.Focus(NavigationMethod.Directional); e.Handled = true; return; }
                c--; break;
            case Key.Right: c++; break;
            case Key.Down: r++; break;
            case Key.Up: r--; break;
            case Key.PageDown: r += 3; break;
            case Key.PageUp: r -= 3; break;
            default: return;
        }
        e.Handled = true;
        r = Math.Clamp(r, 0, Math.Max(0, rows - 1));
        // Right past the end of a row wraps to the start of the next row; on the last row it stays
        // on the last column.
        if (c >= _cols) { if (r + 1 < rows) { r++; c = 0; } else c = _cols - 1; }
        // The last row may be short. With 14 items, 6 columns and r = 2, rowN = min(6, 2) - 1 = 1,
        // so Down from column 4 lands on column 1.
        int rowN = Math.Min(_cols, _items.Count - r * _cols) - 1;
        c = Math.Clamp(c, 0, Math.Max(0, rowN));
        FocusPoster(r, c);
    }

    private void FocusPoster(int r, int c)
    {
        if (_items.Count == 0) return;
        // Realizes the row first. The posted callback at Loaded priority then runs after layout,
        // when the row's buttons exist.
        _grid.ScrollIntoView(r);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // virtualized: ItemsControl may give us a ContentPresenter wrapper or the StackPanel directly
            if (_grid.ContainerFromIndex(r) is { } cont
                && cont.GetVisualDescendants().OfType<PosterRowView>().FirstOrDefault() is { Children.Count: > 0 } srv
                && c < srv.Children.Count)
            { srv.Children[c].Focus(NavigationMethod.Directional); return; }
            // Fallback for when the container is a ContentPresenter whose Child is the row view
            // itself.
            if (_grid.ContainerFromIndex(r) is ContentPresenter { Child: PosterRowView srv2 } && c < srv2.Children.Count)
                srv2.Children[c].Focus(NavigationMethod.Directional);
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OpenItem(Vod v) => Ui.Main.Push(new DetailPage(v, _series));

    private async Task ToggleLock()
    {
        // Categories whose id starts with two underscores are built in here and cannot be locked.
        if (_cats.SelectedItem is not Category c || c.Id.StartsWith("__")) return;
        if (!await Ui.AskPin()) return;
        bool locked = Repo.ToggleLock(Sec, c.Id);
        // A newly locked category is removed from _unlocked so the lock applies at once; an
        // unlocked one is added so no PIN is asked again.
        if (locked) _unlocked.Remove(c.Id); else _unlocked.Add(c.Id);
        Ui.Toast(locked ? "Kategoria zablokowana" : "Kategoria odblokowana");
        BuildCats();
    }

    public override void OnShown()
    {
        CatRow.IsLocked = c => Repo.IsLocked(Sec, c) && !_unlocked.Contains(c.Id);
        // Nothing has loaded yet, so there is nothing to refresh.
        if (_catList.Count == 0) return;
        BuildCats();   // lock state may have changed elsewhere
        // Favourites, recent and continue can change while another page is shown, so they are
        // reopened; other views only need their rows rebuilt.
        if (_openCat is "__fav" or "__recent" or "__continue"
            && _catList.FirstOrDefault(c => c.Id == _openCat) is { } c) _ = Open(c, false);
        else Rebuild();
        var (r, cc) = _focus;
        FocusPoster(r, cc);
    }

    private class PosterRowView : StackPanel
    {
        private readonly VodPage _p;
        /// <summary>
        /// Binds again whenever the row view is given a different PosterRow.
        /// </summary>
        public PosterRowView(VodPage p) { _p = p; Orientation = Orientation.Horizontal; DataContextChanged += (_, _) => Bind(); }

        private void Bind()
        {
            if (DataContext is not PosterRow r) return;
            // Buttons are only ever added, never removed. Extra ones are hidden below, so a reused
            // row view keeps its buttons.
            while (Children.Count < r.Items.Count)
            {
                var b = new PosterButton();
                // Reads b.Vod at click time, because a later Bind may put a different item on the
                // same button.
                b.Click += (_, _) => { if (b.Vod != null) _p.OpenItem(b.Vod); };
                b.KeyDown += (_, e) => _p.PosterKey(b, e);
                b.GotFocus += (_, _) => _p._focus = (b.Row, b.Col);
                Children.Add(b);
            }
            for (int i = 0; i < Children.Count; i++)
            {
                var b = (PosterButton)Children[i];
                b.IsVisible = i < r.Items.Count;
                if (b.IsVisible) { b.Row = r.Index; b.Col = i; b.Bind(r.Items[i], _p.Sec); }
            }
        }
    }
}
