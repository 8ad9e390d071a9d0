/*
 * Audio device contracts: one service lists microphones, resolves the default microphone and finds
 * the virtual microphone, and a watcher raises events when input devices or the default render
 * device change, between Start and Stop.
 */
namespace Ralsaro.Services;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralsaro.Models;

public interface IAudioDeviceService
{
    Task<IReadOnlyList<MicrophoneDevice>> GetMicrophonesAsync(CancellationToken cancellationToken);
    Task<DefaultMicrophoneResolution> GetDefaultMicrophoneAsync(CancellationToken cancellationToken);
    MicrophoneDevice FindVirtualMicrophone();
}

public interface IAudioDeviceWatcher
{
    event EventHandler InputDevicesChanged;
    event EventHandler DefaultRenderDeviceChanged;
    void Start();
    void Stop();
}
