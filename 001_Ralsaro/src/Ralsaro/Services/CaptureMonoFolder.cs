using System.Buffers;
using System.Runtime.InteropServices;

namespace Ralsaro.Services;

/// <summary>
/// Folds an interleaved capture buffer to mono on a device callback thread and leases the result from a pool, so
/// a callback does not allocate one managed array per call.
/// </summary>
/// <remarks>
/// <para>
/// Not thread-safe: one instance belongs to one device and is touched only from its callback thread.
/// </para>
/// </remarks>
internal sealed class CaptureMonoFolder
{
    /// <summary>
    /// Channels joining the average: a channel whose held peak reaches 10% of the loudest one.
    /// </summary>
    private const float ActiveChannelFloor = 0.1f;

    /// <summary>
    /// A channel whose held peak falls below 5% of the loudest one leaves the average again.
    /// </summary>
    /// <remarks>
    /// The gap to <see cref="ActiveChannelFloor"/> is the hysteresis: a channel's peak holder decays continuously,
    /// so a single exit threshold would exclude a quiet-but-connected channel and let it rejoin a beat later.
    /// </remarks>
    private const float ActiveChannelExitFloor = 0.05f;

    /// <summary>
    /// Time constant of the exponential decay of each channel's held peak.
    /// </summary>
    private const double ChannelPeakReleaseMs = 300;

    /// <summary>
    /// Largest channel count the peak scratch covers on the stack. Beyond it the fold falls back to the plain
    /// average of every channel.
    /// </summary>
    private const int MaxFoldChannels = 128;

    /// <summary>
    /// The channel count that _channelPeaks and _channelActive were sized for. UpdateActiveMask
    /// compares a block's channel count against it and calls Reset on a mismatch, so the arrays
    /// always match the count being indexed.
    /// </summary>
    private int _foldChannels;
    private float[] _channelPeaks = [];
    private bool[] _channelActive = [];

    /// <summary>
    /// Start a new stream: a new device, format or mask. The channel count is part of the stream identity, so a
    /// peak holder decayed across a reconfiguration could exclude a channel that has never been seen.
    /// </summary>
    public void Reset(int channels)
    {
        _foldChannels = channels;
        if (channels is > 0 and <= MaxFoldChannels)
        {
            _channelPeaks = new float[channels];

            // Every channel starts active, so until a block has been measured the fold is the plain average.
            _channelActive = new bool[channels];
            Array.Fill(_channelActive, true);
        }
        else
        {
            _channelPeaks = [];
            _channelActive = [];
        }
    }

    /// <summary>
    /// Reinterprets the bytes as interleaved float32 and folds them to mono into a pooled array. The caller must
    /// copy or consume the result before the next call.
    /// </summary>
    public int FoldFloat32(ReadOnlySpan<byte> bytes, int channels, int sampleRate, ref float[] mono)
    {
        if (channels <= 0)
        {
            return 0;
        }

        ReadOnlySpan<float> source = MemoryMarshal.Cast<byte, float>(bytes);
        // A trailing partial frame is dropped. For example, 7 floats at 2 channels give 3 frames,
        // and the seventh sample is ignored. Bytes that do not make up a whole float are already
        // dropped by the cast.
        int frames = source.Length / channels;
        if (frames <= 0)
        {
            return 0;
        }

        // Rent can return an array longer than requested, so only the first frames entries are
        // written. The return value, not mono.Length, gives the valid length.
        mono = ArrayPool<float>.Shared.Rent(frames);
        if (channels == 1)
        {
            source[..frames].CopyTo(mono);
            return frames;
        }

        bool[]? active = null;
        int activeCount = channels;
        // Above MaxFoldChannels, active stays null and activeCount stays at channels, so every
        // channel is averaged. This also keeps the stackalloc at or below 128 floats.
        if (channels <= MaxFoldChannels)
        {
            Span<float> peaks = stackalloc float[channels];
            MeasurePeaksFloat(source, frames, channels, peaks);
            activeCount = UpdateActiveMask(peaks, frames, sampleRate);
            // Read only after UpdateActiveMask, because that call may have replaced _channelActive
            // through Reset.
            active = _channelActive;
        }

        for (int frame = 0, offset = 0; frame < frames; frame++, offset += channels)
        {
            float sum = 0f;
            for (int channel = 0; channel < channels; channel++)
            {
                if (active is null || active[channel])
                {
                    sum += source[offset + channel];
                }
            }

            // For finite samples every held peak is at least 0. When all channels are silent,
            // loudest is 0, every channel meets the enter level and all of them are active, so
            // activeCount is at least 1.
            mono[frame] = sum / activeCount;
        }

        return frames;
    }

