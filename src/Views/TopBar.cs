/*
 * Lays out one row of three columns: a back button, a title filling the middle, and a search box
 * on the right. Every text change in the box is forwarded through SearchChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObdaRix.Views;

/// <summary>Pasek u góry strony: powrót, tytuł i pole wyszukiwania.</summary>
public class TopBar : Grid
{
    public event Action<string>? SearchChanged;
    public TextBox Search { get; } = new() { Watermark = "Szukaj…", Width = 320, VerticalAlignment = VerticalAlignment.Center };

    public TopBar(string title)
    {
        // In "Auto,*,Auto" the outer columns size to their content, and the title column takes the
        // rest.
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        Margin = new Thickness(10, 10, 10, 12);
        Children.Add(Ui.IconBtn("M20,11H7.83l5.59,-5.59L12,4l-8,8 8,8 1.41,-1.41L7.83,13H20v-2z", () => Ui.Main.Back(), "Wróć", 26));
        Children.Add(Ui.Txt(title, 28, FontWeight.Bold).Also(t => { Grid.SetColumn(t, 1); t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(10, 0); }));
        Children.Add(Search.Also(s => Grid.SetColumn(s, 2)));
        // Fires on every text change with null turned into an empty string, so subscribers always
        // get a string and no delay is applied.
        Search.TextChanged += (_, _) => SearchChanged?.Invoke(Search.Text ?? "");
    }
}
