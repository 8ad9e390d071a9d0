using XWinUI.Helpers;

namespace XWinUI.Services;

/// <summary>
/// One hotkey binding as persisted/resolved in overrides or the resolved catalog.
/// </summary>
public sealed record HotkeyBindingEntry(HotkeyScope Scope, string Id, HotkeyDefinition Hotkey);

/// <summary>
/// One registered hotkey: which action it targets and the chord that triggers it.
/// </summary>
public readonly record struct HotkeyBinding(HotkeyTarget Target, HotkeyDefinition Hotkey);

/// <summary>
/// A single hotkey's change notification: which target changed and the hotkey it now resolves to.
/// <see cref="Hotkey"/> is null once the target is unbound.
/// </summary>
public readonly record struct HotkeyBindingChange(HotkeyTarget Target, HotkeyDefinition? Hotkey);
