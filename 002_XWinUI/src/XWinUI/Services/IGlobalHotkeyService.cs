/*
 * Start/stop hotkey listener contract: Pressed reports chords, and CaptureNextAsync awaits the
 * next one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace XWinUI.Services;

public interface IGlobalHotkeyService
{
    event EventHandler<HotkeyDefinition> Pressed;

    void Start();

    void Stop();

    Task<HotkeyDefinition> CaptureNextAsync(CancellationToken cancellationToken);
}
