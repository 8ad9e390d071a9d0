namespace Ralsaro.Services;

/// <summary>
/// A fixed-capacity int16 ring buffer shared by a writer thread and a reader thread.
/// One lock covers write, read and both positions, so <see cref="ReadExact"/> is one atomic step rather than
/// peek-then-consume, and <see cref="Clear"/> is a guaranteed flush.
/// </summary>
internal sealed class PcmRing
{
    private readonly short[] _buffer;
    private int _read;
    /// <summary>
    /// Invariant: 0 &lt;= _count &lt;= capacity and 0 &lt;= _read &lt; capacity. The write position
    /// is always (_read + _count) % capacity.
    /// </summary>
    private int _count;
    private readonly object _sync = new();

    /// <summary>
    /// Creates a new ring with the given sample capacity. The capacity is floored at 1 so a zero- or
    /// negative-capacity call still yields a usable single-slot ring rather than a zero-length buffer.
    /// </summary>
    /// <param name="capacity">The maximum number of samples the ring can hold.</param>
    public PcmRing(int capacity)
    {
        _buffer = new short[Math.Max(1, capacity)];
    }

    /// <summary>
    /// Gets the current number of unread samples in the ring.
    /// </summary>
    public int Count
    {
        get { lock (_sync) return _count; }
    }

    /// <summary>
    /// Gets the ring's fixed sample capacity.
    /// </summary>
    public int Capacity => _buffer.Length;

    /// <summary>
    /// Discards every buffered sample and resets the ring to empty.
    /// </summary>
    public void Clear()
    {
        lock (_sync)
        {
            // Only the positions move. Old samples stay in _buffer, but they cannot be reached
            // once _count is 0.
            _read = 0;
            _count = 0;
        }
    }

    /// <summary>
    /// Appends the samples, dropping the oldest ones when the ring overflows, and returns how many samples were
    /// dropped.
    /// </summary>
    public int Write(ReadOnlySpan<short> source)
    {
        int discard;
        lock (_sync)
        {
            if (source.Length >= _buffer.Length)
            {
                // Too much to keep: only the surviving tail is written.
                int dropped = _count + (source.Length - _buffer.Length);
                source[(source.Length - _buffer.Length)..].CopyTo(_buffer);
                _read = 0;
                _count = _buffer.Length;
                discard = dropped;
            }
            else
            {
                // Make room by dropping the oldest samples.
                int evict = Math.Max(0, _count + source.Length - _buffer.Length);
                if (evict > 0)
                {
                    _read = (_read + evict) % _buffer.Length;
                    _count -= evict;
                }

                // The free space now provably holds everything.
                int writePos = (_read + _count) % _buffer.Length;
                // The first copy runs up to the end of the array, and the rest wraps to index 0.
                int first = Math.Min(source.Length, _buffer.Length - writePos);
                source[..first].CopyTo(_buffer.AsSpan(writePos));
                if (source.Length > first)
                {
                    source[first..].CopyTo(_buffer.AsSpan(0));
                }

                _count += source.Length;
                discard = evict;
            }
        }

        return discard;
    }

    /// <summary>
    /// Reads up to the destination's length and returns how many samples were read.
    /// </summary>
    public int Read(Span<short> destination)
    {
        lock (_sync)
        {
            return ReadLocked(destination);
        }
    }

    /// <summary>
    /// Fills the whole destination or takes nothing: peek-then-consume as one atomic step.
    /// </summary>
    public bool ReadExact(Span<short> destination)
    {
        lock (_sync)
        {
            // The short-circuit means nothing is consumed unless enough samples are buffered. An
            // empty destination returns true.
            return _count >= destination.Length && ReadLocked(destination) == destination.Length;
        }
    }

    private int ReadLocked(Span<short> destination)
    {
        int n = Math.Min(destination.Length, _count);
        if (n <= 0)
        {
            return 0;
        }

        int first = Math.Min(n, _buffer.Length - _read);
        _buffer.AsSpan(_read, first).CopyTo(destination);
        if (n > first)
        {
            _buffer.AsSpan(0, n - first).CopyTo(destination[first..]);
        }

        _read = (_read + n) % _buffer.Length;
        _count -= n;
        return n;
    }
}
