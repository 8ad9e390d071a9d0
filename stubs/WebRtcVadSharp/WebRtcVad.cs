// Stand-in for WebRtcVadSharp (WebRtcVad and its enums), which is not served here.
// The native WebRTC VAD is replaced by an energy detector: a frame has speech when its RMS level
// reaches the threshold of the operating mode (a more aggressive mode needs a louder frame).
namespace WebRtcVadSharp;

public enum SampleRate
{
    Is8kHz = 8000,
    Is16kHz = 16000,
    Is32kHz = 32000,
    Is48kHz = 48000,
}

public enum FrameLength
{
    Is10ms = 10,
    Is20ms = 20,
    Is30ms = 30,
}

public enum OperatingMode
{
    HighQuality = 0,
    LowBitrate = 1,
    Aggressive = 2,
    VeryAggressive = 3,
}

public sealed class WebRtcVad : IDisposable
{
    // RMS level in dBFS a frame must reach to count as speech, indexed by OperatingMode.
    private static readonly double[] ThresholdDbfs = [-55.0, -50.0, -45.0, -40.0];

    private bool _disposed;

    public SampleRate SampleRate { get; set; } = SampleRate.Is16kHz;
    public FrameLength FrameLength { get; set; } = FrameLength.Is30ms;
    public OperatingMode OperatingMode { get; set; } = OperatingMode.HighQuality;

    /// <summary>Whether the first <paramref name="frameLength"/> of 16-bit mono PCM in <paramref name="audioFrame"/> holds speech.</summary>
    public bool HasSpeech(short[] audioFrame, SampleRate sampleRate, FrameLength frameLength)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        int samples = (int)sampleRate * (int)frameLength / 1000;
        if (audioFrame.Length < samples)
            throw new ArgumentException($"The frame holds {audioFrame.Length} samples; {samples} are needed.", nameof(audioFrame));

        // Remove the DC offset so a biased but silent input does not count as energy.
        double mean = 0;
        for (int i = 0; i < samples; i++) mean += audioFrame[i];
        mean /= samples;

        double sumSquares = 0;
        for (int i = 0; i < samples; i++)
        {
            double s = audioFrame[i] - mean;
            sumSquares += s * s;
        }

        double rms = Math.Sqrt(sumSquares / samples) / 32768.0;
        double dbfs = rms > 0 ? 20 * Math.Log10(rms) : double.NegativeInfinity;
        return dbfs >= ThresholdDbfs[(int)OperatingMode];
    }

    public void Dispose() => _disposed = true;
}