    /// <summary>
    /// Reinterprets the bytes as interleaved int16 and folds them to mono floats into a pooled array. The caller
    /// must copy or consume the result before the next call.
    /// </summary>
    public int FoldPcm16(ReadOnlySpan<byte> bytes, int channels, int sampleRate, ref float[] mono)
    {
        if (channels <= 0)
        {
            return 0;
        }

        ReadOnlySpan<short> source = MemoryMarshal.Cast<byte, short>(bytes);
        int frames = source.Length / channels;
        if (frames <= 0)
        {
            return 0;
        }

        mono = ArrayPool<float>.Shared.Rent(frames);
        if (channels == 1)
        {
            for (int i = 0; i < frames; i++)
            {
                // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just below 1.
                mono[i] = source[i] / 32768f;
            }

            return frames;
        }

        bool[]? active = null;
        int activeCount = channels;
        if (channels <= MaxFoldChannels)
        {
            Span<float> peaks = stackalloc float[channels];
            MeasurePeaksPcm16(source, frames, channels, peaks);
            activeCount = UpdateActiveMask(peaks, frames, sampleRate);
            active = _channelActive;
        }

        for (int frame = 0, offset = 0; frame < frames; frame++, offset += channels)
        {
            // An int holds this sum without overflow: even 128 channels at -32768 only reach
            // -4,194,304.
            int sum = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                if (active is null || active[channel])
                {
                    sum += source[offset + channel];
                }
            }

            // Full scale on every active channel maps to -1. For example, two active channels at
            // 16384 give 32768 / (2 * 32768) = 0.5.
            mono[frame] = sum / (activeCount * 32768f);
        }

        return frames;
    }

    /// <summary>
    /// Writes half of each channel's peak-to-peak swing in the block to <paramref name="peaks"/>.
    /// </summary>
    private static void MeasurePeaksFloat(ReadOnlySpan<float> samples, int frames, int channels, Span<float> peaks)
    {
        Span<float> min = stackalloc float[channels];
        Span<float> max = stackalloc float[channels];
        // Callers guarantee frames > 0, so every channel sees at least one sample and overwrites
        // both sentinels.
        min.Fill(float.MaxValue);
        max.Fill(float.MinValue);

        for (int frame = 0, offset = 0; frame < frames; frame++, offset += channels)
        {
            for (int channel = 0; channel < channels; channel++)
            {
                float sample = samples[offset + channel];
                if (sample < min[channel])
                {
                    min[channel] = sample;
                }

                if (sample > max[channel])
                {
                    max[channel] = sample;
                }
            }
        }

        for (int channel = 0; channel < channels; channel++)
        {
            // Half the swing ignores a DC offset. For example, samples ranging from 0.2 to 0.6
            // give a peak of 0.2.
            peaks[channel] = (max[channel] - min[channel]) * 0.5f;
        }
    }

    /// <summary>
    /// Writes half of each channel's peak-to-peak swing in the block, scaled to full scale 1, to
    /// <paramref name="peaks"/>.
    /// </summary>
    private static void MeasurePeaksPcm16(ReadOnlySpan<short> samples, int frames, int channels, Span<float> peaks)
    {
        Span<int> min = stackalloc int[channels];
        Span<int> max = stackalloc int[channels];
        min.Fill(int.MaxValue);
        max.Fill(int.MinValue);

        for (int frame = 0, offset = 0; frame < frames; frame++, offset += channels)
        {
            for (int channel = 0; channel < channels; channel++)
            {
                int sample = samples[offset + channel];
                if (sample < min[channel])
                {
                    min[channel] = sample;
                }

                if (sample > max[channel])
                {
                    max[channel] = sample;
                }
            }
        }

        for (int channel = 0; channel < channels; channel++)
        {
            // Dividing by 65536 is half the swing over 32768. The range -32768..32767 gives about
            // 1.0.
            peaks[channel] = (max[channel] - min[channel]) / 65536f;
        }
    }

    /// <summary>
    /// Updates each channel's decaying peak holder and its active flag, and returns how many channels are active.
    /// </summary>
    private int UpdateActiveMask(ReadOnlySpan<float> rawPeaks, int frames, int sampleRate)
    {
        int channels = rawPeaks.Length;
        if (_foldChannels != channels)
        {
            Reset(channels);
        }

        float[] held = _channelPeaks;
        bool[] active = _channelActive;
        // For example, 480 frames at 48000 Hz are 10 ms, giving exp(-10 / 300) ≈ 0.967 per block.
        // A non-positive rate gives 0, so the held peak is just this block's peak.
        float decay = sampleRate > 0
            ? (float)Math.Exp(-(frames * 1000.0 / sampleRate) / ChannelPeakReleaseMs)
            : 0f;

        float loudest = 0f;
        for (int channel = 0; channel < channels; channel++)
        {
            // A louder block takes over at once, and a quieter one lets the held value fall only
            // at the decay rate.
            float peak = Math.Max(rawPeaks[channel], held[channel] * decay);
            held[channel] = peak;
            if (peak > loudest)
            {
                loudest = peak;
            }
        }

        float enterLevel = loudest * ActiveChannelFloor;
        float exitLevel = loudest * ActiveChannelExitFloor;
        int activeCount = 0;
        for (int channel = 0; channel < channels; channel++)
        {
            // A held peak between the exit and enter levels keeps the flag it already had.
            if (held[channel] >= enterLevel)
            {
                active[channel] = true;
            }
            else if (held[channel] < exitLevel)
            {
                active[channel] = false;
            }

            if (active[channel])
            {
                activeCount++;
            }
        }

        return activeCount;
    }
}
