using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Ralsaro.Models;
using Ralsaro.Services;
using Xunit;

namespace Ralsaro.Tests;

/// <summary>
/// The voice engine host's paths that run without Windows or a model: the bypass conversion from the microphone
/// input to the output stage, go-live failures and a failed model load, plus the input/output rings, the
/// resampler and the pipeline diagnostics it is built from.
/// </summary>
public sealed class VoiceEngineTests
{
    private static readonly MicrophoneDevice Microphone = new("mic-1", "Microphone");

    [Fact]
    public async Task Bypass_TurnsMicrophoneBlocksIntoOutputWithGainAndSoundboardClip()
    {
        // A clip of 0.25 over the first 200 ms of output (4800 samples at 24 kHz).
        FakeSoundboardMixer mixer = new(clipSamples: 4800, level: 0.25f);
        using VoiceEngineHost host = NewHost(mixer: mixer);
        List<bool> running = [];
        host.CaptureRunningChanged += (_, isRunning) => running.Add(isRunning);
        List<float> output = [];
        TaskCompletionSource enough = new(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OutputBlockWritten += (block, count) =>
        {
            lock (output)
            {
                output.AddRange(block.AsSpan(0, count));
                if (output.Count >= 9600)
                {
                    enough.TrySetResult();
                }
            }
        };

        host.SetBypass(true);
        host.SetOutputGainDb(20.0 * Math.Log10(0.5));
        await host.StartCaptureAsync(Microphone, CancellationToken.None);

        // Half a second of a 300 Hz tone of amplitude 0.4 from a 48 kHz device, in 10 ms capture blocks.
        float[] tone = Tone(48000, 300, 0.4f, 24000);
        IMicrophoneSampleSink input = host;
        for (int i = 0; i < tone.Length; i += 480)
        {
            input.WriteMicrophoneSamples(tone.AsSpan(i, 480), 48000);
        }

        await enough.Task.WaitAsync(TimeSpan.FromSeconds(10));
        float[] y;
        lock (output)
        {
            y = output.ToArray();
        }

        // While the clip plays, it rides on the voice at half its level; after it ends the voice is alone, so the
        // mixer's stale scratch is not added again. Windows of 3600 samples hold whole periods (80 samples each).
        AssertTone(y.AsSpan(1200, 3600), expectedMean: 0.25f, expectedAmplitude: 0.2f);
        AssertTone(y.AsSpan(6000, 3600), expectedMean: 0f, expectedAmplitude: 0.2f);
        Assert.Equal([true], running);
    }

    [Fact]
    public async Task GoLive_FailsWithoutTheDriverEndpointOrItsSection()
    {
        FakeAudioDevices devices = new();
        using VoiceEngineHost host = NewHost(devices: devices);

        GoLiveResult missing = await host.TryGoLiveAsync(CancellationToken.None);

        // With the endpoint present, the driver's shared section still does not exist here.
        devices.VirtualMicrophone = new MicrophoneDevice("v3t", "V3T Virtual Microphone");
        GoLiveResult notReady = await host.TryGoLiveAsync(CancellationToken.None);

        Assert.Equal((false, GoLiveFailureReason.DriverMissing), (missing.Success, missing.Reason));
        Assert.Equal((false, GoLiveFailureReason.VirtualMicNotReady), (notReady.Success, notReady.Reason));
        Assert.False(host.IsLive);
    }

    [Fact]
    public async Task EnsureModelLoaded_ModelThatDoesNotLoad_ReturnsFalseAndHoldsNothing()
    {
        FakeModelStore store = new(Path.Combine(Path.GetTempPath(), $"ralsaro-{Guid.NewGuid():N}.model"));
        using VoiceEngineHost host = NewHost(store: store);
        List<bool> running = [];
        host.CaptureRunningChanged += (_, isRunning) => running.Add(isRunning);
        await host.StartCaptureAsync(Microphone, CancellationToken.None);

        bool loaded = await host.EnsureModelLoadedAsync("voice-a", CancellationToken.None);

        Assert.False(loaded);
        Assert.Equal(["voice-a"], store.Resolved);
        Assert.False(host.IsModelResident("voice-a"));
        Assert.False(host.IsModelInUse("voice-a"));
        Assert.Empty(running);
    }

    [Fact]
    public void PcmRing_WrapsAround_ReadsPartially_AndDropsTheOldest()
    {
        PcmRing ring = new(8);
        ring.Write(new short[] { 1, 2, 3, 4, 5, 6 });
        short[] four = new short[4];
        ring.Read(four);

        // 5 and 6 are left; five more wrap past the end of the buffer.
        Assert.Equal(0, ring.Write(new short[] { 7, 8, 9, 10, 11 }));

        // A short ring gives ReadExact nothing and Read what it has.
        short[] ten = new short[10];
        Assert.False(ring.ReadExact(ten));
        Assert.Equal(7, ring.Count);
        Assert.Equal(7, ring.Read(ten));
        Assert.Equal(new short[] { 5, 6, 7, 8, 9, 10, 11 }, ten[..7]);
        Assert.Equal(new short[] { 1, 2, 3, 4 }, four);

        // Overflow drops the oldest samples and reports how many.
        ring.Write(new short[] { 1, 2, 3, 4, 5, 6 });
        Assert.Equal(2, ring.Write(new short[] { 7, 8, 9, 10 }));
        short[] eight = new short[8];
        Assert.True(ring.ReadExact(eight));
        Assert.Equal(new short[] { 3, 4, 5, 6, 7, 8, 9, 10 }, eight);

        // A block longer than the ring keeps only its tail; everything else counts as dropped.
        ring.Write(new short[] { 1, 2, 3 });
        Assert.Equal(3 + 2, ring.Write(Enumerable.Range(1, 10).Select(i => (short)(i * 10)).ToArray()));
        Assert.Equal(8, ring.Read(eight));
        Assert.Equal(new short[] { 30, 40, 50, 60, 70, 80, 90, 100 }, eight);
    }

    [Fact]
    public void MonoResampler_FollowsRateChanges()
    {
        MonoResampler resampler = new();
        float[] dst = new float[1024];

        // One second from 48 kHz, then from 44.1 kHz, then at a non-positive rate (a pass-through), each to 16 kHz.
        resampler.Reset(48000, 16000);
        (int count48, float peak48) = Feed(resampler, Tone(48000, 1000, 0.5f, 48000), 480, dst);
        resampler.Reset(44100, 16000);
        (int count44, float peak44) = Feed(resampler, Tone(44100, 1000, 0.5f, 44100), 441, dst);
        resampler.Reset(0, 16000);
        (int count16, _) = Feed(resampler, Tone(16000, 1000, 0.5f, 16000), 160, dst);

        Assert.InRange(count48, 16000 - 64, 16000);
        Assert.InRange(count44, 16000 - 64, 16000);
        Assert.InRange(count16, 16000 - 64, 16000);
        Assert.InRange(peak48, 0.48f, 0.52f);
        Assert.InRange(peak44, 0.48f, 0.52f);
    }

    [Fact]
    public void Diagnostics_ReportsTimingAndDropsOfRecordedConversions()
    {
        ListLogger<VoicePipelineDiagnostics> logger = new();
        VoicePipelineDiagnostics diagnostics = new(logger);
        EngineStreamGeometry geometry = EngineStreamGeometry.For(VoiceLatencyMode.HighQuality);

        // 150 ms chunks: 29 converted in 30 % of their duration and one in 90 %, over the 85 % threshold.
        long chunkTicks = Stopwatch.Frequency * 150 / 1000;
        for (int i = 0; i < 29; i++)
        {
            diagnostics.RecordConversion(chunkTicks * 3 / 10, 2400, "voice-a", geometry);
        }

        diagnostics.RecordConversion(chunkTicks * 9 / 10, 2400, "voice-a", geometry);
        diagnostics.RecordConversion(chunkTicks, 0, "voice-a", geometry);
        diagnostics.NoteInputDrop(1600);
        diagnostics.NoteOutputDrop(2400);

        VoicePipelineSnapshot snapshot = diagnostics.Snapshot();
        Assert.Equal((30, 1), (snapshot.Chunks, snapshot.ChunksOverThreshold));
        Assert.Equal(0.32, snapshot.MeanRatio, 3);
        Assert.Equal(0.9, snapshot.MaxRatio, 3);
        Assert.Equal(4.5, snapshot.ConvertedSeconds, 6);
        Assert.Equal((1600, 2400), (snapshot.InputDroppedSamples, snapshot.OutputDroppedSamples));

        // One chunk in 30 over the threshold is within the 5 % a session may have; a second is not.
        diagnostics.Report();
        Assert.Contains(logger.Entries, e => e.Level == LogLevel.Warning && e.Message.Contains("100 ms before the engine, 100 ms before output"));
        Assert.Contains(logger.Entries, e => e.Level == LogLevel.Information && e.Message.Contains("1 of 30 chunks"));
        diagnostics.RecordConversion(chunkTicks * 9 / 10, 2400, "voice-a", geometry);
        diagnostics.Rollover();
        Assert.Contains(logger.Entries, e => e.Level == LogLevel.Warning && e.Message.Contains("2 of 31 chunks"));
        Assert.Equal(default, diagnostics.Snapshot());
    }

    private static VoiceEngineHost NewHost(
        FakeSoundboardMixer? mixer = null,
        FakeAudioDevices? devices = null,
        FakeModelStore? store = null)
        => new(
            NullLogger<VoiceEngineHost>.Instance,
            new SilentDetector(),
            store ?? new FakeModelStore(Path.Combine(Path.GetTempPath(), "none.model")),
            devices ?? new FakeAudioDevices(),
            new FakeAudioDevices(),
            mixer ?? new FakeSoundboardMixer(0, 0f));

    private static float[] Tone(int rate, double hz, float amplitude, int samples)
        => Enumerable.Range(0, samples).Select(i => amplitude * (float)Math.Sin(2 * Math.PI * hz * i / rate)).ToArray();

    private static (int Count, float Peak) Feed(MonoResampler resampler, float[] source, int block, float[] dst)
    {
        int total = 0;
        float peak = 0f;
        float[] chunk = new float[block];
        for (int i = 0; i + block <= source.Length; i += block)
        {
            Array.Copy(source, i, chunk, 0, block);
            int produced = resampler.Process(chunk, block, dst);
            total += produced;

            // Past the filter's start-up, the tone's level comes through.
            if (i > source.Length / 10)
            {
                peak = Math.Max(peak, dst.Take(produced).Select(Math.Abs).DefaultIfEmpty(0f).Max());
            }
        }

        return (total, peak);
    }

    private static void AssertTone(ReadOnlySpan<float> window, float expectedMean, float expectedAmplitude)
    {
        float sum = 0f;
        float min = float.MaxValue;
        float max = float.MinValue;
        foreach (float sample in window)
        {
            sum += sample;
            min = Math.Min(min, sample);
            max = Math.Max(max, sample);
        }

        Assert.InRange(sum / window.Length, expectedMean - 0.01f, expectedMean + 0.01f);
        Assert.InRange((max - min) / 2f, expectedAmplitude - 0.01f, expectedAmplitude + 0.01f);
    }

    /// <summary>Behaves as the real mixer's MixInto: clears and fills the buffer while a clip plays, else returns 0 and leaves it.</summary>
    private sealed class FakeSoundboardMixer(int clipSamples, float level) : ISoundboardStreamMixer
    {
        private int _remaining = clipSamples;

        public int MixInto(float[] buffer, int count)
        {
            if (_remaining <= 0)
            {
                return 0;
            }

            Array.Clear(buffer, 0, count);
            int n = Math.Min(count, _remaining);
            Array.Fill(buffer, level, 0, n);
            _remaining -= n;
            return 1;
        }

        public void Trigger(SoundboardClip clip) => throw new NotSupportedException();

        public void StopAll() => throw new NotSupportedException();
    }

    private sealed class FakeModelStore(string path) : IVoiceModelStoreService
    {
        public List<string> Resolved { get; } = [];

        public event EventHandler<VoiceModelStatus>? StatusChanged { add { } remove { } }

        public string ResolveModelPath(string modelId)
        {
            Resolved.Add(modelId);
            return path;
        }

        public bool IsInstalled(string modelId) => throw new NotSupportedException();

        public VoiceModelStatus GetStatus(string modelId) => throw new NotSupportedException();

        public long GetDownloadedSize(string modelId) => throw new NotSupportedException();

        public bool TryRemove(string modelId) => throw new NotSupportedException();

        public void StartDownload(VoiceProfile voice) => throw new NotSupportedException();

        public void SweepPartials() => throw new NotSupportedException();

        public void Shutdown() => throw new NotSupportedException();
    }

    private sealed class SilentDetector : IVoiceActivityDetector
    {
        public bool IsSpeech90Ms(short[] pcm16Mono90Ms, out int speechFrames)
        {
            speechFrames = 0;
            return false;
        }
    }
}
