/*
 * Extends NavigationView so that a bound route item drives the selection, invoked items reach a
 * command, and menu containers generated from data take their content, icon and selectability from
 * IXNavigationViewItem sources. Selection and item state are applied on the dispatcher at low
 * priority and retried a bounded number of times, because the containers may not exist yet when
 * the route or a source changes. Each queued pass carries a version number, so a newer request
 * makes older pending passes return without acting. Sources that raise collection notifications
 * re-queue both kinds of pass when they change. When the selected item does not select on invoke,
 * the previous selectable selection is put back.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace XWinUI.Controls;

public class XNavigationView: NavigationView
{
    /// <summary>
    /// The item the selection should follow. It may be a data item from a source or a declared
    /// container, and each change queues a selection sync.
    /// </summary>
    public static readonly DependencyProperty SelectedRouteItemProperty =
        DependencyProperty.Register(
            nameof(SelectedRouteItem),
            typeof(object),
            typeof(XNavigationView),
            new PropertyMetadata(default, OnSelectedRouteItemChanged));

    /// <summary>
    /// Receives the resolved data item on each invoke, but only when CanExecute returns true for
    /// that item.
    /// </summary>
    public static readonly DependencyProperty ItemInvokedCommandProperty =
        DependencyProperty.Register(
            nameof(ItemInvokedCommand),
            typeof(ICommand),
            typeof(XNavigationView),
            new PropertyMetadata(default));

    /// <summary>
    /// Defaults to true, so clicking an item whose source says it does not select on invoke moves
    /// the selection back.
    /// </summary>
    public static readonly DependencyProperty RestoreSelectionForNonSelectableItemsProperty =
        DependencyProperty.Register(
            nameof(RestoreSelectionForNonSelectableItems),
            typeof(bool),
            typeof(XNavigationView),
            new PropertyMetadata(true));

    // Keep retrying for Activated event or any other slow startup scenario
    private const int MaxDeferredSelectionAttempts = 8;
    /// <summary>
    /// A pass first runs with 8 attempts and requeues with one fewer until it reaches 0, so it can
    /// run up to 9 times in all.
    /// </summary>
    private const int MaxDeferredMenuItemStateAttempts = 8;

    /// <summary>
    /// Incremented for each new selection request. A queued pass whose captured version no longer
    /// matches this value returns without acting.
    /// </summary>
    private int _selectionSyncVersion;
    /// <summary>
    /// Menu item state passes are versioned separately, so the two kinds of pass never cancel each
    /// other.
    /// </summary>
    private int _menuItemStateVersion;
    /// <summary>
    /// Set while the previous selection is being written back, so the SelectionChanged handler
    /// ignores its own write.
    /// </summary>
    private bool _isRestoringSelection;
    /// <summary>
    /// The last selected item that was found selectable. It is put back when a non-selectable item
    /// gets selected, and may be null.
    /// </summary>
    private object? _lastSelectableSelection;
    /// <summary>
    /// The sources currently subscribed to, kept so the handler can later be removed from the same
    /// objects.
    /// </summary>
    private INotifyCollectionChanged? _subscribedMenuSource;
    private INotifyCollectionChanged? _subscribedFooterSource;

    public XNavigationView()
    {
        Loaded += XNavigationView_Loaded;
        Unloaded += XNavigationView_Unloaded;
        ItemInvoked += XNavigationView_ItemInvoked;
        SelectionChanged += XNavigationView_SelectionChanged;
        RegisterPropertyChangedCallback(MenuItemsSourceProperty, OnMenuItemsSourceChanged);
        RegisterPropertyChangedCallback(FooterMenuItemsSourceProperty, OnFooterMenuItemsSourceChanged);
    }

    public object? SelectedRouteItem
    {
        get => GetValue(SelectedRouteItemProperty);
        set => SetValue(SelectedRouteItemProperty, value);
    }

    public ICommand? ItemInvokedCommand
    {
        get => (ICommand?)GetValue(ItemInvokedCommandProperty);
        set => SetValue(ItemInvokedCommandProperty, value);
    }

    public bool RestoreSelectionForNonSelectableItems
    {
        get => (bool)GetValue(RestoreSelectionForNonSelectableItemsProperty);
        set => SetValue(RestoreSelectionForNonSelectableItemsProperty, value);
    }

    private static void OnSelectedRouteItemChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs args)
    {
        if (d is XNavigationView navigationView)
        {
            // Starts with the full retry budget, since the container for the new route item may
            // not have been generated yet.
            navigationView.QueueSelectionSync(MaxDeferredSelectionAttempts);
        }
    }

    private void OnMenuItemsSourceChanged(DependencyObject sender, DependencyProperty dp)
    {
        // Moves the subscription from the old source to the new one before queuing a state pass
        // for the new items.
        UpdateSourceSubscription(ref _subscribedMenuSource, MenuItemsSource);
        QueueMenuItemStateSync(MaxDeferredMenuItemStateAttempts);
    }

    private void OnFooterMenuItemsSourceChanged(DependencyObject sender, DependencyProperty dp)
    {
        UpdateSourceSubscription(ref _subscribedFooterSource, FooterMenuItemsSource);
        QueueMenuItemStateSync(MaxDeferredMenuItemStateAttempts);
    }

    private void XNavigationView_Loaded(object sender, RoutedEventArgs e)
    {
        // Unloaded dropped the source subscriptions; a reload (page cache, tab switch) takes them up again.
        UpdateSourceSubscription(ref _subscribedMenuSource, MenuItemsSource);
        UpdateSourceSubscription(ref _subscribedFooterSource, FooterMenuItemsSource);
        QueueMenuItemStateSync(MaxDeferredMenuItemStateAttempts);
        QueueSelectionSync(MaxDeferredSelectionAttempts);
        // Runs now, before either queued pass, and records an existing selectable selection as the
        // restore target.
        CaptureCurrentSelectableSelection();
    }

    private void XNavigationView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedMenuSource is not null)
        {
            _subscribedMenuSource.CollectionChanged -= OnSourceCollectionChanged;
        }

        if (_subscribedFooterSource is not null)
        {
            _subscribedFooterSource.CollectionChanged -= OnSourceCollectionChanged;
        }

        // Cleared so that UpdateSourceSubscription on the next Loaded starts with no subscription.
        _subscribedMenuSource = null;
        _subscribedFooterSource = null;
    }

    private void XNavigationView_ItemInvoked(
        NavigationView sender,
        NavigationViewItemInvokedEventArgs args)
    {
        var item = ResolveInvokedDataItem(args);
        if (ItemInvokedCommand?.CanExecute(item) == true)
        {
            ItemInvokedCommand.Execute(item);
        }
    }

    private void XNavigationView_SelectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        if (_isRestoringSelection)
        {
            return;
        }

        var selectedItem = SelectedItem;
        if (selectedItem is null)
        {
            // Clearing the selection also clears the restore target.
            _lastSelectableSelection = null;
            return;
        }

        if (IsSelectableSelection(selectedItem))
        {
            _lastSelectableSelection = selectedItem;
            return;
        }

        // With restoring turned off, the non-selectable item stays selected and the older restore
        // target is kept.
        if (!RestoreSelectionForNonSelectableItems)
        {
            return;
        }

        _isRestoringSelection = true;
        try
        {
            // If no selectable item has been seen yet, this writes null. The flag makes any
            // SelectionChanged raised by this write return early.
            SelectedItem = _lastSelectableSelection;
        }
        finally
        {
            _isRestoringSelection = false;
        }
    }

    private void UpdateSourceSubscription(
        ref INotifyCollectionChanged? current,
        object? newSource)
    {
        if (current is not null)
        {
            current.CollectionChanged -= OnSourceCollectionChanged;
        }

        // A null source, or one without collection notifications such as a plain array, leaves
        // current null and is not watched.
        current = newSource as INotifyCollectionChanged;
        if (current is not null)
        {
            current.CollectionChanged += OnSourceCollectionChanged;
        }
    }

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Source collections can populate after XNavigationView.Loaded but before activation.
        QueueMenuItemStateSync(MaxDeferredMenuItemStateAttempts);
        QueueSelectionSync(MaxDeferredSelectionAttempts);
    }

    private void QueueSelectionSync(int remainingAttempts)
    {
        // Bumping the version makes every pass still queued for an older request return early in
        // ApplySelection.
        var syncVersion = ++_selectionSyncVersion;
        QueueSelectionSync(syncVersion, remainingAttempts);
    }

    private void QueueSelectionSync(int syncVersion, int remainingAttempts)
    {
        var queued = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            ApplySelection(syncVersion, remainingAttempts);
        });

        // If the work cannot be queued, the pass runs at once in the calling context instead.
        if (!queued)
        {
            ApplySelection(syncVersion, remainingAttempts);
        }
    }

    private void ApplySelection(int syncVersion, int remainingAttempts)
    {
        if (syncVersion != _selectionSyncVersion)
        {
            return;
        }

        var desired = SelectedRouteItem;
        if (desired is null)
        {
            SelectedItem = null;
            _lastSelectableSelection = null;
            return;
        }

        // Finds the generated container for a data item, or uses the item itself when it is
        // already a container.
        if (ResolveContainer(desired) is { } container)
        {
            // Skips the write when the same container is already selected.
            if (!ReferenceEquals(SelectedItem, container))
            {
                SelectedItem = container;
            }
            _lastSelectableSelection = container;
            return;
        }

        // No container yet, so the pass retries with one attempt fewer but the same version,
        // letting a newer request still supersede it. At zero it gives up and leaves the selection
        // as it is.
        if (remainingAttempts > 0)
        {
            QueueSelectionSync(syncVersion, remainingAttempts - 1);
        }
    }

    private void QueueMenuItemStateSync(int remainingAttempts)
    {
        var syncVersion = ++_menuItemStateVersion;
        QueueMenuItemStateSync(syncVersion, remainingAttempts);
    }

    private void QueueMenuItemStateSync(int syncVersion, int remainingAttempts)
    {
        var queued = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            ApplyMenuItemState(syncVersion, remainingAttempts);
        });

        if (!queued)
        {
            ApplyMenuItemState(syncVersion, remainingAttempts);
        }
    }

    private void ApplyMenuItemState(int syncVersion, int remainingAttempts)
    {
        if (syncVersion != _menuItemStateVersion)
        {
            return;
        }

        // The &= operator does not short-circuit, so every item is still visited after one fails.
        // A single missing container schedules another pass over all items.
        var allResolved = true;
        foreach (var menuItem in EnumerateDataItems(MenuItemsSource, MenuItems))
        {
            allResolved &= TryApplyMenuItemState(menuItem);
        }

        foreach (var menuItem in EnumerateDataItems(FooterMenuItemsSource, FooterMenuItems))
        {
            allResolved &= TryApplyMenuItemState(menuItem);
        }

        if (allResolved)
        {
            return;
        }

        if (remainingAttempts > 0)
        {
            QueueMenuItemStateSync(syncVersion, remainingAttempts - 1);
        }
    }

    /// <summary>
    /// Uses the bound source when it is enumerable, otherwise the declared MenuItems or
    /// FooterMenuItems collection.
    /// </summary>
    private static IEnumerable EnumerateDataItems(object? source, IEnumerable fallback)
    {
        return source as IEnumerable ?? fallback;
    }

    /// <summary>
    /// Returns false when the container for this item, or for any nested child, is not generated
    /// yet. The walk stops at the first unresolved child, so later siblings wait for the next pass.
    /// </summary>
    private bool TryApplyMenuItemState(object menuItem)
    {
        var container = ResolveContainer(menuItem);
        if (container is null)
        {
            return false;
        }

        // For a source-generated container the data item is the menu item itself. For a declared
        // container it is the container's DataContext, or its Content.
        var sourceItem = ResolveDataItem(menuItem, container) as IXNavigationViewItem;
        if (sourceItem is not null && container is NavigationViewItem navigationViewItem)
        {
            ApplyGeneratedItemState(sourceItem, navigationViewItem);
        }

        if (container is NavigationViewItem item)
        {
            foreach (var childItem in item.MenuItems)
            {
                if (!TryApplyMenuItemState(childItem))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Content and icon are copied once. SelectsOnInvoked is bound one way, so later changes to it
    /// on the source item, if notified, reach the container.
    /// </summary>
    private static void ApplyGeneratedItemState(
        IXNavigationViewItem sourceItem,
        NavigationViewItem navigationViewItem)
    {
        navigationViewItem.Content = sourceItem.NavigationContent;
        navigationViewItem.Icon = sourceItem.NavigationIcon;
        navigationViewItem.SetBinding(
            NavigationViewItem.SelectsOnInvokedProperty,
            new Binding
            {
                Source = sourceItem,
                Path = new PropertyPath(nameof(IXNavigationViewItem.SelectsOnInvoked)),
                Mode = BindingMode.OneWay
            });
    }

    private void CaptureCurrentSelectableSelection()
    {
        var selectedItem = SelectedItem;
        if (selectedItem is not null && IsSelectableSelection(selectedItem))
        {
            _lastSelectableSelection = selectedItem;
        }
    }

    /// <summary>
    /// Counts an item as selectable unless it resolves to an IXNavigationViewItem whose
    /// SelectsOnInvoked is false. Other data items are therefore always selectable.
    /// </summary>
    private bool IsSelectableSelection(object selectedItem)
    {
        var container = ResolveContainer(selectedItem);
        var sourceItem = (container is null
            ? selectedItem
            : ResolveDataItem(selectedItem, container)) as IXNavigationViewItem;
        return sourceItem is null || sourceItem.SelectsOnInvoked;
    }

    private object? ResolveInvokedDataItem(NavigationViewItemInvokedEventArgs args)
    {
        // For a container generated from a source item, the command gets that data item. If the
        // lookup yields a container instead, args.InvokedItem is used, falling back to the
        // container when it is null.
        if (args.InvokedItemContainer is { } container)
        {
            // A container generated from a source stands for its data item; a declared one inherits the page's DataContext.
            return MenuItemFromContainer(container) is { } menuItem and not NavigationViewItemBase
                ? menuItem
                : args.InvokedItem ?? container;
        }

        return args.InvokedItem;
    }

    private NavigationViewItemBase? ResolveContainer(object menuItem)
    {
        // Returns null for a data item whose container has not been generated yet.
        return ContainerFromMenuItem(menuItem) as NavigationViewItemBase
            ?? menuItem as NavigationViewItemBase;
    }

    /// <summary>
    /// Expects the container resolved for this same menuItem.
    /// </summary>
    private static object? ResolveDataItem(object menuItem, NavigationViewItemBase container)
    {
        if (menuItem is not NavigationViewItemBase)
        {
            return menuItem;
        }

        return container.DataContext ?? container.Content;
    }
}
