namespace Ralsaro.Services;

/// <summary>Receives the microphone session's mono capture blocks (input gain applied) at the device rate.</summary>
internal interface IMicrophoneSampleSink
{
    void WriteMicrophoneSamples(ReadOnlySpan<float> mono, int sampleRate);
}
