/*
 * Turns a hotkey rejection into the message shown to the user.
 */
using XWinUI.Services;

namespace Ralsaro.ViewModels;

internal static class HotkeyCaptureMessages
{
    public static string For(HotkeyRejection rejection, HotkeyDefinition hotkey)
    {
        if (rejection != HotkeyRejection.NeedsModifier)
        {
            return "That key can't be used as a hotkey";
        }

        // For a NeedsModifier rejection, the text depends on whether Shift was held, so the user
        // learns that Shift alone does not count.
        return hotkey.Shift
            ? "That key needs Ctrl, Alt or Win — Shift isn't enough"
            : "That key needs Ctrl, Alt or Win";
    }
}
