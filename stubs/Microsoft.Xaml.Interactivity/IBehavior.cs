// Stand-in for Microsoft.Xaml.Interactivity.IBehavior (Microsoft.Xaml.Behaviors.WinUI.Managed), which is not served here.
using Microsoft.UI.Xaml;

namespace Microsoft.Xaml.Interactivity;

/// <summary>A behavior that can be attached to one <see cref="DependencyObject"/> at a time.</summary>
public interface IBehavior
{
    /// <summary>The object this behavior is attached to, or <see langword="null"/> when detached.</summary>
    DependencyObject? AssociatedObject { get; }

    /// <summary>Attaches the behavior to <paramref name="associatedObject"/>.</summary>
    void Attach(DependencyObject associatedObject);

    /// <summary>Detaches the behavior from its associated object.</summary>
    void Detach();
}
