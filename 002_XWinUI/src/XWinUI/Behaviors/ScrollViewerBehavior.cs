/*
 * Forwards every ViewChanged event of the ScrollViewer inside a ListViewBase to
 * ViewChangedCommand, passing the ScrollViewer as the parameter. The ScrollViewer is looked up in
 * the visual tree at attach time. If it is not found yet, the search is retried once on Loaded.
 * CanExecute is not consulted, and exceptions thrown by the command are logged.
 */
using System;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Xaml.Interactivity;
using XWinUI.Helpers.UI;
using XWinUI.Platform;

namespace XWinUI.Behaviors;

/// <summary>
/// Attaches to a ListViewBase and exposes its inner ScrollViewer via a ViewChanged command.
/// </summary>
public sealed class ScrollViewerBehavior : Behavior<ListViewBase>
{
    private readonly ILogger<ScrollViewerBehavior> _logger = LoggerContext.CreateLogger<ScrollViewerBehavior>();

    public static readonly DependencyProperty ViewChangedCommandProperty =
        DependencyProperty.Register(nameof(ViewChangedCommand), typeof(ICommand), typeof(ScrollViewerBehavior),
            new PropertyMetadata(default(ICommand)));

    private ScrollViewer _scrollViewer;

    public ICommand ViewChangedCommand
    {
        get => (ICommand)GetValue(ViewChangedCommandProperty);
        set => SetValue(ViewChangedCommandProperty, value);
    }

    protected override void OnAttached()
    {
        _scrollViewer = AssociatedObject.GetFirstDescendantOfType<ScrollViewer>();

        if (_scrollViewer != null)
        {
            _scrollViewer.ViewChanged += ScrollViewer_ViewChanged;
        }
        else
        {
            AssociatedObject.Loaded += ListViewBase_Loaded;
        }
    }

    protected override void OnDetached()
    {
        // Removing a handler that was never added has no effect, so this runs whether or not
        // Loaded was hooked.
        AssociatedObject.Loaded -= ListViewBase_Loaded;

        if (_scrollViewer != null)
        {
            _scrollViewer.ViewChanged -= ScrollViewer_ViewChanged;
            _scrollViewer = null;
        }
    }

    private void ListViewBase_Loaded(object sender, RoutedEventArgs e)
    {
        // One-shot: unhooks itself so that a later Loaded does not subscribe to ViewChanged a
        // second time.
        AssociatedObject.Loaded -= ListViewBase_Loaded;

        _scrollViewer = AssociatedObject.GetFirstDescendantOfType<ScrollViewer>();

        // If the ScrollViewer is still not found, no further attempt is made and the command never
        // fires.
        if (_scrollViewer != null)
        {
            _scrollViewer.ViewChanged += ScrollViewer_ViewChanged;
        }
    }

    private void ScrollViewer_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        try
        {
            // ICommand.Execute returns void — exceptions propagate synchronously.
            // Guard to keep a misbehaving command from tearing down the XAML event handler.
            ViewChangedCommand?.Execute(sender);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ViewChangedCommand threw while handling a scroll update.");
        }
    }
}
