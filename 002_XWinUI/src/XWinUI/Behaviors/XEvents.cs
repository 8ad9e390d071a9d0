/*
 * Provides attached properties that bind WinUI events to ICommands from XAML: Loaded, Tapped,
 * DoubleTapped and SizeChanged on FrameworkElement, and CurrentStateChanged on VisualStateGroup.
 * Each command property's change callback removes the shared static handler and adds it back only
 * when the new value is non-null, so reassigning never double-subscribes and clearing detaches.
 * Handlers read the command from the sender at event time and pass it to TryExecute. Parameters
 * differ by event: Loaded passes the element itself, Tapped and DoubleTapped pass the
 * CommandParameter attached value, and SizeChanged and CurrentStateChanged pass their event args.
 */
using System;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using XWinUI.Platform;

namespace XWinUI.Behaviors;

/// <summary>
/// Attached-event command adapter for WinUI XAML. Lets MVVM bind UI events to ICommand.
/// </summary>
public static class XEvents
{
    /// <summary>
    /// One static logger serves all attached handlers, since the class has no instances.
    /// </summary>
    private static readonly ILogger _logger = LoggerContext.CreateLogger(typeof(XEvents));

    #region CommandParameter

    /// <summary>
    /// Read only by the Tapped and DoubleTapped handlers; the other events ignore it.
    /// </summary>
    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.RegisterAttached("CommandParameter", typeof(object), typeof(XEvents),
            new PropertyMetadata(null));

    public static void SetCommandParameter(FrameworkElement element, object value) =>
        element.SetValue(CommandParameterProperty, value);

    public static object GetCommandParameter(FrameworkElement element) =>
        element.GetValue(CommandParameterProperty);

    #endregion

    #region LoadedCommand

    public static readonly DependencyProperty LoadedCommandProperty =
        DependencyProperty.RegisterAttached("LoadedCommand", typeof(ICommand), typeof(XEvents),
            new PropertyMetadata(null, OnLoadedCommandChanged));

    public static void SetLoadedCommand(FrameworkElement element, ICommand value) =>
        element.SetValue(LoadedCommandProperty, value);

    public static ICommand GetLoadedCommand(FrameworkElement element) =>
        (ICommand)element.GetValue(LoadedCommandProperty);

