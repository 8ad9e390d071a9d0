/*
 * Resizes an ItemsWrapGrid's ItemWidth after each size change so a whole number of items fills
 * each row. Each SizeChanged queues an ApplySizing pass at Low dispatcher priority, stamped with a
 * fresh _applyVersion. Detaching, unloading or a newer size change bumps the counter, so older
 * queued passes exit without doing anything. A pass that sees an unusable width, or finds no child
 * to read a margin from, re-queues itself up to MaxDeferredApplyAttempts times. The preferred
 * width is taken once from the grid's initial ItemWidth, or 210 by default, and then reused, so
 * later adapted widths do not feed back into the calculation.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Xaml.Interactivity;
using XWinUI.Platform;

namespace XWinUI.Behaviors;

/// <summary>
/// Adapts an ItemsWrapGrid's fixed ItemWidth to its current panel width.
/// </summary>
public sealed class ItemsWrapGridAdaptiveSizingBehavior : Behavior<ItemsWrapGrid>
{
    private const double DefaultPreferredItemWidth = 210;
    private const int MaxDeferredApplyAttempts = 8;
    private const double RowSafetyPadding = 3;
    private const double WidthChangeThreshold = 0.5;

    private int _applyVersion;
    private double _preferredItemWidth;
    protected override void OnAttached()
    {
        AssociatedObject.Unloaded += ItemsWrapGrid_Unloaded;
        AssociatedObject.SizeChanged += ItemsWrapGrid_SizeChanged;
    }

    protected override void OnDetached()
    {
        _applyVersion++;
        AssociatedObject.Unloaded -= ItemsWrapGrid_Unloaded;
        AssociatedObject.SizeChanged -= ItemsWrapGrid_SizeChanged;
    }

    private void ItemsWrapGrid_Unloaded(object sender, RoutedEventArgs e)
    {
        _applyVersion++;
    }

    private void ItemsWrapGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueApply(MaxDeferredApplyAttempts);
    }

    private void QueueApply(int remainingAttempts)
    {
        var applyVersion = ++_applyVersion;
        QueueApply(applyVersion, remainingAttempts);
    }

    private void QueueApply(int applyVersion, int remainingAttempts)
    {
        // If the dispatcher refuses the work item, sizing runs synchronously on the calling thread
        // instead.
        if (!AssociatedObject.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            ApplySizing(applyVersion, remainingAttempts);
        }))
        {
            ApplySizing(applyVersion, remainingAttempts);
        }
    }

    private void ApplySizing(int applyVersion, int remainingAttempts)
    {
        if (applyVersion != _applyVersion)
        {
            return;
        }

        var availableWidth = AssociatedObject.ActualWidth;
        var preferredItemWidth = ResolvePreferredItemWidth();

        if (!IsUsableWidth(availableWidth) || !IsUsableWidth(preferredItemWidth))
        {
            RetryIfNeeded(applyVersion, remainingAttempts);
            return;
        }

        var hasFirstChildMargin = TryGetFirstChildMargin(out var firstChildMargin);
        double horizontalItemMargin = hasFirstChildMargin ? firstChildMargin.Left + firstChildMargin.Right : 0;

        var preferredSlotWidth = Math.Max(1, preferredItemWidth + horizontalItemMargin);
        // Example: width 1000, preferred 210 and margins 4+4 give a slot of 218; 1000/218≈4.59
        // rounds to 5 items per row; (1000-3)/5=199.4 floors to an ItemWidth of 199.
        var itemsPerRow = Math.Max(1, (int)Math.Round(availableWidth / preferredSlotWidth));
        var usableWidth = Math.Max(1, availableWidth - RowSafetyPadding);
        var adaptedItemWidth = Math.Max(1, Math.Floor(usableWidth / itemsPerRow));

        // Writes only when the difference exceeds WidthChangeThreshold, so sub-half-pixel
        // differences cause no ItemWidth update.
        if (Math.Abs(AssociatedObject.ItemWidth - adaptedItemWidth) > WidthChangeThreshold)
        {
            AssociatedObject.ItemWidth = adaptedItemWidth;
        }

        // With no realized child the margin was taken as 0, so the pass is retried to pick up the
        // real margin once items exist.
        if (!hasFirstChildMargin)
        {
            RetryIfNeeded(applyVersion, remainingAttempts);
        }
    }

    private double ResolvePreferredItemWidth()
    {
        // Cached after the first resolution; a cached value of 0, NaN or infinity forces the value
        // to be resolved again.
        if (IsUsableWidth(_preferredItemWidth))
        {
            return _preferredItemWidth;
        }

        var configuredItemWidth = AssociatedObject.ItemWidth;
        if (IsUsableWidth(configuredItemWidth))
        {
            _preferredItemWidth = configuredItemWidth;
            return _preferredItemWidth;
        }

        _preferredItemWidth = DefaultPreferredItemWidth;
        return _preferredItemWidth;
    }

    private void RetryIfNeeded(int applyVersion, int remainingAttempts)
    {
        if (remainingAttempts > 0)
        {
            QueueApply(applyVersion, remainingAttempts - 1);
        }
    }

    private bool TryGetFirstChildMargin(out Thickness margin)
    {
        var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(AssociatedObject);
        for (var i = 0; i < childCount; i++)
        {
            if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(AssociatedObject, i) is FrameworkElement child)
            {
                margin = child.Margin;
                return true;
            }
        }

        margin = default;
        return false;
    }

    private static bool IsUsableWidth(double width)
    {
        return width > 0 && !double.IsNaN(width) && !double.IsInfinity(width);
    }
}
