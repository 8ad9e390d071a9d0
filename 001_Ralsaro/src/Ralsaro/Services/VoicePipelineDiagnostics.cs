using System.Diagnostics;
using BeatriceSharp;
using Microsoft.Extensions.Logging;
using Ralsaro.Models;

namespace Ralsaro.Services;

/// <summary>
/// Where conversion time goes while a voice session is live.
///
/// The conversion worker records the timing of each conversion, the two consumers count what
/// their rings discard, and a sliding window reports when conversion cannot keep up.
///
/// Concurrency: the conversion worker is the only writer of the stretch and window fields, and
/// the two consumers are the only writers of their drop fields.
/// </summary>
internal sealed class VoicePipelineDiagnostics
{
    // One inference must take no longer than the audio it produced, or the stream falls
    // behind; a chunk past this ratio counts as over the threshold.
    private const double FallingBehindRatio = 0.85;

    // The share of chunks over the threshold above which a session is reported as struggling.
    private const double StruggledChunkFraction = 0.05;

    // The falling-behind warning is judged over windows of this length, needs enough chunks
    // to be meaningful, and repeats at most once per repeat interval.
    private const int WindowSeconds = 10;
    private const int MinReportableChunks = 30;
    private const int RepeatLogSeconds = 60;

    private static readonly long WindowTicks = Stopwatch.Frequency * WindowSeconds;
    private static readonly long RepeatLogTicks = Stopwatch.Frequency * RepeatLogSeconds;

    private readonly ILogger _logger;

    // Stretch: everything since the last reset — the session verdict's numbers.
    private long _stretchElapsedTicks;
    private long _stretchAudioSamples;
    private long _stretchChunks;
    private long _stretchChunksOver;
    private long _inputDropped;
    private long _outputDropped;
    private double _stretchMaxRatio;

    // The sliding window the falling-behind warning is judged on.
    private long _windowStartTicks;
    private long _windowElapsedTicks;
    private long _windowAudioSamples;
    private int _windowChunks;
    private double _windowMaxRatio;

    // Attribution, written by the conversion worker with each recorded conversion.
    private string? _modelId;
    private EngineStreamGeometry? _geometry;

    private long _inputDropLastLogTicks;
    private long _outputDropLastLogTicks;
    private long _fallingBehindLastLogTicks;
    private int _windowsSinceLog;
    private int _breachedSinceLog;

    public VoicePipelineDiagnostics(ILogger logger)
    {
        _logger = logger;
        // The first window is timed from construction, so a slow start counts toward the first
        // window.
        _windowStartTicks = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Starts a fresh stretch, clearing every counter, the window and the log throttles.
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _stretchElapsedTicks, 0);
        Interlocked.Exchange(ref _stretchAudioSamples, 0);
        Interlocked.Exchange(ref _stretchChunks, 0);
        Interlocked.Exchange(ref _stretchChunksOver, 0);
        Interlocked.Exchange(ref _inputDropped, 0);
        Interlocked.Exchange(ref _outputDropped, 0);
        _stretchMaxRatio = 0;

        _windowStartTicks = Stopwatch.GetTimestamp();
        _windowElapsedTicks = 0;
        _windowAudioSamples = 0;
        _windowChunks = 0;
        _windowMaxRatio = 0;

