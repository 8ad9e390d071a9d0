/*
 * Contracts for managing voice models by id (install state, path, size, removal, downloads and
 * cleanup), for detecting speech in 90 ms blocks of 16-bit mono PCM with a speech frame count, and
 * for choosing a latency mode with a suppressible low-latency warning.
 */
namespace Ralsaro.Services;

using System;
using Ralsaro.Models;

public interface IVoiceModelStoreService
{
    event EventHandler<VoiceModelStatus> StatusChanged;
    bool IsInstalled(string modelId);
    string ResolveModelPath(string modelId);
    VoiceModelStatus GetStatus(string modelId);
    long GetDownloadedSize(string modelId);
    bool TryRemove(string modelId);
    void StartDownload(VoiceProfile voice);
    void SweepPartials();
    void Shutdown();
}

public interface IVoiceActivityDetector
{
    bool IsSpeech90Ms(short[] pcm16Mono90Ms, out int speechFrames);
}

public interface IVoiceLatencyModeService
{
    VoiceLatencyMode Mode { get; set; }
    bool IsLowLatencyWarningSuppressed { get; set; }
}
