using Avalonia.Controls;
using Avalonia.Input;
using ObdaRix.Core;

namespace ObdaRix.Views;

public abstract class Page : UserControl
{
    public virtual void OnShown() {}
    public virtual void OnHidden() {}
    /// <summary>
    /// Return true when the page handled the key, so window routing stops.
    /// </summary>
    public virtual bool OnKey(KeyEventArgs e) => false;
    public virtual bool ShowBackground => true;
    /// <summary>Handle Back; return false to consume the event.</summary>
    public virtual bool OnBack() => true;
}
