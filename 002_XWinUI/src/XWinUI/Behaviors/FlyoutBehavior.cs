using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using XWinUI.Platform;

namespace XWinUI.Behaviors;

/// <summary>
/// Shows or hides a <see cref="FlyoutBase"/> anchored to <see cref="Target"/> based on the
/// <see cref="IsOpen"/> property, and keeps the two in sync when the flyout is dismissed
/// or escaped externally.
/// </summary>
public sealed class FlyoutBehavior : Behavior<FlyoutBase>
{
    private readonly ILogger<FlyoutBehavior> _logger = LoggerContext.CreateLogger<FlyoutBehavior>();

    /// <summary>Identifies the <see cref="Target"/> dependency property.</summary>
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register(nameof(Target), typeof(FrameworkElement), typeof(FlyoutBehavior),
            new PropertyMetadata(null));

    /// <summary>Identifies the <see cref="IsOpen"/> dependency property.</summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(FlyoutBehavior),
            new PropertyMetadata(false, OnIsOpenChanged));

    /// <summary>
    /// Tracks what the flyout last reported through Opened/Closed, separate from IsOpen, which is
    /// the requested state.
    /// </summary>
    private bool _isShown;

    /// <summary>The element the flyout is anchored to when shown.</summary>
    public FrameworkElement? Target
    {
        get => (FrameworkElement?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>Whether the flyout should currently be shown.</summary>
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    /// <inheritdoc/>
    protected override void OnAttached()
    {
        _isShown = false;
        AssociatedObject.Opened += Flyout_Opened;
        AssociatedObject.Closed += Flyout_Closed;

        // IsOpen may already be true from a binding set before attaching; OnIsOpenChanged ignored
        // it then, so apply it now.
        if (IsOpen)
            ApplyRequestedState(true);
    }

    /// <inheritdoc/>
    protected override void OnDetached()
    {
        AssociatedObject.Opened -= Flyout_Opened;
        AssociatedObject.Closed -= Flyout_Closed;
    }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Changes while detached are ignored; OnAttached applies the current value later.
        if (d is not FlyoutBehavior { AssociatedObject: FlyoutBase } behavior) return;
        behavior.ApplyRequestedState((bool)e.NewValue);
    }

    private void ApplyRequestedState(bool shouldOpen)
    {
        // Skips ShowAt/Hide when the flyout already matches, which also ends the loop when
        // Opened/Closed write IsOpen back.
        if (shouldOpen == _isShown) return;

        if (!shouldOpen)
        {
            AssociatedObject.Hide();
            return;
        }

        if (Target == null)
        {
            _logger.LogWarning("Cannot open flyout: {Property} is not set.", nameof(Target));
            // This re-enters OnIsOpenChanged with false; _isShown is still false, so the guard
            // returns at once.
            IsOpen = false;
            return;
        }

        try
        {
            AssociatedObject.ShowAt(Target);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show flyout at {Property}.", nameof(Target));
            IsOpen = false;
        }
    }

    private void Flyout_Opened(object? sender, object e) => OnFlyoutStateChanged(true);

    private void Flyout_Closed(object? sender, object e) => OnFlyoutStateChanged(false);

    private void OnFlyoutStateChanged(bool isOpen)
    {
        // Set before IsOpen so the resulting OnIsOpenChanged sees a matching state and does not
        // call ShowAt or Hide again, e.g. after a light dismiss.
        _isShown = isOpen;
        IsOpen = isOpen;
    }
}
