using Microsoft.UI.Xaml;
using Microsoft.Xaml.Interactivity;

namespace XWinUI.Behaviors;

/// <summary>
/// Base class for attached behaviors that target a specific <see cref="DependencyObject"/> type.
/// </summary>
/// <typeparam name="T">The type of element this behavior can be attached to.</typeparam>
public abstract class Behavior<T> : DependencyObject, IBehavior
    where T : DependencyObject
{
    /// <summary>The object this behavior is attached to, or <see langword="null"/> when detached.</summary>
    public T? AssociatedObject { get; private set; }

    /// <inheritdoc/>
    DependencyObject? IBehavior.AssociatedObject => AssociatedObject;

    /// <inheritdoc/>
    public void Attach(DependencyObject associatedObject)
    {
        ArgumentNullException.ThrowIfNull(associatedObject);

        // Reattaching to the current object is a no-op, so OnAttached never runs twice for the
        // same element.
        if (associatedObject == AssociatedObject) return;
        if (AssociatedObject != null)
            throw new InvalidOperationException(
                $"Cannot attach {GetType().Name}; it is already attached to a different object.");
        if (associatedObject is not T typed)
            throw new InvalidOperationException(
                $"Cannot attach {GetType().Name} to {associatedObject.GetType()}; expected {typeof(T)}.");

        // AssociatedObject is set before OnAttached, so overrides can subscribe to it directly.
        AssociatedObject = typed;
        OnAttached();
    }

    /// <inheritdoc/>
    public void Detach()
    {
        if (AssociatedObject == null) return;
        // OnDetached runs while AssociatedObject is still set, so overrides can unsubscribe;
        // detaching while unattached does nothing.
        OnDetached();
        AssociatedObject = null;
    }

    /// <summary>Called after <see cref="AssociatedObject"/> has been set.</summary>
    protected abstract void OnAttached();

    /// <summary>Called before <see cref="AssociatedObject"/> is cleared.</summary>
    protected abstract void OnDetached();
}
