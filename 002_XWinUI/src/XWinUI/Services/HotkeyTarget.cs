using XWinUI.Helpers;

namespace XWinUI.Services;

/// <summary>
/// Identifies one specific thing a hotkey can do.
/// </summary>
public readonly record struct HotkeyTarget(HotkeyScope Scope, string Id);