    private static void OnLoadedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement el)
        {
            // Removing first keeps the same static handler from being registered once per
            // assignment of the property.
            el.Loaded -= OnFrameworkElementLoaded;
            if (e.NewValue != null)
                el.Loaded += OnFrameworkElementLoaded;
        }
    }

    private static void OnFrameworkElementLoaded(object sender, RoutedEventArgs e)
    {
        // Passes the element itself rather than CommandParameter. Loaded can fire again when the
        // element is re-added to the tree, so the command may run more than once.
        if (sender is FrameworkElement el)
            TryExecute(GetLoadedCommand(el), el);
    }

    #endregion

    #region TappedCommand

    /// <summary>
    /// Tapped is a routed event, so a tap on a child also reaches this element's handler unless an
    /// earlier handler marks it handled.
    /// </summary>
    public static readonly DependencyProperty TappedCommandProperty =
        DependencyProperty.RegisterAttached("TappedCommand", typeof(ICommand), typeof(XEvents),
            new PropertyMetadata(null, OnTappedCommandChanged));

    public static void SetTappedCommand(FrameworkElement element, ICommand value) =>
        element.SetValue(TappedCommandProperty, value);

    public static ICommand GetTappedCommand(FrameworkElement element) =>
        (ICommand)element.GetValue(TappedCommandProperty);

    private static void OnTappedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement el)
        {
            el.Tapped -= OnFrameworkElementTapped;
            if (e.NewValue != null)
                el.Tapped += OnFrameworkElementTapped;
        }
    }

    private static void OnFrameworkElementTapped(object sender, TappedRoutedEventArgs e)
    {
        // CommandParameter is read at tap time, so later changes to it take effect without
        // rebinding the command.
        if (sender is FrameworkElement el)
            TryExecute(GetTappedCommand(el), GetCommandParameter(el));
    }

    #endregion

    #region DoubleTappedCommand

    public static readonly DependencyProperty DoubleTappedCommandProperty =
        DependencyProperty.RegisterAttached("DoubleTappedCommand", typeof(ICommand), typeof(XEvents),
            new PropertyMetadata(null, OnDoubleTappedCommandChanged));

    public static void SetDoubleTappedCommand(FrameworkElement element, ICommand value) =>
        element.SetValue(DoubleTappedCommandProperty, value);

    public static ICommand GetDoubleTappedCommand(FrameworkElement element) =>
        (ICommand)element.GetValue(DoubleTappedCommandProperty);

    private static void OnDoubleTappedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement el)
        {
            el.DoubleTapped -= OnFrameworkElementDoubleTapped;
            if (e.NewValue != null)
                el.DoubleTapped += OnFrameworkElementDoubleTapped;
        }
    }

    private static void OnFrameworkElementDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement el)
            TryExecute(GetDoubleTappedCommand(el), GetCommandParameter(el));
    }

    #endregion

    #region SizeChangedCommand

    public static readonly DependencyProperty SizeChangedCommandProperty =
        DependencyProperty.RegisterAttached("SizeChangedCommand", typeof(ICommand), typeof(XEvents),
            new PropertyMetadata(null, OnSizeChangedChanged));

    public static void SetSizeChangedCommand(FrameworkElement element, ICommand value) =>
        element.SetValue(SizeChangedCommandProperty, value);

    public static ICommand GetSizeChangedCommand(FrameworkElement element) =>
        (ICommand)element.GetValue(SizeChangedCommandProperty);

    private static void OnSizeChangedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement el)
        {
            // SizeChanged fires on every layout size change, so the command can run many times
            // during a window resize.
            el.SizeChanged -= OnFrameworkElementSizeChanged;
            if (e.NewValue != null)
                el.SizeChanged += OnFrameworkElementSizeChanged;
        }
    }

    private static void OnFrameworkElementSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The SizeChangedEventArgs go to the command, which gives it both the previous and the new
        // size.
        if (sender is FrameworkElement el)
            TryExecute(GetSizeChangedCommand(el), e);
    }

    #endregion

    #region VSGCurrentStateChangedCommand

    /// <summary>
    /// Attaches to a VisualStateGroup rather than a FrameworkElement, so its accessors take the
    /// group type.
    /// </summary>
    public static readonly DependencyProperty VSGCurrentStateChangedCommandProperty =
        DependencyProperty.RegisterAttached("VSGCurrentStateChangedCommand", typeof(ICommand), typeof(XEvents),
            new PropertyMetadata(null, OnVSGCurrentStateChangedCommandChanged));

    public static void SetVSGCurrentStateChangedCommand(VisualStateGroup group, ICommand value) =>
        group.SetValue(VSGCurrentStateChangedCommandProperty, value);

    public static ICommand GetVSGCurrentStateChangedCommand(VisualStateGroup group) =>
        (ICommand)group.GetValue(VSGCurrentStateChangedCommandProperty);

    private static void OnVSGCurrentStateChangedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualStateGroup group)
        {
            // Only reached for a VisualStateGroup; setting this property on any other object
            // subscribes nothing.
            group.CurrentStateChanged -= OnVSGCurrentStateChanged;
            if (e.NewValue != null)
                group.CurrentStateChanged += OnVSGCurrentStateChanged;
        }
    }

    private static void OnVSGCurrentStateChanged(object sender, VisualStateChangedEventArgs e)
    {
        // The command receives VisualStateChangedEventArgs, which carry the old and new states.
        if (sender is VisualStateGroup group)
            TryExecute(GetVSGCurrentStateChangedCommand(group), e);
    }

    #endregion

    /// <summary>
    /// Shared by every handler. A null command or a false CanExecute skips silently,
    /// OperationCanceledException is swallowed without logging, and any other exception is logged
    /// and not rethrown.
    /// </summary>
    private static void TryExecute(ICommand command, object parameter)
    {
        if (command == null || !command.CanExecute(parameter))
            return;

        // ICommand.Execute returns void so exceptions propagate synchronously.
        // Guard here so a misbehaving VM command can't crash the XAML event handler.
        try { command.Execute(parameter); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Command threw while handling an attached event.");
        }
    }
}
