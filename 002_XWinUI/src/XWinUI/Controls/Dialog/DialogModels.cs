/*
 * Enumerates a dialog's dismissal result, button combination and severity level.
 */
using Microsoft.UI.Xaml;

namespace XWinUI.Controls;

public enum DialogResult
{
    Primary,
    Secondary,
    Cancel,
}

public enum DialogButtons
{
    Ok,
    OkCancel,
    YesNo,
    YesNoCancel,
}

public enum DialogSeverity
{
    Info,
    Success,
    Warning,
    Error,
}
