using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// Keeps the window's close behaviour in the settings store. Closing hides the window to the tray
/// unless the user turned that off.
/// </summary>
public sealed class WindowBehaviorService : IWindowBehaviorService
{
    private const string CloseToTrayKey = "Shell.CloseToTray";

    private readonly ISettingsStore _settings;

    public WindowBehaviorService(ISettingsStore settings)
    {
        _settings = settings;
    }

    public bool CloseToTray
    {
        get => _settings.ReadValue(CloseToTrayKey) is not false;

        set => _settings.SaveValue(CloseToTrayKey, value);
    }
}
