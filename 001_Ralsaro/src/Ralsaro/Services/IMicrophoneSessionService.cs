/*
 * Extends the audio level source with the microphone in use and the input fallback state, each
 * with its own change event, plus async start and stop.
 */
namespace Ralsaro.Services;

using System.Threading;
using System.Threading.Tasks;
using Ralsaro.Models;

public interface IMicrophoneSessionService : IAudioLevelSource
{
    MicrophoneDevice ActiveDevice { get; }
    InputFallbackState FallbackState { get; }
    event System.EventHandler<MicrophoneDevice> ActiveDeviceChanged;
    event System.EventHandler<InputFallbackState> FallbackStateChanged;
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync();
}
