using System.Diagnostics;
using System.Runtime.InteropServices;
using BeatriceSharp;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Ralsaro.Helpers;
using Ralsaro.Models;

namespace Ralsaro.Services;

/// <summary>
/// <para>
/// Runs the voice changer: the microphone session hands its mono blocks in, a conversion worker turns them into
/// the selected voice (or passes them through for the "Real voice" card), and the output stage applies the output
/// gain, mixes the soundboard in and feeds the virtual microphone and the speaker monitor.
/// </para>
/// <para>
/// Threads: the session's capture thread writes the input ring, the conversion worker is the only caller of
/// <see cref="BeatriceEngine.Process"/> and the only writer of the outputs, and model loads run on the thread pool.
/// Process, LoadModel, SetStreamGeometry and Release share the engine's buffers, so they run under one lock; the
/// engine's Change*/SetReverbAmount setters are safe from any thread.
/// </para>
/// </summary>
public sealed class VoiceEngineHost : IVoiceEngineHost, IMicrophoneSampleSink, IDisposable
{
    /// <summary>The rate the V3T driver streams; the sink refuses a section that announces another.</summary>
    private const int VirtualMicSampleRate = 48000;

    /// <summary>The bypass path has no model window to fill, so it runs on short blocks: 20 ms at 16 kHz.</summary>
    private const int BypassBlockSamples = 320;

    /// <summary>Conversion stops, with a fault, after this many failed <see cref="BeatriceEngine.Process"/> calls in a row.</summary>
    private const int MaxConsecutiveFailures = 5;

    private const int MonitorLatencyMs = 50;
    private const long LevelsIntervalMs = 50;
    private static readonly TimeSpan WorkerWakeInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan WorkerStopTimeout = TimeSpan.FromSeconds(5);

    private readonly ILogger<VoiceEngineHost> _logger;
    private readonly IVoiceModelStoreService _modelStore;
    private readonly IAudioDeviceService _audioDevices;
    private readonly IAudioDeviceWatcher _deviceWatcher;
    private readonly ISoundboardStreamMixer _soundboard;
    private readonly BeatriceEngine _engine;
    private readonly VoicePipelineDiagnostics _diagnostics;

    private readonly object _stateSync = new();
    private readonly object _engineSync = new();
    private readonly object _outputSync = new();
    private readonly object _monitorSync = new();

    // Input: capture thread -> ring (16 kHz int16) -> worker. One second bounds the latency a slow model can build.
    private readonly PcmRing _inputRing = new(BeatriceEngine.InputRate);
    private readonly AutoResetEvent _inputReady = new(false);
    private readonly MonoResampler _inputResampler = new();
    private int _inputRate;
    private float[] _capture16k = [];
    private short[] _capturePcm = [];

    // State, under _stateSync.
    private MicrophoneDevice? _captureDevice;
    private volatile string? _loadedModelId;
    private volatile string? _loadingModelId;
    private volatile bool _bypass;
    private volatile bool _converting;
    private VoiceEngineFault _fault;
    private volatile bool _shutDown;
    private Thread? _worker;
    private volatile bool _stopWorker;

    // Geometry: requested by the view model, applied by the worker under the engine lock.
    private EngineStreamGeometry _geometry = EngineStreamGeometry.For(VoiceLatencyMode.HighQuality);
    private EngineStreamGeometry _appliedGeometry;
    private int _geometryPending = 1;
    private int _bypassResetPending;

    // Worker-owned buffers and counters.
    private short[] _engineInput = [];
    private short[] _engineOutput = [];
    private readonly short[] _bypassInput = new short[BypassBlockSamples];
    private readonly float[] _bypassFloat = new float[BypassBlockSamples];
    private readonly MonoResampler _bypassResampler = new();
    private float[] _stage = [];
    private float[] _mixScratch = [];
    private int _consecutiveFailures;
    private bool _diagnosticsPending;
    private float _heldInputPeak;
    private float _heldOutputPeak;
    private long _lastLevelsTicks;

    private float _outputGain = 1f;
    private float _inputGain = 1f;

