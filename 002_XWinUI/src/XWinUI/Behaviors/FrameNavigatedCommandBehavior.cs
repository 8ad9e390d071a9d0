/*
 * Reports the page type shown by a WinUI Frame to a bound ICommand. The command runs for the
 * current content on attach, again whenever Command is assigned a non-null ICommand, and on every
 * Navigated event. Each path goes through ExecuteCommandForPageType, which skips when the page
 * type or command is null and honors CanExecute. Exceptions thrown by the command are logged and
 * not rethrown, and OperationCanceledException is swallowed silently.
 */
using System;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Xaml.Interactivity;
using XWinUI.Platform;

namespace XWinUI.Behaviors;

/// <summary>
/// Executes a command with the current Frame page type whenever the Frame navigates.
/// </summary>
public sealed class FrameNavigatedCommandBehavior : Behavior<Frame>
{
    private readonly ILogger<FrameNavigatedCommandBehavior> _logger = LoggerContext.CreateLogger<FrameNavigatedCommandBehavior>();

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(FrameNavigatedCommandBehavior),
            new PropertyMetadata(default(ICommand), OnCommandChanged));

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    protected override void OnAttached()
    {
        AssociatedObject.Navigated += Frame_Navigated;
        ExecuteCommandForPageType(GetCurrentPageType());
    }

    protected override void OnDetached()
    {
        AssociatedObject.Navigated -= Frame_Navigated;
    }

    private static void OnCommandChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is FrameNavigatedCommandBehavior behavior && args.NewValue is ICommand)
        {
            behavior.ExecuteCommandForPageType(behavior.GetCurrentPageType());
        }
    }

    private void Frame_Navigated(object sender, NavigationEventArgs e)
    {
        // Prefers the navigation's SourcePageType and falls back to the Frame content's runtime
        // type only when that is null.
        ExecuteCommandForPageType(GetCurrentPageType(e.SourcePageType));
    }

    private Type GetCurrentPageType(Type sourcePageType = null)
    {
        // On the OnCommandChanged path AssociatedObject can be null before attach, so the
        // null-conditional chain yields null and the command is skipped.
        return sourcePageType ?? AssociatedObject?.Content?.GetType();
    }

    private void ExecuteCommandForPageType(Type pageType)
    {
        if (pageType is null || Command is null)
        {
            return;
        }

        try
        {
            if (Command.CanExecute(pageType))
            {
                Command.Execute(pageType);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Navigation command threw while reacting to {PageType}.", pageType);
        }
    }
}