        // A zero throttle timestamp means "never logged", so the first drop after a reset logs at
        // once.
        Volatile.Write(ref _inputDropLastLogTicks, 0);
        Volatile.Write(ref _outputDropLastLogTicks, 0);
        _fallingBehindLastLogTicks = 0;
        _windowsSinceLog = 0;
        _breachedSinceLog = 0;
    }

    /// <summary>
    /// Called on the conversion worker with the elapsed ticks of one conversion and the input
    /// audio it produced.
    /// </summary>
    public void RecordConversion(long elapsedTicks, int audioSamples, string modelId, EngineStreamGeometry geometry)
    {
        // Zero or negative samples would divide by zero below, so such calls change nothing and
        // never close a window.
        if (audioSamples <= 0)
            return;

        // Conversion seconds per second of audio produced. For example, 0.043 s to convert 0.05 s
        // of audio gives 0.86, which is over 0.85.
        double ratio = elapsedTicks / (double)Stopwatch.Frequency / (audioSamples / (double)BeatriceEngine.InputRate);

        _modelId = modelId;
        _geometry = geometry;

        Interlocked.Add(ref _stretchElapsedTicks, elapsedTicks);
        Interlocked.Add(ref _stretchAudioSamples, audioSamples);
        Interlocked.Increment(ref _stretchChunks);
        if (ratio > FallingBehindRatio)
            Interlocked.Increment(ref _stretchChunksOver);
        // Kept as a plain field rather than through Interlocked, unlike the counters above.
        if (ratio > _stretchMaxRatio)
            _stretchMaxRatio = ratio;

        _windowElapsedTicks += elapsedTicks;
        _windowAudioSamples += audioSamples;
        _windowChunks++;
        if (ratio > _windowMaxRatio)
            _windowMaxRatio = ratio;

        long now = Stopwatch.GetTimestamp();

        // A window closes only when a conversion arrives. If the worker stalls, the window runs
        // past WindowSeconds, and the warning still reports the constant as its length.
        if (now - _windowStartTicks >= WindowTicks)
            CloseWindow(now);
    }

    /// <summary>
    /// Input was discarded before reaching the engine.
    /// </summary>
    public void NoteInputDrop(int dropped) =>
        NoteDrop(ref _inputDropped, ref _inputDropLastLogTicks, dropped, "input", BeatriceEngine.InputRate);

    /// <summary>
    /// Output was discarded before reaching the audio device.
    /// </summary>
    public void NoteOutputDrop(int dropped) =>
        NoteDrop(ref _outputDropped, ref _outputDropLastLogTicks, dropped, "output", BeatriceEngine.OutputRate);

    /// <summary>
    /// The stretch's timing. The means are over <see cref="VoicePipelineSnapshot.ConvertedSeconds"/>
    /// of converted audio; the maximum is the worst single chunk of the same.
    /// </summary>
    public VoicePipelineSnapshot Snapshot()
    {
        long elapsedTicks = Interlocked.Read(ref _stretchElapsedTicks);
        long audioSamples = Interlocked.Read(ref _stretchAudioSamples);

        return new VoicePipelineSnapshot(
            MeanRatio: MeanRatio(elapsedTicks, audioSamples),
            MaxRatio: _stretchMaxRatio,
            Chunks: Interlocked.Read(ref _stretchChunks),
            ChunksOverThreshold: Interlocked.Read(ref _stretchChunksOver),
            ConvertedSeconds: audioSamples / (double)BeatriceEngine.InputRate,
            InputDroppedSamples: Interlocked.Read(ref _inputDropped),
            OutputDroppedSamples: Interlocked.Read(ref _outputDropped));
    }

    /// <summary>
    /// Logs the discarded audio and, when enough chunks were converted, the stretch's timing.
    /// </summary>
    public void Report()
    {
        VoicePipelineSnapshot snapshot = Snapshot();

        if (snapshot.InputDroppedSamples > 0 || snapshot.OutputDroppedSamples > 0)
        {
            _logger.LogWarning(
                "Voice pipeline discarded audio: {InputMs} ms before the engine, {OutputMs} ms before output.",
                snapshot.InputDroppedSamples * 1000 / BeatriceEngine.InputRate,
                snapshot.OutputDroppedSamples * 1000 / BeatriceEngine.OutputRate);
        }

        // Discarded audio is logged above even for short stretches. Timing needs at least
        // MinReportableChunks chunks.
        if (snapshot.Chunks < MinReportableChunks)
            return;

        // The fraction test is strict. With 100 chunks, 6 over the threshold is a struggle, but
        // exactly 5 is not.
        bool struggled = snapshot.MeanRatio > FallingBehindRatio
            || snapshot.ChunksOverThreshold > snapshot.Chunks * StruggledChunkFraction;

        // The order must match the placeholders in both templates below, because one array serves
        // both log levels.
        object[] arguments =
        [
            snapshot.MeanRatio,
            snapshot.MaxRatio,
            snapshot.ChunksOverThreshold,
            snapshot.Chunks,
            FallingBehindRatio,
            snapshot.ConvertedSeconds / 60.0,
            _modelId,
            _geometry?.ChunkMs ?? 0
        ];

        if (struggled)
        {
            _logger.LogWarning(
                "Voice conversion timing: realtime factor mean {Mean:F2}, max {Max:F2}, " +
                "{Over} of {Chunks} chunks above {Threshold:F2}, over {Minutes:F1} min of converted " +
                "audio (voice '{ModelId}', chunk {Chunk} ms).",
                arguments);
        }
        else
        {
            _logger.LogInformation(
                "Voice conversion timing: realtime factor mean {Mean:F2}, max {Max:F2}, " +
                "{Over} of {Chunks} chunks above {Threshold:F2}, over {Minutes:F1} min of converted " +
                "audio (voice '{ModelId}', chunk {Chunk} ms).",
                arguments);
        }
    }

    /// <summary>
    /// Reports the numbers gathered so far, then starts measuring again.
    /// </summary>
    public void Rollover()
    {
        // Report must run before Reset, or it would log the cleared counters.
        Report();
        Reset();
    }

    /// <summary>
    /// Closes a window once it has elapsed. The warning runs here, not only at session end, so
    /// a voice that degrades during a session is reported while it happens.
    /// </summary>
    private void CloseWindow(long now)
    {
        // Windows with too few chunks are dropped without counting toward the Windows total.
        if (_windowChunks >= MinReportableChunks)
        {
            _windowsSinceLog++;

            double meanRatio = MeanRatio(_windowElapsedTicks, _windowAudioSamples);

            if (meanRatio > FallingBehindRatio)
            {
                _breachedSinceLog++;

                // The first breach after a reset logs immediately. Later breaches are folded into
                // the counts until the repeat interval has passed.
                if (_fallingBehindLastLogTicks == 0 || now - _fallingBehindLastLogTicks >= RepeatLogTicks)
                {
                    _logger.LogWarning(
                        "Voice conversion is falling behind: realtime factor mean {Mean:F2} / max {Max:F2} " +
                        "over {Window} s (voice '{ModelId}', chunk {Chunk} ms, hop {Hop} ms, {Cores} cores; " +
                        "{InputMs} ms discarded before the engine so far; {Breached} of {Windows} windows " +
                        "behind since the last report).",
                        meanRatio,
                        _windowMaxRatio,
                        WindowSeconds,
                        _modelId,
                        _geometry?.ChunkMs ?? 0,
                        _geometry?.HopMs ?? 0,
                        Environment.ProcessorCount,
                        Interlocked.Read(ref _inputDropped) * 1000 / BeatriceEngine.InputRate,
                        _breachedSinceLog,
                        _windowsSinceLog);

                    _fallingBehindLastLogTicks = now;
                    // These counts reset only when a warning is written, so "since the last
                    // report" covers the windows whose warning was suppressed.
                    _windowsSinceLog = 0;
                    _breachedSinceLog = 0;
                }
            }
        }

        _windowStartTicks = now;
        _windowElapsedTicks = 0;
        _windowAudioSamples = 0;
        _windowChunks = 0;
        _windowMaxRatio = 0;
    }

    private void NoteDrop(ref long total, ref long lastLogTicks, int dropped, string stage, int sampleRate)
    {
        // The total grows before the throttle check, so drops whose log is suppressed still reach
        // the verdict.
        long totalDropped = Interlocked.Add(ref total, dropped);
        long now = Stopwatch.GetTimestamp();
        long last = Interlocked.Read(ref lastLogTicks);

        // Drops are logged at most once per repeat interval; the running total covers the rest.
        if (last == 0 || now - last >= RepeatLogTicks)
        {
            // Among callers racing past the interval check, only the one whose CompareExchange
            // succeeds logs. The others skip logging, but their samples are already in the total.
            if (Interlocked.CompareExchange(ref lastLogTicks, now, last) == last)
            {
                _logger.LogWarning(
                    "Voice pipeline dropped {Dropped} samples at the {Stage} ring: a stage is not " +
                    "keeping up. {TotalMs} ms discarded here so far; repeats are " +
                    "logged at most once a minute, and the verdict carries the total.",
                    dropped,
                    stage,
                    totalDropped * 1000 / sampleRate);
            }
        }
    }

    private static double MeanRatio(long elapsedTicks, long audioSamples)
    {
        // An empty stretch or window reports a mean of 0 rather than NaN.
        if (audioSamples <= 0)
            return 0;

        return elapsedTicks / (double)Stopwatch.Frequency / (audioSamples / (double)BeatriceEngine.InputRate);
    }
}

/// <summary>
/// The conversion timing and discarded audio gathered since the last reset.
/// </summary>
internal readonly record struct VoicePipelineSnapshot(
    double MeanRatio,
    double MaxRatio,
    long Chunks,
    long ChunksOverThreshold,
    double ConvertedSeconds,
    long InputDroppedSamples,
    long OutputDroppedSamples);
