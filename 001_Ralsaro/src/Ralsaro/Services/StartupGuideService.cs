using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// Shows the first-run guide once and remembers in the settings store that it did.
/// </summary>
public sealed class StartupGuideService : IStartupGuideService
{
    private const string GuideShownKey = "Onboarding.StartupGuideShown";

    private const string GuideTitle = "Welcome to Ralsaro";
    private const string GuideMessage =
        "1. Choose your microphone on the Voice Changer screen.\n" +
        "2. Pick a voice. A voice that is not on this PC yet is downloaded first.\n" +
        "3. In your chat or streaming app, select the virtual microphone as the input.\n" +
        "4. Play clips from the Soundboard, and set hotkeys in Settings.\n\n" +
        "Closing the window keeps Ralsaro running in the tray.";

    private readonly ISettingsStore _settings;
    private readonly IDialogService _dialogs;

    public StartupGuideService(ISettingsStore settings, IDialogService dialogs)
    {
        _settings = settings;
        _dialogs = dialogs;
    }

    public bool ShouldShow => _settings.ReadValue(GuideShownKey) is not true;

    public async Task ShowAsync(CancellationToken cancellationToken = default)
    {
        await _dialogs.AlertAsync(GuideMessage, GuideTitle, cancellationToken);
        _settings.SaveValue(GuideShownKey, true);
    }
}
