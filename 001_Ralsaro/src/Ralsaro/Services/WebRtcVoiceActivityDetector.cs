/*
 * Classifies a 90 ms window of 16 kHz mono PCM as speech or not by running the WebRTC voice
 * detector, in aggressive mode, on its three 30 ms frames. The window counts as speech when at
 * least two of the three frames contain speech.
 */
using WebRtcVadSharp;

namespace Ralsaro.Services;

public sealed class WebRtcVoiceActivityDetector : IVoiceActivityDetector, IDisposable
{
    private const int SampleRateHz = 16_000;
    /// <summary>
    /// 1440 samples are 90 ms at 16 kHz, which is three frames of 480 samples (30 ms each).
    /// </summary>
    private const int WindowSamples = 1_440;
    private const int FrameSamples = 480;
    private const int FrameCount = 3;
    private const int EnterSpeechMinFrames = 2;

    private readonly WebRtcVad _vad;
    private readonly short[] _frameBuffer = new short[FrameSamples];

    public WebRtcVoiceActivityDetector()
    {
        _vad = new WebRtcVad
        {
            SampleRate = (WebRtcVadSharp.SampleRate)SampleRateHz,
            FrameLength = WebRtcVadSharp.FrameLength.Is30ms,
            OperatingMode = WebRtcVadSharp.OperatingMode.Aggressive
        };
    }

    public bool IsSpeech90Ms(short[] pcm16Mono90Ms, out int speechFrames)
    {
        speechFrames = 0;

        // A null window, or one of the wrong length, is treated as speech, with speechFrames left
        // at 0.
        if (pcm16Mono90Ms is null || pcm16Mono90Ms.Length != WindowSamples)
            return true;

        for (int frameIndex = 0; frameIndex < FrameCount; frameIndex++)
        {
            int offset = frameIndex * FrameSamples;

            // Each frame is copied into one buffer that is reused across calls, because HasSpeech
            // takes a whole array.
            Array.Copy(pcm16Mono90Ms, offset, _frameBuffer, 0, FrameSamples);

            if (_vad.HasSpeech(_frameBuffer, (WebRtcVadSharp.SampleRate)SampleRateHz, WebRtcVadSharp.FrameLength.Is30ms))
                speechFrames++;
        }

        // For example, speech in frames 1 and 3 only gives 2, which counts as speech.
        return speechFrames >= EnterSpeechMinFrames;
    }

    public void Dispose() => _vad.Dispose();
}
