namespace Ralsaro.Services;

/// <summary>
/// The ring half of <see cref="VirtualMicSink"/>: writing into the driver's ring and releasing the section.
/// </summary>
public sealed partial class VirtualMicSink
{
    // Set once this sink has raised the header's active flag, so Close lowers only a flag it raised.
    private bool _activated;

    /// <summary>
    /// Copies whole frames into the ring at the header's write offset and publishes the new write offset, keeping
    /// no more than the cushion queued ahead of the driver's read offset. Returns the bytes written.
    /// </summary>
    private unsafe int RingWrite(ReadOnlySpan<byte> data)
    {
        uint* writeField = (uint*)(_base + OffWriteOffset);
        uint* readField = (uint*)(_base + OffReadOffset);

        int write = (int)(Volatile.Read(ref *writeField) % RingBufferSize);
        int read = (int)(Volatile.Read(ref *readField) % RingBufferSize);
        int cushion = ComputeCushionBytes();

        int queued = (write - read + RingBufferSize) % RingBufferSize;
        if (queued > cushion)
        {
            // This sink never queues more than the cushion, so the reader has overtaken the writer:
            // start again right at the reader.
            write = read;
            queued = 0;
        }

        int count = Math.Min(data.Length, cushion - queued);
        count -= count % FrameBytes;
        if (count <= 0)
        {
            return 0;
        }

        int first = Math.Min(count, RingBufferSize - write);
        data[..first].CopyTo(new Span<byte>(_ring + write, first));
        if (count > first)
        {
            data[first..count].CopyTo(new Span<byte>(_ring, count - first));
        }

        // The samples are in place before the driver can see the new write offset.
        Volatile.Write(ref *writeField, (uint)((write + count) % RingBufferSize));

        if (!_activated)
        {
            Volatile.Write(ref *(uint*)(_base + OffActive), 1u);
            _activated = true;
        }

        return count;
    }

    /// <summary>
    /// Lowers the active flag this sink raised, then releases the view pointer, the view and the section.
    /// </summary>
    private unsafe void Close()
    {
        if (_base != null && _activated)
        {
            Volatile.Write(ref *(uint*)(_base + OffActive), 0u);
        }

        _activated = false;

        if (_pointerAcquired)
        {
            _accessor?.SafeMemoryMappedViewHandle.ReleasePointer();
            _pointerAcquired = false;
        }

        _base = null;
        _ring = null;

        _accessor?.Dispose();
        _accessor = null;

        _mmf?.Dispose();
        _mmf = null;
    }
}
