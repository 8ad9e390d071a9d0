using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Ralsaro.Services;

/// <summary>
/// Writes the processed voice into the virtual microphone driver's shared
/// capture section <c>Global\V3TVoiceChangerCapture</c>. The section is
/// 262208 bytes: a 64-byte header followed by a 256 KiB ring.
///
/// Header layout (DWORDs):
/// <code>
/// 0   writeOffset
/// 4   readOffset
/// 8   bufferSize     // 262144
/// 12  active
/// 16  sampleRate
/// 20  bitsPerSample  // 16
/// 24  channels       // 1
/// </code>
/// </summary>
public sealed partial class VirtualMicSink : IDisposable
{
    private const string SectionName = @"Global\V3TVoiceChangerCapture";

    private const int RingBufferSize = 262144;
    private const int HeaderSize = 64;
    private const int SectionSize = HeaderSize + RingBufferSize;   // 262208

    // Header field offsets, relative to the section base.
    private const int OffWriteOffset = 0;
    private const int OffReadOffset = 4;
    private const int OffBufferSize = 8;
    private const int OffActive = 12;
    private const int OffSampleRate = 16;
    private const int OffBitsPerSample = 20;
    private const int OffChannels = 24;

    private const int ExpectedChannels = 1;
    private const int ExpectedBitsPerSample = 16;
    private const int FrameBytes = sizeof(short);

    private readonly int _expectedSampleRate;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _accessor;
    private unsafe byte* _base;
    private unsafe byte* _ring;
    private bool _pointerAcquired;

    internal const int DefaultCushionMs = 60;

    private int _cushionMs = DefaultCushionMs;

    public VirtualMicSink(int expectedSampleRate)
    {
        _expectedSampleRate = expectedSampleRate;
    }

    /// <summary>
    /// How much buffered audio to keep ahead of the driver's read position.
    /// Negative values are clamped to zero.
    /// </summary>
    public int CushionMilliseconds
    {
        get => _cushionMs;
        set => _cushionMs = Math.Max(0, value);
    }

    public unsafe bool IsOpen => _base != null;

    /// <summary>Attaches to the driver's capture section.</summary>
    public unsafe VirtualMicOpenStatus TryOpen(out string? error)
    {
        error = null;
        // Calling again while open does nothing and reports success.
        if (IsOpen) return VirtualMicOpenStatus.Opened;

        try
        {
            _mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(
                SectionName,
                System.IO.MemoryMappedFiles.MemoryMappedFileRights.ReadWrite);

            _accessor = _mmf.CreateViewAccessor(0, SectionSize,
                System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite);

            byte* ptr = null;
            _accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            // Set right after acquiring, so every later failure path's Close() releases the
            // pointer.
            _pointerAcquired = true;

            _base = ptr;
            _ring = ptr + HeaderSize;

            // Checked before the format fields, because a different ring size means this header
            // layout cannot be relied on.
            uint bufferSize = *(uint*)(_base + OffBufferSize);
            if (bufferSize != RingBufferSize)
            {
                error = $"Unexpected ring size {bufferSize} (expected {RingBufferSize}).";
                Close();
                return VirtualMicOpenStatus.FormatMismatch;
            }

            uint driverRate = *(uint*)(_base + OffSampleRate);
            uint driverBits = *(uint*)(_base + OffBitsPerSample);
            uint driverChannels = *(uint*)(_base + OffChannels);

            if (driverRate != (uint)_expectedSampleRate ||
                driverBits != (uint)ExpectedBitsPerSample ||
                driverChannels != (uint)ExpectedChannels)
            {
                error = $"Driver streams {driverRate} Hz / {driverBits}-bit / {driverChannels} ch, but this app " +
                        $"writes {_expectedSampleRate} Hz / {ExpectedBitsPerSample}-bit / {ExpectedChannels} ch.";
                Close();
                return VirtualMicOpenStatus.FormatMismatch;
            }

            return VirtualMicOpenStatus.Opened;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing section, is reported as SectionUnavailable after
            // Close() undoes any partial setup.
            error = ex.Message;
            Close();
            return VirtualMicOpenStatus.SectionUnavailable;
        }
    }

    /// <summary>
    /// How much to queue ahead, in bytes: the configured cushion, capped just
    /// below the ring size and aligned to whole frames.
    /// </summary>
    private int ComputeCushionBytes()
    {
        // Long math keeps the product from overflowing int. Dividing by 1000 before multiplying by
        // FrameBytes keeps whole frames: 60 ms at 48000 Hz is 2880 frames, or 5760 bytes.
        long want = (long)_cushionMs * _expectedSampleRate / 1000 * FrameBytes;
        // The cushion never reaches the full ring; it stays at least one frame short of it.
        const int max = RingBufferSize - 2;
        if (want > max) want = max;
        // Rounds down to whole 16-bit frames, so the result stays frame-aligned even after
        // capping.
        return (int)(want - (want % FrameBytes));
    }

    /// <summary>
    /// Writes a mono 16-bit PCM block at the device sample rate. Returns the
    /// frames written.
    /// </summary>
    public int WriteMono16(ReadOnlySpan<short> mono)
    {
        if (!IsOpen || mono.Length == 0) return 0;
        // The ring works in bytes; dividing converts the count back to frames.
        return RingWrite(MemoryMarshal.AsBytes(mono)) / FrameBytes;
    }

    public void Dispose() => Close();
}
