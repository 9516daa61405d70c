/*
 * Shows a channel's programme guide as a catch-up archive, with days on the left and that day's
 * programmes on the right, and starts playback of the chosen programme. The constructor builds the
 * layout and starts Load without awaiting it. Load fills the shared _all list and the day list.
 * Selecting a day fires ShowDay, which rebuilds the programme list from _all. Tapping a programme
 * or pressing Enter on it calls Play, which picks the live stream or a timeshift URL.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ObdaRix.Core;

namespace ObdaRix.Views
{
    public class CatchupPage : Page
    {
        readonly Channel _ch;
        readonly ListBox _days = new(); readonly ListBox _progs = new();
        readonly ProgressBar _progress = Ui.Spinner();
        readonly TextBlock _empty = Ui.Txt("", 18, color: Ui.Grey);
        /// <summary>
        /// Holds the whole guide for the channel; Load replaces it and ShowDay filters it by day.
        /// </summary>
        List<Programme> _all = new();

        public CatchupPage(Channel ch)
        {
            _ch = ch;
            _days.SelectionChanged += (_, _) => ShowDay();
            _progs.Tapped += (_, _) => Play();
            _progs.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Play(); e.Handled = true; } };
            // Enter or Right moves focus from the day list to the selected programme, or to the
            // first one when SelectedIndex is -1, since Math.Max clamps it to 0.
            _days.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Right)
                {
                    _progs.ContainerFromIndex(Math.Max(0, _progs.SelectedIndex))?.Focus(NavigationMethod.Directional);
                    e.Handled = true;
                } };

            var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
            head.Margin = new(0, 0, 0, 16);
            head.Children.Add(Ui.IconBtn("M20,11H7.83l5.59,-5.59L12,4l-8,8 8,8 1.41,-1.41L7.83,13H20v-2z", () => Ui.Main.Back(), "Wróć", 26));
            head.Children.Add(Ui.Txt("Archiwum – " + ch.Name, 28, FontWeight.Bold).Also(t => t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center));
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("260,*") };
            grid.Children.Add(_days);
            var right = new Grid(); right.Margin = new(12, 0, 0, 0);
            right.Children.Add(_progs); right.Children.Add(_progress); right.Children.Add(_empty);
            _empty.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            _empty.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            _empty.TextAlignment = TextAlignment.Center;
            Grid.SetColumn(right, 1); grid.Children.Add(right);
            var outer = new DockPanel { Margin = new(30, 20) };
            outer.Children.Add(head.Also(h => DockPanel.SetDock(h, Dock.Top)));
            outer.Children.Add(grid);
            Content = outer;
            // The returned task is discarded, so Load's errors from Repo.Epg are handled inside
            // it.
            _ = Load();
        }

        async Task Load()
        {
            _progress.IsVisible = true;
            // A failed fetch is treated like an empty guide, so the user sees the no-archive
            // message instead of an exception.
            try { _all = await Repo.Epg(_ch); } catch { _all = new(); }
            _progress.IsVisible = false;
            // Only programmes that have already started count, so days that hold only future
            // programmes get no entry; days are listed newest first.
            var days = _all.Where(p => p.Start <= DateTime.Now).Select(p => p.Start.Date).Distinct().OrderByDescending(d => d).ToList();
            if (days.Count == 0) { _empty.Text = "Brak programu archiwum dla tego kanału."; return; }
            var ci = new System.Globalization.CultureInfo("pl-PL");
            foreach (var d in days)
            {
                string lab = d == DateTime.Today ? "Dzisiaj" : d == DateTime.Today.AddDays(-1) ? "Wczoraj" : ci.TextInfo.ToTitleCase(d.ToString("dddd", ci));
                _days.Items.Add(new ListBoxItem { Tag = d, Content = new StackPanel
                {
                    Children = { Ui.Txt(lab, 17).Also(t => t.Classes.Add("main")), Ui.Txt(d.ToString("dd.MM.yyyy"), 13, color: Ui.Grey) }
                }});
            }
            // Setting the index raises SelectionChanged, which runs ShowDay for the newest day.
            _days.SelectedIndex = 0;
            // Posted at Loaded priority so that the programme containers exist before focus is
            // requested.
            Dispatcher.UIThread.Post(() => _progs.ContainerFromIndex(Math.Max(0, _progs.SelectedIndex))?.Focus(NavigationMethod.Directional), DispatcherPriority.Loaded);
        }

        void ShowDay()
        {
            if ((_days.SelectedItem as ListBoxItem)?.Tag is not DateTime day) return;
            _progs.Items.Clear();
            var now = DateTime.Now;
            int focusIdx = 0, i = 0;
            foreach (var p in _all.Where(p => p.Start.Date == day))
            {
                // A programme is drawn yellow if it is on now, grey if it starts later, and white
                // if it has ended.
                bool cur = p.IsNow(now), fut = p.Start > now;
                var col = cur ? Ui.Yellow : fut ? Ui.Grey : Brushes.White;
                var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,130,*,Auto") };
                // The icon is made transparent rather than left out, so it keeps its width in the
                // Auto column and the times stay aligned.
                g.Children.Add(Ui.Icon("M13,3c-4.97,0 -9,4.03 -9,9H1l3.89,3.89 0.07,0.14L9,12H6c0,-3.87 3.13,-7 7,-7s7,3.13 7,7 -3.13,7 -7,7c-1.93,0 -3.68,-0.79 -4.94,-2.06l-1.42,1.42C8.27,19.99 10.51,21 13,21c4.97,0 9,-4.03 9,-9s-4.03,-9 -9,-9zM12,8v5l4.28,2.54 0.72,-1.21 -3.5,-2.08V8H12z", 18, p.HasArchive && !fut ? Brushes.White : Brushes.Transparent).Also(x => { x.Margin = new(0, 0, 10, 0); x.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; }));
                g.Children.Add(Ui.Txt(Fmt.Time(p.Start) + " – " + Fmt.Time(p.End), 16, color: col).Also(t => Grid.SetColumn(t, 1)));
                g.Children.Add(Ui.Txt(p.Title, 16, color: col).Also(t => Grid.SetColumn(t, 2)));
                if (cur)
                    g.Children.Add(Ui.Txt("NA ŻYWO", 13, FontWeight.Bold, Ui.Red).Also(t => { Grid.SetColumn(t, 3); t.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; }));
                _progs.Items.Add(new ListBoxItem { Content = g, Tag = p });
                // Focus lands on the last programme that is current or has ended. For example, if
                // programmes 0 to 5 are shown and 3 is on now, focusIdx ends at 3. If every
                // programme is in the future, focusIdx stays 0.
                if (cur || p.End <= now) focusIdx = i;
                i++;
            }
            _progs.SelectedIndex = focusIdx;
            if (_progs.Items.Count > 0) _progs.ScrollIntoView(focusIdx);
        }

        void Play()
        {
            // Nothing happens without a selected programme or a configured Xtream source.
            if ((_progs.SelectedItem as ListBoxItem)?.Tag is not Programme p || Repo.Xtream is not { } xtream) return;
            var now = DateTime.Now;
            if (p.Start > now) { Ui.Toast("Ta audycja jeszcze się nie zaczęła"); return; }
            string url, title;
            // A programme that is on now plays the channel's live URL; a past one plays a
            // timeshift URL for that programme.
            if (p.IsNow(now)) { url = _ch.Url; title = _ch.Name; }
            else { url = xtream.TimeshiftUrl(_ch, p); title = _ch.Name + " – " + p.Title; }
            // The player gets a one-item list starting at index 0, and the last argument tells it
            // whether this is live.
            Ui.Main.Push(new PlayerPage(new() { new PlayItem(title, url, Section.Live, Subtitle: $"{p.Start:dd.MM} {Fmt.Time(p.Start)} – {Fmt.Time(p.End)}") }, 0, p.IsNow(now)));
        }
    }
}
