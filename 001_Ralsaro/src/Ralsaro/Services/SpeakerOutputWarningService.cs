using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// Implementation of <see cref="ISpeakerOutputWarningService"/>: keeps whether the speaker output warning is
/// suppressed in the app's settings store.
/// </summary>
public sealed class SpeakerOutputWarningService : ISpeakerOutputWarningService
{
    private const string WarningSuppressedKey = "Voice.SpeakerOutputWarningSuppressed";

    private readonly ISettingsStore _settings;

    public SpeakerOutputWarningService(ISettingsStore settings)
    {
        _settings = settings;
    }

    /// <inheritdoc />
    public bool IsWarningSuppressed
    {
        // A missing or non-bool stored value reads as false, so the warning shows until it is
        // explicitly suppressed.
        get => _settings.ReadValue(WarningSuppressedKey) as bool? ?? false;
        set => _settings.SaveValue(WarningSuppressedKey, value);
    }
}