    // Live route, under _outputSync.
    private VirtualMicSink? _sink;
    private readonly MonoResampler _sinkResampler = new();
    private float[] _sinkFloat = [];
    private short[] _sinkPcm = [];

    // Speaker monitor, under _monitorSync. The ring holds 24 kHz int16, as the output drop counter assumes.
    private readonly PcmRing _monitorRing = new(BeatriceEngine.OutputRate);
    private short[] _monitorPcm = [];
    private WasapiPlayer? _monitor;
    private MMDevice? _monitorDevice;
    private volatile bool _speakerOutputEnabled;

    public VoiceEngineHost(
        ILogger<VoiceEngineHost> logger,
        IVoiceActivityDetector voiceActivityDetector,
        IVoiceModelStoreService modelStore,
        IAudioDeviceService audioDevices,
        IAudioDeviceWatcher deviceWatcher,
        ISoundboardStreamMixer soundboard)
    {
        _logger = logger;
        _modelStore = modelStore;
        _audioDevices = audioDevices;
        _deviceWatcher = deviceWatcher;
        _soundboard = soundboard;
        _engine = new BeatriceEngine(voiceActivityDetector);
        _diagnostics = new VoicePipelineDiagnostics(logger);
        _appliedGeometry = _geometry;
        _bypassResampler.Reset(BeatriceEngine.InputRate, BeatriceEngine.OutputRate);

        _deviceWatcher.DefaultRenderDeviceChanged += OnDefaultRenderDeviceChanged;
    }

    public MicrophoneDevice? ActiveCaptureDevice
    {
        get { lock (_stateSync) return _captureDevice; }
    }

    public event EventHandler<AudioLevels>? LevelsChanged;

    public event EventHandler<bool>? CaptureRunningChanged;

    public VoiceEngineFault Fault
    {
        get { lock (_stateSync) return _fault; }
    }

    public event EventHandler<VoiceEngineFault>? FaultChanged;

    /// <summary>
    /// Raised on the conversion worker with each finished 24 kHz output block (gain and soundboard applied), just
    /// before it goes to the virtual microphone and the speaker monitor. Both of those are Windows devices, so this
    /// is where the output stage is observed without one.
    /// </summary>
    internal event Action<float[], int>? OutputBlockWritten;

    /// <summary>Mirrors the factor the microphone session already applied; the host does not apply it again.</summary>
    public float InputGain
    {
        get => Volatile.Read(ref _inputGain);
        set => Volatile.Write(ref _inputGain, value);
    }

    public bool IsSpeakerOutputEnabled
    {
        get => _speakerOutputEnabled;
        set
        {
            _speakerOutputEnabled = value;
            UpdateMonitor(restart: false);
        }
    }

