using NAudio.Dsp;

namespace Ralsaro.Services;

/// <summary>
/// Resamples one mono block per device callback without allocating: floats in, floats out, into a buffer the device
/// callback owns. Not thread-safe: one instance belongs to one callback thread.
/// </summary>
internal sealed class MonoResampler
{
    private readonly WdlResampler _wdl = new();

    public MonoResampler()
    {
        // Sinc interpolation with 64 taps and 32 interpolation steps, behind two filter stages.
        _wdl.SetMode(true, 2, true, 64, 32);
        _wdl.SetFilterParms();
        _wdl.SetFeedMode(true);                 // push model: we always have exactly the samples a callback gave us
    }

    public void Reset(int sourceRate, int targetRate)
    {
        // A non-positive source rate is treated as a pass-through at the target rate.
        _wdl.SetRates(sourceRate <= 0 ? targetRate : sourceRate, targetRate);
        // Clears the filter history, so the tail of the previous stream does not leak into the new
        // one.
        _wdl.Reset(0);
    }

    public int Process(ReadOnlySpan<float> src, int count, float[] dst)
    {
        // The resampler reports how many input samples it can take this call. Any input beyond
        // that count is not fed.
        int available = _wdl.ResamplePrepare(count, 1, out Span<float> resampleBuffer);

        int fed = Math.Min(count, Math.Min(available, resampleBuffer.Length));
        src[..fed].CopyTo(resampleBuffer);
        // Output is capped at dst.Length. The return value is the number of samples written.
        return _wdl.ResampleOut(dst, fed, dst.Length, 1);
    }
}
