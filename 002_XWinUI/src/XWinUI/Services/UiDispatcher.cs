/*
 * Runs work on the UI thread through the DispatcherQueue captured at construction. `Post` fires
 * and forgets, while both `PostAsync` overloads return a task that completes, cancels or faults
 * with the async delegate.
 */
using Microsoft.UI.Dispatching;

namespace XWinUI.Services;

/// <summary>
/// `IUiDispatcher` for a WinUI host. Must be constructed on the UI thread (it captures
/// `DispatcherQueue.GetForCurrentThread()` here).
/// </summary>
internal sealed class UiDispatcher : IUiDispatcher
{
    private readonly DispatcherQueue _dq;

    public UiDispatcher()
    {
        _dq = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException($"{nameof(UiDispatcher)} must be constructed on the UI thread.");
    }

    public bool HasThreadAccess => _dq.HasThreadAccess;

    /// <summary>
    /// If `TryEnqueue` returns false, the action is dropped without notice.
    /// </summary>
    public void Post(Action action) => _ = _dq.TryEnqueue(() => action());

    public Task PostAsync(Func<Task> action)
    {
        // `RunContinuationsAsynchronously` keeps awaiters' continuations from running inline on
        // whichever thread calls `SetResult`.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_dq.TryEnqueue(async () =>
        {
            // An `OperationCanceledException` becomes a cancelled task carrying its token. Any
            // other exception faults the task.
            try { await action().ConfigureAwait(false); tcs.SetResult(); }
            catch (OperationCanceledException oce) { tcs.SetCanceled(oce.CancellationToken); }
            catch (Exception ex) { tcs.SetException(ex); }
        }))
        {
            // A rejected enqueue never runs the delegate, so the task is faulted here rather than
            // left pending forever.
            tcs.SetException(new InvalidOperationException("DispatcherQueue rejected the enqueue."));
        }
        return tcs.Task;
    }

    public Task<T> PostAsync<T>(Func<Task<T>> action)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_dq.TryEnqueue(async () =>
        {
            try { tcs.SetResult(await action().ConfigureAwait(false)); }
            catch (OperationCanceledException oce) { tcs.SetCanceled(oce.CancellationToken); }
            catch (Exception ex) { tcs.SetException(ex); }
        }))
        {
            tcs.SetException(new InvalidOperationException("DispatcherQueue rejected the enqueue."));
        }
        return tcs.Task;
    }
}
