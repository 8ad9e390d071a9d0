/*
 * Persists the voice latency mode and a flag for suppressing the low-latency warning in the
 * settings store, reading both back from the store on each access instead of caching them.
 */
using Ralsaro.Models;
using XWinUI.Services;

namespace Ralsaro.Services;

public sealed class VoiceLatencyModeService : IVoiceLatencyModeService
{
    private const string ModeKey = "Voice.LatencyMode";
    private const string WarningSuppressedKey = "Voice.LowLatencyWarningSuppressed";

    private readonly ISettingsStore _settings;

    public VoiceLatencyModeService(ISettingsStore settings)
    {
        _settings = settings;
    }

    public VoiceLatencyMode Mode
    {
        // A missing, non-string or unparseable stored value reads as HighQuality.
        get => _settings.ReadValue(ModeKey) is string value
            && Enum.TryParse(value, out VoiceLatencyMode mode)
                ? mode
                : VoiceLatencyMode.HighQuality;

        set => _settings.SaveValue(ModeKey, value.ToString());
    }

    public bool IsLowLatencyWarningSuppressed
    {
        // Only a stored boolean true counts; a missing value or one of any other type reads as
        // false.
        get => _settings.ReadValue(WarningSuppressedKey) is true;

        set => _settings.SaveValue(WarningSuppressedKey, value);
    }
}
