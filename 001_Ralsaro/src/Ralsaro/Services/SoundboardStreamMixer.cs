using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Ralsaro.Models;

namespace Ralsaro.Services;

/// <summary>
/// <para>
/// Mixes soundboard clips into the outgoing voice stream.
/// </para>
/// <para>
/// Each clip is decoded with NAudio, first folded to mono and resampled to the engine rate, then cached for the
/// session and replayed from memory on every later press.
/// </para>
/// </summary>
public sealed class SoundboardStreamMixer : ISoundboardStreamMixer
{
    /// <summary>Stream mix canonical: mono float32 at 24 kHz, so the mix is a plain per-sample add.</summary>
    private const int EngineSampleRate = 24000;

    /// <summary>
    /// One playback of a sample array. The array is shared with the cache and with other playbacks
    /// of the same clip, and is only read. Position is the next sample to mix.
    /// </summary>
    private sealed class ActiveClip
    {
        /// <summary>
        /// Taken when the clip is queued. MixInto measures staleness from this value.
        /// </summary>
        public long EnqueuedAt { get; } = Environment.TickCount64;

        public ActiveClip(float[] samples, float gain)
        {
            Samples = samples;
            Gain = gain;
        }

        public float[] Samples { get; }
        public float Gain { get; }
        public int Position { get; set; }
    }

    /// <summary>
    /// LastWriteUtc lets a file that changed on disk be decoded again instead of replaying old
    /// samples.
    /// </summary>
    private sealed record CachedClip(DateTime LastWriteUtc, float[] Samples);

    private readonly ILogger<SoundboardStreamMixer> _logger;
    private readonly ISoundboardVolumeService _volumeService;
    private readonly ConcurrentDictionary<string, CachedClip> _cache = new();
    private readonly ConcurrentQueue<ActiveClip> _pending = new();
    /// <summary>
    /// Touched only inside MixInto, so only one thread at a time may call MixInto.
    /// </summary>
    private readonly List<ActiveClip> _active = new();
    /// <summary>
    /// Volatile because StopAll sets it from any thread while the mixing thread reads and clears
    /// it.
    /// </summary>
    private volatile bool _flushRequested;

    /// <summary>
    /// Creates a new mixer.
    /// </summary>
    /// <param name="logger">The logger used to record clip decode failures.</param>
    /// <param name="volumeService">The service that owns each clip's volume.</param>
    public SoundboardStreamMixer(ILogger<SoundboardStreamMixer> logger, ISoundboardVolumeService volumeService)
    {
        _logger = logger;
        _volumeService = volumeService;
    }

    /// <summary>
    /// Converts a 0..100 volume to the linear gain factor the mixer applies.
    /// </summary>
    /// <param name="percent">The volume percentage to convert.</param>
    /// <returns>The linear gain factor for the value.</returns>
    private static float PercentToLinear(double percent)
    {
        // 100 maps to 1.0 and 50 maps to 0.5. There is no clamp here.
        return (float)(percent / 100.0);
    }

    /// <summary>
    /// Any thread, instant for a cache hit. Shares one gain for the whole clip, decided here: consecutive
    /// blocks could otherwise mix at different levels if a setting changed mid-clip.
    /// </summary>
    /// <param name="clip">The soundboard clip to trigger.</param>
    public void Trigger(SoundboardClip clip)
    {
        if (clip is null)
        {
            return;
        }

        float gain = PercentToLinear(_volumeService.GetVolume(clip.Id));
        // Zero and negative gains both skip the clip.
        if (gain <= 0f)
        {
            return; // muted: skip decode and mix entirely, the audible result is identical
        }

        string path = Path.Combine(AppContext.BaseDirectory, clip.FilePath);
        // A cache hit needs an unchanged file timestamp. Any difference leads to a fresh decode.
        if (_cache.TryGetValue(path, out CachedClip? cached) && cached.LastWriteUtc == File.GetLastWriteTimeUtc(path))
        {
            _pending.Enqueue(new ActiveClip(cached.Samples, gain));
            return;
        }

        // Not awaited. TriggerAsync catches and logs its own failures. Two presses before the
        // first decode finishes each decode the file separately.
        _ = TriggerAsync(clip, path, gain);
    }

