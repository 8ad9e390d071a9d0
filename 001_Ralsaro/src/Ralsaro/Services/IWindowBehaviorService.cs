namespace Ralsaro.Services;

public interface IWindowBehaviorService
{
    /// <summary>
    /// Settable at run time, so the tray choice can change without a restart.
    /// </summary>
    bool CloseToTray { get; set; }
}
