/*
 * Defines the hooks the window shell calls on each page: OnShown and OnHidden as pages enter or
 * leave the stack, OnKey before global keys (true stops further handling), and OnBack before
 * popping. ButtonPage turns arrow keys into Tab-order focus moves.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ObdaRix.Core;

namespace ObdaRix.Views;

public abstract class Page : UserControl
{
    public virtual void OnShown() {}
    public virtual void OnHidden() {}
    public virtual bool OnKey(KeyEventArgs e) => false;
    public virtual bool ShowBackground => true;
    /// <summary>Handle Back; return false to consume the event.</summary>
    public virtual bool OnBack() => true;
}

/// <summary>Strona złożona z przycisków: strzałki przesuwają fokus w kolejności Tab.</summary>
public abstract class ButtonPage : Page
{
    public override bool OnKey(KeyEventArgs e)
    {
        var dir = e.Key switch
        {
            Key.Left or Key.Up => NavigationDirection.Previous,
            Key.Right or Key.Down => NavigationDirection.Next,
            _ => (NavigationDirection?)null
        };
        // Returning false when the key is not an arrow or nothing has focus lets the window's
        // Escape/Back handling run.
        if (dir is null || TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not IInputElement f) return false;
        KeyboardNavigationHandler.GetNext(f, dir.Value)?.Focus(NavigationMethod.Directional);
        // Arrows are consumed even when GetNext finds no target, so focus simply stays put.
        return true;
    }
}