    public bool IsLive => Volatile.Read(ref _sink) is not null;

    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureWorker();
        return Task.CompletedTask;
    }

    public bool IsModelReady(string modelId)
        => !string.IsNullOrEmpty(modelId) && _loadedModelId == modelId && !_bypass && Fault == VoiceEngineFault.None;

    public bool IsModelResident(string modelId)
        => !string.IsNullOrEmpty(modelId) && _loadedModelId == modelId;

    public bool IsModelInUse(string modelId)
        => !string.IsNullOrEmpty(modelId) && (_loadedModelId == modelId || _loadingModelId == modelId);

    public async Task<bool> EnsureModelLoadedAsync(string modelId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(modelId))
        {
            return false;
        }

        // Selecting a voice again restarts a conversion that stopped on errors.
        ClearFault();

        lock (_stateSync)
        {
            if (_shutDown)
            {
                return false;
            }

            if (_loadedModelId == modelId)
            {
                _loadingModelId = null; // a load of another voice that has not started yet is superseded
                return true;
            }

            _loadingModelId = modelId;
        }

        string path = _modelStore.ResolveModelPath(modelId);
        // Not cancelled once requested: a load cannot stop half-way, and the request must not stay marked in use.
        bool loaded = await Task.Run(() => LoadModel(modelId, path)).ConfigureAwait(false);
        UpdateConverting();
        return loaded;
    }

    private bool LoadModel(string modelId, string path)
    {
        lock (_stateSync)
        {
            if (_shutDown || _loadingModelId != modelId)
            {
                return false; // superseded by a newer selection before it started
            }

            // The engine holds one model: converting pauses while it is replaced.
            _loadedModelId = null;
        }

        UpdateConverting();

        bool loaded = false;
        Exception? error = null;
        lock (_engineSync)
        {
            if (_loadingModelId == modelId && !_shutDown)
            {
                long start = Stopwatch.GetTimestamp();
                loaded = _engine.LoadModel(path);
                error = _engine.LastError;
                if (loaded)
                {
                    _loadedModelId = modelId;
                    _logger.LogInformation(
                        "Voice model '{ModelId}' loaded in {Elapsed} ms.",
                        modelId,
                        (long)Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                }
            }
        }

        lock (_stateSync)
        {
            if (_loadingModelId == modelId)
            {
                _loadingModelId = null;
            }
        }

        if (!loaded && error is not null)
        {
            _logger.LogError(error, "Voice model '{ModelId}' could not be loaded from {Path}.", modelId, path);
        }

        return loaded;
    }

    public Task StartCaptureAsync(MicrophoneDevice device, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_stateSync)
        {
            if (_shutDown)
            {
                return Task.CompletedTask;
            }

            _captureDevice = device;
        }

        // A new device may run at another rate, and the old device's samples are stale.
        Volatile.Write(ref _inputRate, 0);
        _inputRing.Clear();
        EnsureWorker();
        UpdateConverting();
        return Task.CompletedTask;
    }

    public Task StopCaptureAsync()
    {
        lock (_stateSync)
        {
            _captureDevice = null;
        }

        UpdateConverting();
        return Task.CompletedTask;
    }

    public void SetTargetPitchHz(double hz) => _engine.ChangePitch((float)hz);

    public void SetIntonation(double intensity) => _engine.ChangeIntonationIntensity((float)intensity);

    /// <summary>The engine has no output gain; the output stage applies it. -∞ dB (0 %) is silence.</summary>
    public void SetOutputGainDb(double decibels)
        => Volatile.Write(ref _outputGain, (float)Math.Pow(10.0, decibels / 20.0));

    public void SetFormantSemitones(double semitones) => _engine.ChangeFormantShift((float)semitones);

    public void SetReverb(double amount) => _engine.SetReverbAmount((float)amount);

    public void SetBypass(bool bypassed)
    {
        // Selecting a voice again (the "Real voice" card included) restarts a conversion that stopped on errors.
        ClearFault();

        if (_bypass != bypassed)
        {
            _bypass = bypassed;

            // Whichever path takes over starts from a clean stream.
            if (bypassed)
            {
                Volatile.Write(ref _bypassResetPending, 1);
            }
            else
            {
                Volatile.Write(ref _geometryPending, 1);
            }
        }

        UpdateConverting();
    }

    /// <summary>
    /// Stored now and applied by the worker before its next block, since the call can arrive before any model is
    /// loaded or while the engine is busy.
    /// </summary>
    public void SetStreamGeometry(EngineStreamGeometry geometry)
    {
        Volatile.Write(ref _geometry, geometry);
        Volatile.Write(ref _geometryPending, 1);

        lock (_outputSync)
        {
            if (_sink is not null)
            {
                _sink.CushionMilliseconds = SinkCushionMs(geometry);
            }
        }
    }

    public Task<GoLiveResult> TryGoLiveAsync(CancellationToken cancellationToken)
        => Task.Run(GoLive, cancellationToken);

    private GoLiveResult GoLive()
    {
        lock (_outputSync)
        {
            if (_sink is not null)
            {
                return GoLiveResult.Ok;
            }
        }

        if (_audioDevices.FindVirtualMicrophone() is null)
        {
            return GoLiveResult.Failed(GoLiveFailureReason.DriverMissing, "The V3T virtual microphone endpoint was not found.");
        }

        VirtualMicSink sink = new(VirtualMicSampleRate);
        VirtualMicOpenStatus status = sink.TryOpen(out string? error);
        if (status != VirtualMicOpenStatus.Opened)
        {
            sink.Dispose();
            _logger.LogWarning("The virtual microphone could not be opened: {Status} — {Error}", status, error);
            return status == VirtualMicOpenStatus.FormatMismatch
                ? GoLiveResult.Failed(GoLiveFailureReason.DriverFormatMismatch, error ?? string.Empty)
                : GoLiveResult.Failed(GoLiveFailureReason.VirtualMicNotReady, error ?? string.Empty);
        }

        lock (_outputSync)
        {
            if (_shutDown || _sink is not null)
            {
                sink.Dispose();
                return _sink is not null ? GoLiveResult.Ok : GoLiveResult.Failed(GoLiveFailureReason.VirtualMicNotReady, "The voice engine is shut down.");
            }

            sink.CushionMilliseconds = SinkCushionMs(Volatile.Read(ref _geometry));
            _sinkResampler.Reset(BeatriceEngine.OutputRate, VirtualMicSampleRate);
            _sink = sink;
        }

        _logger.LogInformation("Live on the virtual microphone at {Rate} Hz.", VirtualMicSampleRate);
        UpdateMonitor(restart: false);
        return GoLiveResult.Ok;
    }

    public void StopLive()
    {
        bool wasLive;
        lock (_outputSync)
        {
            wasLive = _sink is not null;
            _sink?.Dispose();
            _sink = null;
        }

        UpdateMonitor(restart: false);
        if (wasLive)
        {
            _logger.LogInformation("Live route to the virtual microphone stopped.");
        }
    }

    public Task ShutdownAsync() => Task.Run(Shutdown);

    public void Dispose()
    {
        Shutdown();
        _deviceWatcher.DefaultRenderDeviceChanged -= OnDefaultRenderDeviceChanged;
        lock (_engineSync)
        {
            _engine.Dispose();
        }
    }

    private void Shutdown()
    {
        lock (_stateSync)
        {
            if (_shutDown)
            {
                return;
            }

            _shutDown = true;
        }

        UpdateConverting();
        StopLive();
        StopWorker();

        lock (_engineSync)
        {
            _engine.Release();
            _loadedModelId = null;
        }

        // The worker has stopped, so the session's numbers can be reported from here.
        if (_diagnosticsPending)
        {
            _diagnosticsPending = false;
            _diagnostics.Rollover();
        }
    }

    // ---------------------------------------------------------------- input (capture thread)

    /// <summary>
    /// Resamples a capture block to 16 kHz, converts it to int16 and queues it for the worker. Blocks arriving while
    /// nothing converts are dropped here, so the ring holds only audio that will be converted.
    /// </summary>
    public void WriteMicrophoneSamples(ReadOnlySpan<float> mono, int sampleRate)
    {
        if (!_converting || mono.IsEmpty)
        {
            return;
        }

        if (sampleRate != Volatile.Read(ref _inputRate))
        {
            _inputResampler.Reset(sampleRate, BeatriceEngine.InputRate);
            Volatile.Write(ref _inputRate, sampleRate);
        }

        int count = mono.Length;
        int capacity = (sampleRate > 0 ? (int)((long)count * BeatriceEngine.InputRate / sampleRate) : count) + 64;
        if (_capture16k.Length < capacity)
        {
            _capture16k = new float[capacity];
            _capturePcm = new short[capacity];
        }

        int produced = _inputResampler.Process(mono, count, _capture16k);
        for (int i = 0; i < produced; i++)
        {
            _capturePcm[i] = ToPcm16(_capture16k[i]);
        }

        int dropped = _inputRing.Write(_capturePcm.AsSpan(0, produced));
        if (dropped > 0)
        {
            _diagnostics.NoteInputDrop(dropped);
        }

        _inputReady.Set();
    }

    // ---------------------------------------------------------------- conversion worker

    private void EnsureWorker()
    {
        lock (_stateSync)
        {
            if (_worker is not null || _shutDown)
            {
                return;
            }

            _stopWorker = false;
            _worker = new Thread(WorkerLoop)
            {
                Name = "Voice conversion",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
            };
            _worker.Start();
        }
    }

    private void StopWorker()
    {
        Thread? worker;
        lock (_stateSync)
        {
            worker = _worker;
            _worker = null;
        }

        if (worker is null)
        {
            return;
        }

        _stopWorker = true;
        _inputReady.Set();
        if (!worker.Join(WorkerStopTimeout))
        {
            _logger.LogWarning("The voice conversion worker did not stop within {Timeout}.", WorkerStopTimeout);
        }
    }

    private void WorkerLoop()
    {
        while (!_stopWorker)
        {
            _inputReady.WaitOne(WorkerWakeInterval);

            try
            {
                while (!_stopWorker && _converting && (_bypass ? PumpBypassBlock() : PumpEngineBlock()))
                {
                }

                if (!_converting && _diagnosticsPending)
                {
                    _diagnosticsPending = false;
                    _diagnostics.Rollover();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The voice conversion worker failed on a block.");
            }
        }
    }

    /// <summary>Converts one engine chunk; false when the ring does not hold a whole chunk yet.</summary>
    private bool PumpEngineBlock()
    {
        string? modelId;
        EngineStreamGeometry geometry;
        int status;
        int produced;
        int samples;
        long elapsed;
        Exception? error = null;

        lock (_engineSync)
        {
            modelId = _loadedModelId;
            if (modelId is null)
            {
                return false;
            }

            if (Interlocked.Exchange(ref _geometryPending, 0) != 0)
            {
                // Named: the record's order (left, chunk, right, overlap) is not the engine's (chunk, left, right, overlap).
                EngineStreamGeometry g = Volatile.Read(ref _geometry);
                _engine.SetStreamGeometry(
                    chunkMs: g.ChunkMs,
                    leftContextMs: g.LeftContextMs,
                    rightContextMs: g.RightContextMs,
                    overlapMs: g.OverlapMs);
                _appliedGeometry = g;
            }

            geometry = _appliedGeometry;
            samples = _engine.InputChunkSamples;
            if (_engineInput.Length != samples)
            {
                _engineInput = new short[samples];

                // Room for everything one chunk can release: up to two hops' worth per chunk, at 24 kHz.
                _engineOutput = new short[samples * 6];
            }

            if (!_inputRing.ReadExact(_engineInput))
            {
                return false;
            }

            long start = Stopwatch.GetTimestamp();
            status = _engine.Process(_engineInput, _engineOutput, out produced);
            elapsed = Stopwatch.GetTimestamp() - start;
            if (status == -1)
            {
                error = _engine.LastError;
            }
        }

        if (status != 0)
        {
            int failures = ++_consecutiveFailures;
            _logger.LogWarning(error, "Voice conversion failed with status {Status} ({Failures} in a row).", status, failures);
            if (failures >= MaxConsecutiveFailures)
            {
                RaiseConversionStopped();
            }

            return true;
        }

        _consecutiveFailures = 0;
        _diagnostics.RecordConversion(elapsed, samples, modelId, geometry);
        _diagnosticsPending = true;

        EnsureStage(produced);
        for (int i = 0; i < produced; i++)
        {
            _stage[i] = _engineOutput[i] / 32768f;
        }

        DeliverOutput(produced, PeakOf(_engineInput));
        return true;
    }

    /// <summary>Passes one short block through, from 16 kHz up to the 24 kHz output; false when it is not there yet.</summary>
    private bool PumpBypassBlock()
    {
        if (Interlocked.Exchange(ref _bypassResetPending, 0) != 0)
        {
            _bypassResampler.Reset(BeatriceEngine.InputRate, BeatriceEngine.OutputRate);
        }

        if (!_inputRing.ReadExact(_bypassInput))
        {
            return false;
        }

        for (int i = 0; i < BypassBlockSamples; i++)
        {
            _bypassFloat[i] = _bypassInput[i] / 32768f;
        }

        EnsureStage(BypassBlockSamples * BeatriceEngine.OutputRate / BeatriceEngine.InputRate + 64);
        int produced = _bypassResampler.Process(_bypassFloat, BypassBlockSamples, _stage);
        DeliverOutput(produced, PeakOf(_bypassInput));
        return true;
    }

    private void EnsureStage(int count)
    {
        if (_stage.Length < count)
        {
            _stage = new float[count];
            _mixScratch = new float[count];
        }
    }

    private void RaiseConversionStopped()
    {
        lock (_stateSync)
        {
            if (_fault != VoiceEngineFault.None)
            {
                return;
            }

            _fault = VoiceEngineFault.ConversionStopped;
        }

        _logger.LogError("Voice conversion stopped after {Failures} failed chunks in a row.", MaxConsecutiveFailures);
        FaultChanged?.Invoke(this, VoiceEngineFault.ConversionStopped);
        UpdateConverting();
    }

    private void ClearFault()
    {
        lock (_stateSync)
        {
            if (_fault == VoiceEngineFault.None)
            {
                return;
            }

            _fault = VoiceEngineFault.None;
        }

        // Restart from a clean stream: the worker re-applies the geometry, which resets the engine's stream state.
        _consecutiveFailures = 0;
        Volatile.Write(ref _geometryPending, 1);
        FaultChanged?.Invoke(this, VoiceEngineFault.None);
        UpdateConverting();
    }

    /// <summary>Converting = capture started, a model or the bypass selected, and no fault.</summary>
    private void UpdateConverting()
    {
        bool converting;
        lock (_stateSync)
        {
            converting = !_shutDown
                && _captureDevice is not null
                && _fault == VoiceEngineFault.None
                && (_bypass || _loadedModelId is not null);
            if (converting == _converting)
            {
                return;
            }

            _converting = converting;
            _inputRing.Clear();
            _inputReady.Set();

            // Raised under the lock so that two flips reach the session in the order they happened.
            CaptureRunningChanged?.Invoke(this, converting);
        }
    }

    // ---------------------------------------------------------------- output stage (worker)

    /// <summary>
    /// Applies the output gain to the voice in <see cref="_stage"/>, adds the soundboard (the mixer leaves its
    /// buffer alone when no clip plays, so its scratch is added only when it mixed something), clamps, and hands
    /// the block to the virtual microphone and the monitor.
    /// </summary>
    private void DeliverOutput(int count, float inputPeak)
    {
        if (count <= 0)
        {
            PublishLevels(inputPeak, 0f);
            return;
        }

        float[] block = _stage;
        float gain = Volatile.Read(ref _outputGain);
        for (int i = 0; i < count; i++)
        {
            block[i] *= gain;
        }

        if (_soundboard.MixInto(_mixScratch, count) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                block[i] += _mixScratch[i];
            }
        }

        float outputPeak = 0f;
        for (int i = 0; i < count; i++)
        {
            float sample = Math.Clamp(block[i], -1f, 1f);
            block[i] = sample;
            outputPeak = Math.Max(outputPeak, Math.Abs(sample));
        }

        OutputBlockWritten?.Invoke(block, count);
        WriteToSink(block, count);
        WriteToMonitor(block, count);
        PublishLevels(inputPeak, outputPeak);
    }

    private void WriteToSink(float[] block, int count)
    {
        lock (_outputSync)
        {
            if (_sink is null)
            {
                return;
            }

            int capacity = (int)((long)count * VirtualMicSampleRate / BeatriceEngine.OutputRate) + 64;
            if (_sinkFloat.Length < capacity)
            {
                _sinkFloat = new float[capacity];
                _sinkPcm = new short[capacity];
            }

            int produced = _sinkResampler.Process(block, count, _sinkFloat);
            for (int i = 0; i < produced; i++)
            {
                _sinkPcm[i] = ToPcm16(_sinkFloat[i]);
            }

            _sink.WriteMono16(_sinkPcm.AsSpan(0, produced));
        }
    }

    private void WriteToMonitor(float[] block, int count)
    {
        if (Volatile.Read(ref _monitor) is null)
        {
            return;
        }

        if (_monitorPcm.Length < count)
        {
            _monitorPcm = new short[count];
        }

        for (int i = 0; i < count; i++)
        {
            _monitorPcm[i] = ToPcm16(block[i]);
        }

        int dropped = _monitorRing.Write(_monitorPcm.AsSpan(0, count));
        if (dropped > 0)
        {
            _diagnostics.NoteOutputDrop(dropped);
        }
    }

    /// <summary>Publishes the peaks held since the last report, at most every <see cref="LevelsIntervalMs"/>.</summary>
    private void PublishLevels(float inputPeak, float outputPeak)
    {
        _heldInputPeak = Math.Max(_heldInputPeak, inputPeak);
        _heldOutputPeak = Math.Max(_heldOutputPeak, outputPeak);

        long now = Stopwatch.GetTimestamp();
        if (Stopwatch.GetElapsedTime(_lastLevelsTicks, now).TotalMilliseconds < LevelsIntervalMs)
        {
            return;
        }

        _lastLevelsTicks = now;
        AudioLevels levels = new(
            MeterScale.FromPeak(_heldInputPeak),
            MeterScale.FromPeak(_heldOutputPeak),
            _bypass ? null : _engine.AverageSourcePitchHz);
        _heldInputPeak = 0f;
        _heldOutputPeak = 0f;
        LevelsChanged?.Invoke(this, levels);
    }

    // ---------------------------------------------------------------- speaker monitor

    private void OnDefaultRenderDeviceChanged(object? sender, EventArgs e)
    {
        // Endpoint notifications must not open audio clients on their own thread.
        if (_speakerOutputEnabled && IsLive)
        {
            _ = Task.Run(() => UpdateMonitor(restart: true));
        }
    }

    /// <summary>The monitor plays the live output on the default playback device while live and switched on.</summary>
    private void UpdateMonitor(bool restart)
    {
        lock (_monitorSync)
        {
            bool wanted = _speakerOutputEnabled && IsLive;
            if (_monitor is not null && (!wanted || restart))
            {
                StopMonitorLocked();
            }

            if (wanted && _monitor is null)
            {
                StartMonitorLocked();
            }
        }
    }

    private void StartMonitorLocked()
    {
        MMDevice? device = null;
        WasapiPlayer? player = null;
        try
        {
            using (MMDeviceEnumerator enumerator = new())
            {
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }

            player = new WasapiPlayerBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithLatency(MonitorLatencyMs)
                .Build();

            // Shared mode converts the 24 kHz mono stream to the device's mix format.
            _monitorRing.Clear();
            player.Init(new MonitorWaveProvider(_monitorRing));
            player.Play();

            _monitor = player;
            _monitorDevice = device;
            _logger.LogInformation("Speaker monitor started on {Device}.", device.FriendlyName);
        }
        catch (Exception ex)
        {
            player?.Dispose();
            device?.Dispose();
            _logger.LogWarning(ex, "The speaker monitor could not be started on the default playback device.");
        }
    }

    private void StopMonitorLocked()
    {
        var monitor = _monitor;
        _monitor = null;
        try
        {
            monitor?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The speaker monitor did not stop cleanly.");
        }

        _monitorDevice?.Dispose();
        _monitorDevice = null;
        _monitorRing.Clear();
    }

    /// <summary>Feeds the render client from the monitor ring, filling what the ring lacks with silence.</summary>
    private sealed class MonitorWaveProvider : IWaveProvider
    {
        private readonly PcmRing _ring;

        public MonitorWaveProvider(PcmRing ring)
        {
            _ring = ring;
        }

        public WaveFormat WaveFormat { get; } = new(BeatriceEngine.OutputRate, 16, 1);

        public int Read(Span<byte> buffer)
        {
            Span<short> samples = MemoryMarshal.Cast<byte, short>(buffer);
            int read = _ring.Read(samples);
            MemoryMarshal.AsBytes(samples[read..]).Clear();
            buffer[(samples.Length * sizeof(short))..].Clear();
            return buffer.Length;
        }
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// The burst the worker writes at once is up to two hops of output, released when a chunk has been converted,
    /// so the sink's cap on queued audio must hold that much on top of its own cushion.
    /// </summary>
    private static int SinkCushionMs(EngineStreamGeometry geometry)
        => 2 * geometry.ChunkMs + VirtualMicSink.DefaultCushionMs;

    private static short ToPcm16(float sample)
        => (short)Math.Clamp(MathF.Round(sample * 32768f), short.MinValue, short.MaxValue);

    private static float PeakOf(ReadOnlySpan<short> samples)
    {
        int peak = 0;
        foreach (short sample in samples)
        {
            peak = Math.Max(peak, Math.Abs((int)sample));
        }

        return peak / 32768f;
    }
}
