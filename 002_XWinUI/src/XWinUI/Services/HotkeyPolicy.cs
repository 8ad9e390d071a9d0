using Windows.System;

namespace XWinUI.Services;

/// <summary>
/// Which captured chords may become hotkeys.
/// </summary>
public static class HotkeyPolicy
{
    // Chords the system keeps for itself; a chord holding at least these modifiers with this key
    // is reserved whatever else is held (Ctrl+Shift+Esc is Ctrl+Esc's neighbour, Task Manager).
    private static readonly HotkeyDefinition[] ReservedChords =
    [
        new(Ctrl: false, Alt: false, Shift: false, Win: true, VirtualKey.L),
        new(Ctrl: false, Alt: true, Shift: false, Win: false, VirtualKey.Tab),
        new(Ctrl: false, Alt: true, Shift: false, Win: false, VirtualKey.F4),
        new(Ctrl: true, Alt: false, Shift: false, Win: false, VirtualKey.Escape),
        new(Ctrl: true, Alt: true, Shift: false, Win: false, VirtualKey.Delete),
        new(Ctrl: false, Alt: false, Shift: false, Win: false, VirtualKey.Snapshot),
    ];

    /// <summary>Esc on its own aborts a press-to-bind capture.</summary>
    public static bool IsCancel(HotkeyDefinition hotkey) =>
        hotkey == new HotkeyDefinition(Ctrl: false, Alt: false, Shift: false, Win: false, VirtualKey.Escape);

    public static HotkeyRejection Validate(HotkeyDefinition hotkey)
    {
        foreach (var reserved in ReservedChords)
        {
            if (hotkey.Key == reserved.Key
                && (hotkey.Ctrl || !reserved.Ctrl)
                && (hotkey.Alt || !reserved.Alt)
                && (hotkey.Shift || !reserved.Shift)
                && (hotkey.Win || !reserved.Win))
            {
                return HotkeyRejection.Reserved;
            }
        }

        // Shift alone would steal ordinary typing (capitals), so it doesn't count.
        return hotkey.Ctrl || hotkey.Alt || hotkey.Win ? HotkeyRejection.None : HotkeyRejection.NeedsModifier;
    }
}
