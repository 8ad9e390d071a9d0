/*
 * Contract for starting and stopping soundboard hotkey handling.
 */
namespace Ralsaro.Services;

public interface ISoundboardHotkeyService
{
    void Start();
    void Stop();
}