    /// <summary>
    /// Decoding is a blocking streaming pull and the samples are a cache value shared by every later trigger, so
    /// it runs on the thread pool.
    /// </summary>
    /// <param name="clip">The clip whose samples are needed. Used for error reporting only.</param>
    /// <param name="path">The resolved file path, which keys the cache.</param>
    /// <param name="gain">The gain captured at press time.</param>
    private async Task TriggerAsync(SoundboardClip clip, string path, float gain)
    {
        try
        {
            // Read before decoding, so a file rewritten during the decode is stored with the older
            // stamp and decoded again on the next press.
            DateTime lastWriteUtc = File.GetLastWriteTimeUtc(path);
            float[] samples = await Task.Run(() => Decode(path)).ConfigureAwait(false);
            // An empty result is not cached, so the next press tries the decode again.
            if (samples.Length == 0)
            {
                return;
            }

            _cache[path] = new CachedClip(lastWriteUtc, samples);
            _pending.Enqueue(new ActiveClip(samples, gain));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to decode soundboard clip {ClipId}", clip.Id);
        }
    }

    private static float[] Decode(string path)
    {
        using MediaFoundationReader source = new(path);
        ISampleProvider provider = source.ToSampleProvider();

        // Folding first means the resampler works on one channel only.
        if (provider.WaveFormat.Channels > 1)
        {
            provider = new MonoFoldSampleProvider(provider);
        }

        if (provider.WaveFormat.SampleRate != EngineSampleRate)
        {
            provider = new WdlResamplingSampleProvider(provider, EngineSampleRate);
        }

        // 4 s * 24000 Hz = 96000 samples.
        List<float> samples = new(96000); // 4 s at the engine rate seeds the list
        float[] block = new float[16384];
        int read;
        while ((read = provider.Read(block)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                samples.Add(block[i]);
            }
        }

        return samples.ToArray();
    }

    /// <summary>
    /// How long a triggered clip may wait in the queue before it is dropped as stale.
    /// </summary>
    private const long PendingLifetimeMs = 500;

    /// <summary>
    /// Mixes the queued clips into the given buffer and returns how many were mixed.
    /// </summary>
    /// <param name="buffer">The destination buffer; it is cleared before mixing.</param>
    /// <param name="count">The number of samples to mix.</param>
    /// <returns>The number of clips that were mixed into the buffer.</returns>
    public int MixInto(float[] buffer, int count)
    {
        // The flush also discards clips triggered between StopAll and this mix.
        if (_flushRequested)
        {
            _flushRequested = false;
            _active.Clear();
            while (_pending.TryDequeue(out _))
            {
            }
        }

        while (_pending.TryDequeue(out ActiveClip? clip))
        {
            // A clip that waited too long describes an outdated moment and is dropped.
            if (Environment.TickCount64 - clip.EnqueuedAt <= PendingLifetimeMs)
            {
                _active.Add(clip);
            }
        }

        // Clips that finish within this block still count as mixed.
        int mixed = _active.Count;
        if (mixed == 0)
        {
            // When nothing plays, the buffer is left untouched rather than cleared, so callers
            // must rely on the 0 result.
            return 0;
        }

        Array.Clear(buffer, 0, count);
        // Walking backwards keeps RemoveAt from skipping the next clip.
        for (int c = _active.Count - 1; c >= 0; c--)
        {
            ActiveClip clip = _active[c];
            float[] samples = clip.Samples;
            float gain = clip.Gain;
            // A clip shorter than count adds only its remaining samples. The rest of the buffer
            // keeps the zeros from the clear.
            int remaining = Math.Min(count, samples.Length - clip.Position);
            int source = clip.Position;
            for (int i = 0; i < remaining; i++)
            {
                buffer[i] += samples[source + i] * gain;
            }

            clip.Position += remaining;
            if (clip.Position >= samples.Length)
            {
                _active.RemoveAt(c);
            }
        }

        return mixed;
    }

    /// <summary>
    /// Drops every queued and playing clip at the next mix.
    /// </summary>
    public void StopAll()
    {
        _flushRequested = true;
    }

    /// <summary>
    /// Averages the channels of an interleaved source into a mono stream at the same sample rate.
    /// </summary>
    private sealed class MonoFoldSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private float[] _interleaved = [];

        public MonoFoldSampleProvider(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer)
        {
            // One output frame needs one sample per channel. The scratch only grows and is reused
            // across reads.
            int needed = buffer.Length * _channels;
            if (_interleaved.Length < needed)
            {
                _interleaved = new float[needed];
            }

            // A partial frame at the end of a read is dropped. For example, 5 floats at 2 channels
            // give 2 frames.
            int frames = _source.Read(_interleaved.AsSpan(0, needed)) / _channels;
            float scale = 1f / _channels;
            for (int frame = 0; frame < frames; frame++)
            {
                float sum = 0f;
                int offset = frame * _channels;
                for (int channel = 0; channel < _channels; channel++)
                {
                    sum += _interleaved[offset + channel];
                }

                buffer[frame] = sum * scale;
            }

            return frames;
        }
    }
}
