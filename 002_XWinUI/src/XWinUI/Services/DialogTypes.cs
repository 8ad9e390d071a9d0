using Microsoft.Extensions.Logging;
using XWinUI.Controls;

namespace XWinUI.Services;

/// <summary>
/// Immutable description of a dialog to show.
/// </summary>
public sealed record DialogRequest(
    string Message,
    string? Title = null,
    DialogButtons Buttons = DialogButtons.OkCancel,
    DialogSeverity Severity = DialogSeverity.Info,
    string? PrimaryText = null,
    string? SecondaryText = null,
    string? CancelText = null,
    string? CheckBoxText = null,
    bool IsCheckBoxChecked = false,
    string? ImagePath = null,
    string? ImageAltText = null);

/// <summary>The result of showing a dialog.</summary>
public readonly record struct DialogOutcome(DialogResult Result, bool IsCheckBoxChecked);
