using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Data;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

namespace XWinUI.Collections;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> that implements <see cref="ISupportIncrementalLoading"/>,
/// loading items in pages from an <see cref="IIncrementalSource{TItem}"/>.
/// </summary>
public class IncrementalLoadingCollection<TItem>
    : ObservableCollection<TItem>, ISupportIncrementalLoading
{
    private readonly IIncrementalSource<TItem> _source;
    private readonly ILogger? _logger;
    private readonly DispatcherQueue _dispatcherQueue;

    /// <summary>
    /// Serializes page loads and refreshes so _continuation is never used by two loads at once and
    /// pages append in order.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private object? _continuation;

    private bool _isLoading;
    private bool _hasMoreItems = true;

    /// <param name="source">The <see cref="IIncrementalSource{TItem}"/> that provides the items.</param>
    /// <param name="logger">Optional logger.</param>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public IncrementalLoadingCollection(IIncrementalSource<TItem> source, ILogger? logger = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _logger = logger;
        // Construct on the UI thread. Where the thread has no queue this is null, and RunOnUiAsync
        // then runs actions inline.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
    }

    /// <summary>Raised when a page is about to load.</summary>
    public event EventHandler? LoadStarted;

    /// <summary>Raised when a page has finished loading.</summary>
    public event EventHandler? LoadCompleted;

    /// <summary>Raised when loading a page fails.</summary>
    public event EventHandler<IncrementalLoadFailedEventArgs>? LoadFailed;

    /// <summary>Indicates whether a load is currently in progress.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (value == _isLoading) return;
            _isLoading = value;
            OnPropertyChanged(new(nameof(IsLoading)));
            // The load events fire only on transitions and, because the setter runs through
            // RunOnUiAsync, on the UI thread.
            if (_isLoading) LoadStarted?.Invoke(this, EventArgs.Empty);
            else LoadCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <inheritdoc cref="ISupportIncrementalLoading.HasMoreItems"/>
    public bool HasMoreItems
    {
        get => _hasMoreItems;
        private set
        {
            if (value == _hasMoreItems) return;
            _hasMoreItems = value;
            OnPropertyChanged(new(nameof(HasMoreItems)));
        }
    }

    /// <inheritdoc cref="ISupportIncrementalLoading.LoadMoreItemsAsync(uint)"/>
    public IAsyncOperation<LoadMoreItemsResult> LoadMoreItemsAsync(uint count) =>
        AsyncInfo.Run(LoadPageAsync);

    /// <summary>Clears the collection and loads the first page.</summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The reset runs under the mutex so it cannot interleave with a page being appended. The
        // mutex is released first because SemaphoreSlim is not reentrant and LoadPageAsync
        // acquires it itself.
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            await RunOnUiAsync(() =>
            {
                Clear();
                _continuation = null;
                HasMoreItems = true;
            });
        }
        finally
        {
            _mutex.Release();
        }

        await LoadPageAsync(cancellationToken);
    }

    private async Task<LoadMoreItemsResult> LoadPageAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);

        try
        {
            // Returns before IsLoading is set; the finally block's reset is then a no-op.
            if (cancellationToken.IsCancellationRequested || !_hasMoreItems)
                return new LoadMoreItemsResult { Count = 0 };

            await RunOnUiAsync(() => IsLoading = true);

            try
            {
                // The source call is not marshalled to the UI thread; only collection and property
                // changes are, since bound controls expect notifications there.
                var page = await _source.GetNextPageAsync(_continuation, cancellationToken);
                await RunOnUiAsync(() =>
                {
                    // Continuation, items and HasMoreItems change in one UI step, so a control
                    // never sees new items with a stale HasMoreItems.
                    _continuation = page.Continuation;
                    foreach (var item in page.Items) Add(item);
                    HasMoreItems = page.HasMore;
                });
                // Reports the page size, not the requested count: a 20-item page returns 20
                // whatever count the control asked for.
                return new LoadMoreItemsResult { Count = (uint)page.Items.Count };
            }
            catch (OperationCanceledException)
            {
                // Cancellation yields an empty result and does not raise LoadFailed.
                return new LoadMoreItemsResult { Count = 0 };
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Incremental load of {Item} failed.", typeof(TItem).Name);
                // Continuation and HasMoreItems stay unchanged, so the next call requests the same
                // page again.
                await RunOnUiAsync(() => LoadFailed?.Invoke(this, new(ex)));
                return new LoadMoreItemsResult { Count = 0 };
            }
        }
        finally
        {
            // Always restores IsLoading to false and releases the mutex.
            await RunOnUiAsync(() => IsLoading = false);
            _mutex.Release();
        }
    }

    /// <summary>Runs an action on the UI thread, directly when already on it (or when no dispatcher
    /// queue is available), otherwise by enqueuing it on the dispatcher queue.</summary>
    private Task RunOnUiAsync(Action action)
    {
        if (_dispatcherQueue is null || _dispatcherQueue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource();
        // TryEnqueue returns false once the queue has shut down; faulting the task keeps awaiting
        // callers from waiting forever.
        if (!_dispatcherQueue.TryEnqueue(new DispatcherQueueHandler(() =>
        {
            try
            {
                action();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        })))
        {
            tcs.SetException(new InvalidOperationException("The dispatcher queue is no longer available."));
        }

        return tcs.Task;
    }
}
