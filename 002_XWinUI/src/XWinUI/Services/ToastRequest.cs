using XWinUI.Controls;

namespace XWinUI.Services;

/// <summary>
/// A request to raise a toast. Build one and hand it to <see cref="IToastService.Show"/>; the
/// convenience methods on the service do exactly that for the common severities.
/// </summary>
/// <param name="Message">What the toast says.</param>
/// <param name="Title">An optional short heading above the message.</param>
/// <param name="Severity">The tier of the toast.</param>
/// <param name="Duration">
/// How long it stays; <c>null</c> defers to the service's configured default for the severity, and
/// <see cref="ToastDuration.Persistent"/> keeps it until dismissed - for errors that need acting on.
/// </param>
/// <param name="Key">
/// An identity for de-duplication: re-raising a toast with the same key replaces it in place rather
/// than stacking a second copy.
/// </param>
public sealed record ToastRequest(
    string Message,
    string? Title = null,
    ToastSeverity Severity = ToastSeverity.Info,
    ToastDuration? Duration = null,
    string? Key = null);
