/*
 * Declares a toast notification service with current toasts, a general Show call, per-severity
 * shortcuts, and dismissal by item, key or all.
 */
using System.Collections.ObjectModel;
using XWinUI.Controls;

namespace XWinUI.Services;

public interface IToastService
{
    /// <summary>
    /// The read-only wrapper lets callers observe toasts but not add or remove them through it.
    /// </summary>
    ReadOnlyObservableCollection<ToastItem> Toasts { get; }

    void Show(ToastRequest request);

    void Info(
        string message,
        string? title = null,
        ToastDuration? duration = default);

    void Success(
        string message,
        string? title = null,
        ToastDuration? duration = default);

    void Warning(
        string message,
        string? title = null,
        ToastDuration? duration = default);

    void Error(
        string message,
        string? title = null,
        ToastDuration? duration = default);

    void Dismiss(ToastItem toast);

    void Dismiss(string key);

    void DismissAll();
}
