/*
 * Declares showing and hiding a tray icon with a tooltip, a menu and an optional icon path, plus
 * an activation event.
 */
using System;
using System.Collections.Generic;

namespace XWinUI.Services;

public interface ITrayIconService
{
    bool IsVisible { get; }

    void Show(
        string tooltip,
        IReadOnlyList<TrayMenuItem> menu,
        string? iconPath = default);

    void Hide();

    void SetTooltip(string tooltip);

    event EventHandler? Activated;
}
