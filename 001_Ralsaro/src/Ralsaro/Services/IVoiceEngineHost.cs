/*
 * Contract for the voice engine host. It reports levels, whether capture is running, and faults
 * through events. It initializes asynchronously, loads and queries voice models by id, and starts
 * or stops capture on a given microphone. It takes live settings such as pitch, intonation, output
 * gain, formant, reverb, bypass and stream geometry. It goes live or stops live, and shuts down.
 */
namespace Ralsaro.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using Ralsaro.Models;

public interface IVoiceEngineHost
{
    MicrophoneDevice ActiveCaptureDevice { get; }
    event EventHandler<AudioLevels> LevelsChanged;
    event EventHandler<bool> CaptureRunningChanged;

    VoiceEngineFault Fault { get; }
    event EventHandler<VoiceEngineFault> FaultChanged;

    Task InitializeAsync(CancellationToken cancellationToken);
    bool IsModelReady(string modelId);
    bool IsModelInUse(string modelId);
    bool IsModelResident(string modelId);
    Task<bool> EnsureModelLoadedAsync(string modelId, CancellationToken cancellationToken);
    Task StartCaptureAsync(MicrophoneDevice device, CancellationToken cancellationToken);
    Task StopCaptureAsync();
    void SetTargetPitchHz(double hz);
    void SetIntonation(double intensity);
    void SetOutputGainDb(double decibels);
    void SetFormantSemitones(double semitones);
    void SetReverb(double amount);
    void SetBypass(bool bypassed);

    void SetStreamGeometry(EngineStreamGeometry geometry);

    float InputGain { get; set; }

    bool IsSpeakerOutputEnabled { get; set; }

    bool IsLive { get; }

    /// <summary>
    /// The outcome is a GoLiveResult, whose failure reasons are a missing driver, a virtual
    /// microphone that is not ready, or a driver format mismatch.
    /// </summary>
    Task<GoLiveResult> TryGoLiveAsync(CancellationToken cancellationToken);

    void StopLive();

    Task ShutdownAsync();
}
