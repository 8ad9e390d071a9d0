using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace XWinUI.Behaviors;

/// <summary>
/// Swallows pointer and tap input on a <see cref="UIElement"/> while <see cref="IsBlocking"/> is
/// <see langword="true"/>, preventing it from reaching ancestor or child controls.
/// </summary>
public sealed class BlockPointerInputBehavior : Behavior<UIElement>
{
    /// <summary>Identifies the <see cref="IsBlocking"/> dependency property.</summary>
    public static readonly DependencyProperty IsBlockingProperty =
        DependencyProperty.Register(nameof(IsBlocking), typeof(bool), typeof(BlockPointerInputBehavior),
            new PropertyMetadata(false));

    /// <summary>Whether input should currently be swallowed.</summary>
    public bool IsBlocking { get => (bool)GetValue(IsBlockingProperty); set => SetValue(IsBlockingProperty, value); }

    /// <inheritdoc/>
    protected override void OnAttached()
    {
        // Handlers stay subscribed whatever IsBlocking is, and the flag is read per event, so
        // toggling it takes effect at once.
        AssociatedObject.PointerPressed += UIElement_PointerEvent;
        AssociatedObject.PointerReleased += UIElement_PointerEvent;
        AssociatedObject.Tapped += UIElement_Tapped;
        AssociatedObject.DoubleTapped += UIElement_DoubleTapped;
    }

    /// <inheritdoc/>
    protected override void OnDetached()
    {
        AssociatedObject.PointerPressed -= UIElement_PointerEvent;
        AssociatedObject.PointerReleased -= UIElement_PointerEvent;
        AssociatedObject.Tapped -= UIElement_Tapped;
        AssociatedObject.DoubleTapped -= UIElement_DoubleTapped;
    }

    /// <summary>
    /// Only pressed, released, tapped and double-tapped are swallowed; moves, wheel and hover
    /// events still route. Handlers registered with handledEventsToo still receive marked events.
    /// </summary>
    private void UIElement_PointerEvent(object sender, PointerRoutedEventArgs e)
    {
        if (IsBlocking) e.Handled = true;
    }

    private void UIElement_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (IsBlocking) e.Handled = true;
    }

    private void UIElement_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (IsBlocking) e.Handled = true;
    }
}
