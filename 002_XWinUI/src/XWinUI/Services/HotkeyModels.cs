using Windows.System;

namespace XWinUI.Services;

public enum HotkeyRejection
{
    None,
    Reserved,
    NeedsModifier,
}

/// <summary>
/// One key chord: the modifiers held and the key pressed. <see cref="Key"/> is the Win32 virtual-key
/// code, so a low-level keyboard hook can build it straight from <c>KBDLLHOOKSTRUCT.vkCode</c>.
/// A value type with value equality; its public properties round-trip through JSON.
/// </summary>
public readonly record struct HotkeyDefinition(bool Ctrl, bool Alt, bool Shift, bool Win, VirtualKey Key)
{
    /// <summary>E.g. "Ctrl + Alt + K": modifiers in the order Ctrl, Alt, Shift, Win, then the key.</summary>
    public string ToDisplayString()
    {
        var parts = new List<string>(5);
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        if (Win) parts.Add("Win");
        parts.Add(KeyName(Key));
        return string.Join(" + ", parts);
    }

    private static string KeyName(VirtualKey key) => key switch
    {
        >= VirtualKey.A and <= VirtualKey.Z or >= VirtualKey.Number0 and <= VirtualKey.Number9 => ((char)key).ToString(),
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 => $"Num {key - VirtualKey.NumberPad0}",
        >= VirtualKey.F1 and <= VirtualKey.F24 => $"F{key - VirtualKey.F1 + 1}",
        VirtualKey.Multiply => "Num *",
        VirtualKey.Add => "Num +",
        VirtualKey.Subtract => "Num -",
        VirtualKey.Decimal => "Num .",
        VirtualKey.Divide => "Num /",
        VirtualKey.Escape => "Esc",
        VirtualKey.Back => "Backspace",
        VirtualKey.PageUp => "Page Up",
        VirtualKey.PageDown => "Page Down",
        VirtualKey.Snapshot => "Print Screen",
        VirtualKey.CapitalLock => "Caps Lock",
        VirtualKey.NumberKeyLock => "Num Lock",
        VirtualKey.Scroll => "Scroll Lock",
        VirtualKey.Application => "Menu",
        // The OEM punctuation keys, named by their US-layout character.
        (VirtualKey)0xBA => ";",
        (VirtualKey)0xBB => "=",
        (VirtualKey)0xBC => ",",
        (VirtualKey)0xBD => "-",
        (VirtualKey)0xBE => ".",
        (VirtualKey)0xBF => "/",
        (VirtualKey)0xC0 => "`",
        (VirtualKey)0xDB => "[",
        (VirtualKey)0xDC => "\\",
        (VirtualKey)0xDD => "]",
        (VirtualKey)0xDE => "'",
        _ when Enum.IsDefined(key) => key.ToString(),
        _ => $"0x{(int)key:X2}",
    };
}

/// <summary>
/// A group of hotkey targets, e.g. one feature of the app. The app declares its own values.
/// </summary>
public readonly record struct HotkeyScope(string Name);
