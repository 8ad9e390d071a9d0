using MvvmCross;

namespace XWinUI.Services;

/// <summary>
/// One entry in the tray context menu. Immutable; invoked on the UI thread.
/// A separator is the shared `<see cref="Separator"/>` instance; test for one with `<see cref="IsSeparator"/>`.
/// </summary>
public sealed record TrayMenuItem(string Text, Action Invoke, string? IconPath = null)
{
    /// <summary>
    /// IsSeparator has a private init, so only this instance and with-copies of it are separators.
    /// </summary>
    public static TrayMenuItem Separator { get; } = new(string.Empty, static () => { }) { IsSeparator = true };

    /// <summary>True for the `<see cref="Separator"/>` sentinel; a non-clickable divider line.</summary>
    public bool IsSeparator { get; private init; }
}
