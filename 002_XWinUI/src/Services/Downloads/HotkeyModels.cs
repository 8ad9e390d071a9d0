namespace XWinUI.Services;

public enum HotkeyRejection
{
    None,
    Reserved,
    NeedsModifier,
}
