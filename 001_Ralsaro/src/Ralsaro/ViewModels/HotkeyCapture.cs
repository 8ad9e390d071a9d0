using XWinUI.Controls;
using XWinUI.Services;

namespace Ralsaro.ViewModels;

/// <summary>
/// The capture loop the voice and soundboard screens share: listens for the next combo, shows why a
/// combo can't be used, and asks before taking one that another target owns.
/// </summary>
internal static class HotkeyCapture
{
    /// <summary>
    /// Returns the accepted combo, or null when the user cancels (Esc, or Cancel in the prompt).
    /// </summary>
    /// <param name="targetNoun">What the combo is for in the prompt: "voice" or "sound".</param>
    /// <param name="describeOwner">Names the target that owns a combo already.</param>
    /// <param name="showMessage">Shows (or, with null, clears) why the last combo was refused.</param>
    public static async Task<HotkeyDefinition?> NextAsync(
        IGlobalHotkeyService globalHotkeyService,
        IHotkeyRegistry hotkeyRegistry,
        IDialogService dialogService,
        HotkeyTarget target,
        string targetNoun,
        Func<HotkeyTarget, string> describeOwner,
        Action<string?> showMessage,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            var candidate = await globalHotkeyService
                .CaptureNextAsync(cancellationToken)
                .ConfigureAwait(true);

            if (HotkeyPolicy.IsCancel(candidate))
            {
                return null;
            }

            var rejection = HotkeyPolicy.Validate(candidate);
            if (rejection != HotkeyRejection.None)
            {
                showMessage(HotkeyCaptureMessages.For(rejection, candidate));
                continue;
            }

            showMessage(null);

            var owner = hotkeyRegistry.FindOwner(candidate);
            if (owner is not null && !owner.Equals(target))
            {
                var decision = await dialogService.ShowAsync(new DialogRequest(
                        $"\"{candidate.ToDisplayString()}\" is already assigned to " +
                        $"\"{describeOwner(owner.Value)}\". Override it for this {targetNoun}?",
                        "Hotkey in use",
                        DialogButtons.YesNoCancel,
                        DialogSeverity.Warning,
                        PrimaryText: "Override",
                        SecondaryText: "Press another key",
                        CancelText: "Cancel"),
                    cancellationToken)
                    .ConfigureAwait(true);

                if (decision.Result == DialogResult.Secondary)
                {
                    continue;
                }

                if (decision.Result != DialogResult.Primary)
                {
                    return null;
                }
            }

            return candidate;
        }
    }
}
