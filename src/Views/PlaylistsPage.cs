/*
 * Builds a playlist picker from the current device's playlists and marks the one currently
 * selected. Each row first shows only its type, and a background lookup then adds the account's
 * expiry date. Tapping the list or pressing Enter selects the highlighted playlist and replaces
 * the main view with the home page. With no playlists, a message takes the list's place.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ObdaRix.Core;

namespace ObdaRix.Views;

public class PlaylistsPage : Page {
	private readonly bool _first;
	private readonly ListBox _list = new() { MaxWidth = 760 };

	public PlaylistsPage(bool first) {
		_first = first;
		var playlists = Repo.Device?.Playlists ?? [];
		foreach (var p in playlists) {
			var sub = Ui.Txt(p.IsXtream ? "Xtream" : "M3U", 14, FontWeight.Normal, Ui.Grey);
			var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new(6, 8) };
			row.Children.Add(Ui.Icon("M3,13h2v-2H3v2zM3,17h2v-2H3v2zM3,9h2V7H3v2zM7,13h14v-2H7v2zM7,17h14v-2H7v2zM7,7v2h14V7H7z", 26)
				.Also(i => i.Margin = new(0, 0, 16, 0)));
			row.Children.Add(new StackPanel {
				Children = { Ui.Txt(p.Name, 20).Also(t => t.Classes.Add("main")), sub }
			}.Also(s => Grid.SetColumn(s, 1)));
			if (p.Id == Repo.Playlist?.Id)
				row.Children.Add(Ui.Txt("bieżąca", 14, FontWeight.Normal, Ui.Yellow).Also(t => { Grid.SetColumn(t, 2); t.VerticalAlignment = VerticalAlignment.Center; }));
			_list.Items.Add(new ListBoxItem { Content = row, Tag = p });
			// fill expiry in background
			_ = Task.Run(async () => {
				var a = await Repo.AccountFor(p);
				if (a == null) return;
				Avalonia.Threading.Dispatcher.UIThread.Post(() => sub.Text = (p.IsXtream ? "Xtream" : "M3U") + " · ważna do: " + (a.ExpDate == null ? "bez limitu" : Fmt.Date(a.ExpDate.Value)));
			});
		}
		_list.Tapped += (_, _) => Pick();
		_list.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Pick(); e.Handled = true; } };
		// FindIndex gives -1 when no playlist matches the current one, and Math.Max turns that
		// into 0, the first row.
		var idx = playlists.FindIndex(p => p.Id == Repo.Playlist?.Id);
		_list.SelectedIndex = Math.Max(0, idx);

		var dock = new DockPanel { Margin = new(40) };
		dock.Children.Add(Ui.Txt("Wybierz playlistę", 30, FontWeight.Bold).Also(t => { DockPanel.SetDock(t, Dock.Top); t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new(0, 0, 0, 24); }));
		dock.Children.Add(playlists.Count == 0
			? Ui.Txt("Brak playlist. Dodaj playlistę w portalu (zeskanuj kod QR na ekranie Konto).", 18, wrap: true).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center)
			: _list);
		Content = dock;
	}

	/// <summary>
	/// Posting at Loaded priority lets the item containers be created before focus is requested;
	/// the null-conditional covers a container that isn't there.
	/// </summary>
	public override void OnShown() =>
		Avalonia.Threading.Dispatcher.UIThread.Post(() => (_list.ContainerFromIndex(Math.Max(0, _list.SelectedIndex)) as Control)?.Focus(NavigationMethod.Directional), Avalonia.Threading.DispatcherPriority.Loaded);

	private void Pick() {
		// Tag carries the Playlist attached when the rows were built.
		if (_list.SelectedItem is ListBoxItem lbi && lbi.Tag is Playlist p) {
			Repo.Select(p);
			Ui.Main.Reset(new HomePage());
		}
	}
}
