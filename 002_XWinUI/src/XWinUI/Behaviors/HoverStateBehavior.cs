/*
 * Keeps IsPointerOver matching whether the pointer is within the attached element. Entering sets
 * the flag. Exit, capture loss and cancel clear it. Each move rechecks the pointer position
 * against the element's bounds. Detaching unhooks all five handlers and resets the flag.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace XWinUI.Behaviors;

/// <summary>
/// Tracks whether the pointer is currently within the bounds of a <see cref="UIElement"/>, exposing
/// the result through <see cref="IsPointerOver"/>.
/// </summary>
public sealed class HoverStateBehavior : Behavior<UIElement>
{
    /// <summary>Identifies the <see cref="IsPointerOver"/> dependency property.</summary>
    public static readonly DependencyProperty IsPointerOverProperty =
        DependencyProperty.Register(nameof(IsPointerOver), typeof(bool), typeof(HoverStateBehavior),
            new PropertyMetadata(false));

    /// <summary>Whether the pointer is currently over the attached element.</summary>
    public bool IsPointerOver { get => (bool)GetValue(IsPointerOverProperty); set => SetValue(IsPointerOverProperty, value); }

    /// <inheritdoc/>
    protected override void OnAttached()
    {
        AssociatedObject.PointerEntered += UIElement_PointerEntered;
        AssociatedObject.PointerMoved += UIElement_PointerMoved;
        AssociatedObject.PointerExited += UIElement_PointerGone;
        // One handler serves exit, capture loss and cancel, so any of them clears the flag.
        AssociatedObject.PointerCaptureLost += UIElement_PointerGone;
        AssociatedObject.PointerCanceled += UIElement_PointerGone;
    }

    /// <inheritdoc/>
    protected override void OnDetached()
    {
        AssociatedObject.PointerEntered -= UIElement_PointerEntered;
        AssociatedObject.PointerMoved -= UIElement_PointerMoved;
        AssociatedObject.PointerExited -= UIElement_PointerGone;
        AssociatedObject.PointerCaptureLost -= UIElement_PointerGone;
        AssociatedObject.PointerCanceled -= UIElement_PointerGone;
        // Resetting here stops a bound consumer from keeping a stale true once the element is no
        // longer tracked.
        IsPointerOver = false;
    }

    private void UIElement_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        IsPointerOver = true;
    }

    private void UIElement_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var isInside = IsPointerInside(e);
        // Writing only on change avoids setting the dependency property on every pointer move.
        if (IsPointerOver != isInside) IsPointerOver = isInside;
    }

    private void UIElement_PointerGone(object sender, PointerRoutedEventArgs e)
    {
        IsPointerOver = false;
    }

    private bool IsPointerInside(PointerRoutedEventArgs e)
    {
        // A UIElement that is not a FrameworkElement has no ActualWidth or ActualHeight, so moves
        // over it always read as outside.
        if (AssociatedObject is not FrameworkElement element) return false;

        var position = e.GetCurrentPoint(element).Position;
        // The comparisons are strict, so edges count as outside. For a 100x40 element, (0,10) and
        // (100,10) are outside, while (50,20) is inside.
        return position.X > 0 && position.Y > 0
            && position.X < element.ActualWidth
            && position.Y < element.ActualHeight;
    }
}
