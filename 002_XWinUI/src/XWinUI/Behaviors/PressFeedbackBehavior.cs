/*
 * Dims a UIElement to PressedOpacity (default 0.5) while a pointer is pressed, and restores the
 * previous opacity on release, cancel, exit or capture loss. _isPressed turns a second press
 * before release into a no-op and makes stray release events harmless. The resting opacity is read
 * again at each press, so opacity changes made between presses are kept.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.Xaml.Interactivity;

namespace XWinUI.Behaviors;

/// <summary>
/// Adds a lightweight opacity press treatment without changing per-item styles.
/// </summary>
public sealed class PressFeedbackBehavior : Behavior<UIElement>
{
    public static readonly DependencyProperty PressedOpacityProperty =
        DependencyProperty.Register(nameof(PressedOpacity), typeof(double), typeof(PressFeedbackBehavior), new PropertyMetadata(0.5));

    public double PressedOpacity
    {
        get => (double)GetValue(PressedOpacityProperty);
        set => SetValue(PressedOpacityProperty, value);
    }

    private double _restingOpacity;
    private bool _isPressed;

    protected override void OnAttached()
    {
        _restingOpacity = AssociatedObject.Opacity;
        AssociatedObject.PointerPressed += UIElement_PointerPressed;
        AssociatedObject.PointerReleased += UIElement_PointerReleased;
        // Cancel, exit and capture loss share the release handler, so the element does not stay
        // dimmed when the pointer leaves without a release.
        AssociatedObject.PointerCanceled += UIElement_PointerReleased;
        AssociatedObject.PointerExited += UIElement_PointerReleased;
        AssociatedObject.PointerCaptureLost += UIElement_PointerReleased;
    }

    protected override void OnDetached()
    {
        AssociatedObject.PointerPressed -= UIElement_PointerPressed;
        AssociatedObject.PointerReleased -= UIElement_PointerReleased;
        AssociatedObject.PointerCanceled -= UIElement_PointerReleased;
        AssociatedObject.PointerExited -= UIElement_PointerReleased;
        AssociatedObject.PointerCaptureLost -= UIElement_PointerReleased;
    }

    private void UIElement_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_isPressed)
        {
            return;
        }

        _isPressed = true;
        // Captured again at press time instead of relying on the value read at attach.
        _restingOpacity = AssociatedObject.Opacity;
        AssociatedObject.Opacity = PressedOpacity;
    }

    private void UIElement_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPressed)
        {
            return;
        }

        _isPressed = false;
        AssociatedObject.Opacity = _restingOpacity;
    }
}
