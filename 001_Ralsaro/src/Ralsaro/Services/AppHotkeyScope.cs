using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// The app's hotkey scopes. The names are saved with each binding, so they must not change.
/// </summary>
public static class AppHotkeyScope
{
    /// <summary>Targets are voice profile IDs; a press selects the voice.</summary>
    public static readonly HotkeyScope Voice = new("voice");

    /// <summary>Targets are soundboard clip IDs; a press plays the clip.</summary>
    public static readonly HotkeyScope Soundboard = new("soundboard");
}
