/*
 * Shows toasts in an observable list that views bind to through the read-only Toasts wrapper.
 * Every public call goes through RunOnUi, so changes to the list and the timer map happen on the
 * dispatcher's thread. ShowCore handles a request in three ways. A keyed toast replaces the
 * existing one in place, and an identical unkeyed match increments its count. Otherwise it adds a
 * new item and evicts the oldest beyond the limit. Each timed toast owns a CancellationTokenSource
 * in the timer map. Removing or re-arming a toast cancels that source, and when a timer expires
 * uncancelled, the toast is removed on the UI thread.
 */
using System.Collections.ObjectModel;
using MvxAdapter.Mvvm;
using XWinUI.Controls;
using XWinUI.Services;

namespace XWinUI.Services;

public sealed class ToastService : IToastService, IDisposable
{
    private readonly IUiDispatcher _dispatcher;
    private readonly ToastOptions _options;
    private readonly ObservableCollection<ToastItem> _toasts = new();
    /// <summary>
    /// Only toasts with a pending auto-dismiss have an entry here; persistent toasts (a null
    /// duration) never get one.
    /// </summary>
    private readonly Dictionary<ToastItem, CancellationTokenSource> _timers = new();
    private bool _isDisposed;

    public ToastService(IUiDispatcher dispatcher, ToastOptions options)
    {
        _dispatcher = dispatcher;
        _options = options;
        Toasts = new ReadOnlyObservableCollection<ToastItem>(_toasts);
    }

    public ReadOnlyObservableCollection<ToastItem> Toasts { get; }

    public void Show(ToastRequest request)
    {
        // A null request or a blank message is dropped without error.
        if (request is null || string.IsNullOrWhiteSpace(request.Message))
        {
            return;
        }

        RunOnUi(() => ShowCore(request));
    }

    public void Info(string message, string? title = null, ToastDuration? duration = null) =>
        Show(new ToastRequest(message, title, ToastSeverity.Info, duration));

    public void Success(string message, string? title = null, ToastDuration? duration = null) =>
        Show(new ToastRequest(message, title, ToastSeverity.Success, duration));

    public void Warning(string message, string? title = null, ToastDuration? duration = null) =>
        Show(new ToastRequest(message, title, ToastSeverity.Warning, duration));

    public void Error(string message, string? title = null, ToastDuration? duration = null) =>
        Show(new ToastRequest(message, title, ToastSeverity.Error, duration));

    public void Dismiss(ToastItem toast) =>
        RunOnUi(() => RemoveCore(toast));

    public void Dismiss(string key) =>
        RunOnUi(() =>
        {
            var toast = FindByKey(key);
            if (toast is not null)
            {
                RemoveCore(toast);
            }
        });

    public void DismissAll() =>
        RunOnUi(() =>
        {
            foreach (var toast in _toasts.ToArray())
            {
                RemoveCore(toast);
            }
        });

    private void ShowCore(ToastRequest request)
    {
        if (_isDisposed)
        {
            return;
        }

        // Durations are scaled here. With Scale at 1.5, a Short request gives 2 s × 1.5 = 3 s, and
        // a Persistent one gives null.
        var duration = _options.Resolve(request.Duration, request.Severity);

        // A toast raised again under the same key replaces the previous one rather than stacking, and
        // restarts the clock - "Saving… Saving… Saving…" is noise, "Saved" is the state.
        var keyed = FindByKey(request.Key);
        if (keyed is not null)
        {
            var replacement = CreateItem(request, duration);
            CancelTimer(keyed);
            // Writing at the old index keeps the toast's position in the stack instead of moving
            // it to the end.
            _toasts[_toasts.IndexOf(keyed)] = replacement;
            ArmTimer(replacement, duration);
            return;
        }

        // An identical toast already on screen just counts up instead of repeating itself.
        var previous = _toasts.FirstOrDefault(t => IsDuplicate(t, request));
        if (previous is not null)
        {
            previous.Count++;
            // This re-arm cancels the earlier timer, and the new timer uses the latest request's
            // duration.
            ArmTimer(previous, duration);
            return;
        }

        var toast = CreateItem(request, duration);

        // The limit is at least 1, so a MaxVisible of 0 still shows one toast. With 5 shown and
        // MaxVisible 5, index 0, the oldest, is removed before the add.
        var capacity = Math.Max(1, _options.MaxVisible);
        while (_toasts.Count >= capacity)
        {
            RemoveCore(_toasts[0]);
        }

        _toasts.Add(toast);
        ArmTimer(toast, duration);
    }

    private ToastItem CreateItem(ToastRequest request, TimeSpan? duration)
    {
        var item = new ToastItem(request.Message, request.Title, request.Severity, duration, request.Key);
        // The command goes through Dismiss, so invoking it from any thread still removes the item
        // on the UI thread.
        item.DismissCommand = new DelegateCommand(() => Dismiss(item));
        return item;
    }

    private void RemoveCore(ToastItem toast)
    {
        CancelTimer(toast);
        _toasts.Remove(toast);
    }

    private void ArmTimer(ToastItem toast, TimeSpan? duration)
    {
        CancelTimer(toast);

        if (duration is not { } delay)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _timers[toast] = cts;
        _ = DismissAfterAsync(toast, delay, cts.Token);
    }

    private async Task DismissAfterAsync(ToastItem toast, TimeSpan duration, CancellationToken token)
    {
        try
        {
            // After ConfigureAwait(false) the code may resume on a pool thread, which is why the
            // removal is posted to the dispatcher.
            await Task.Delay(duration, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Re-armed meanwhile (a repeat counted up): the new timer decides.
        _dispatcher.Post(() =>
        {
            // A timer can finish just before CancelTimer runs. The token check stops the posted
            // removal from taking out a re-armed or replaced toast.
            if (!token.IsCancellationRequested)
            {
                RemoveCore(toast);
            }
        });
    }

    private void CancelTimer(ToastItem toast)
    {
        if (_timers.Remove(toast, out var cts))
        {
            // Cancelling before disposing ends the pending delay, so DismissAfterAsync returns
            // through its cancellation catch.
            cts.Cancel();
            cts.Dispose();
        }
    }

    private ToastItem? FindByKey(string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        return _toasts.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.Ordinal));
    }

    private static bool IsDuplicate(ToastItem toast, ToastRequest request) =>
        toast.Severity == request.Severity
        && string.Equals(toast.Message, request.Message, StringComparison.Ordinal)
        && string.Equals(toast.Title, request.Title, StringComparison.Ordinal);

    private void RunOnUi(Action action)
    {
        // Calls made on the UI thread run immediately, so the list is already updated when Show or
        // Dismiss returns.
        if (_dispatcher.HasThreadAccess)
        {
            action();
            return;
        }

        _dispatcher.Post(action);
    }

    public void Dispose()
    {
        // The flag makes ShowCore ignore later requests. Cancelling every timer also means
        // removals that are already posted see a cancelled token and skip.
        _isDisposed = true;
        foreach (var cts in _timers.Values)
        {
            cts.Cancel();
            cts.Dispose();
        }

        _timers.Clear();
        _toasts.Clear();
    }
}
