using System.Buffers;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Ralsaro.Helpers;
using Ralsaro.Models;

namespace Ralsaro.Services;

/// <summary>
/// <para>
/// The one shared microphone session: it owns the app's WASAPI capture. Each captured block is folded to mono,
/// scaled by the input gain, measured for the meters and handed to the voice engine host.
/// </para>
/// <para>
/// It captures the chosen microphone, or Windows' default one when the choice is "System default" (never the
/// virtual microphone), and follows the choice, the device list and the privacy switch. A chosen microphone that
/// is gone stops capture rather than switching to another one.
/// </para>
/// <para>
/// Threads: device decisions run one at a time on the thread pool; samples and meter levels come from the capture
/// thread. Every event may be raised on a background thread.
/// </para>
/// </summary>
public sealed class MicrophoneSessionService : IMicrophoneSessionService, IDisposable
{
    /// <summary>The id of the "System default" entry the view models add.</summary>
    private const string DefaultDeviceId = "default";

    /// <summary>Length of the shared-mode capture buffer; event-driven, so blocks arrive every device period.</summary>
    private const int CaptureBufferMs = 20;

    /// <summary>Shortest time between two meter updates; the peak is held in between.</summary>
    private const long LevelsIntervalMs = 50;

    private readonly ILogger<MicrophoneSessionService> _logger;
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly IAudioDeviceWatcher _audioDeviceWatcher;
    private readonly IInputDeviceSelectionService _inputDeviceSelectionService;
    private readonly IInputGainService _inputGainService;
    private readonly IMicrophonePermissionService _microphonePermissionService;
    private readonly IVoiceEngineHost _voiceEngineHost;

    /// <summary>Where the captured blocks go: the voice engine host's input.</summary>
    private readonly IMicrophoneSampleSink? _sampleSink;

    /// <summary>Serializes device decisions: each one reads the current inputs and brings the capture in line.</summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _stateGate = new();
    private readonly CaptureMonoFolder _monoFolder = new();

    // Owned under _applyGate.
    private bool _isStarted;
    private bool _isDisposed;
    private MMDevice? _captureEndpoint;
    private WasapiCapture? _capture;
    private volatile bool _captureLost;

    // Read by the capture thread.
    private volatile float _gainFactor;
    private bool _captureIsFloat;
    private int _captureChannels;
    private int _captureSampleRate;
    private float _heldPeak;
    private long _lastLevelsTicks;

    // Guarded by _stateGate.
    private MicrophoneDevice? _activeDevice;
    private InputFallbackState _fallbackState = InputFallbackState.Normal;
    private AudioLevelSourceState _state = AudioLevelSourceState.Idle;
    private bool _isEngineConverting;

    public MicrophoneSessionService(
        ILogger<MicrophoneSessionService> logger,
        IAudioDeviceService audioDeviceService,
        IAudioDeviceWatcher audioDeviceWatcher,
        IInputDeviceSelectionService inputDeviceSelectionService,
        IInputGainService inputGainService,
        IMicrophonePermissionService microphonePermissionService,
        IVoiceEngineHost voiceEngineHost)
    {
        _logger = logger;
        _audioDeviceService = audioDeviceService;
        _audioDeviceWatcher = audioDeviceWatcher;
        _inputDeviceSelectionService = inputDeviceSelectionService;
        _inputGainService = inputGainService;
        _microphonePermissionService = microphonePermissionService;
        _voiceEngineHost = voiceEngineHost;
        _sampleSink = voiceEngineHost as IMicrophoneSampleSink;

        ApplyGain(inputGainService.Gain);
        inputGainService.GainChanged += InputGainService_GainChanged;
        inputDeviceSelectionService.SelectedMicrophoneChanged += InputDeviceSelectionService_SelectedMicrophoneChanged;
        audioDeviceWatcher.InputDevicesChanged += AudioDeviceWatcher_InputDevicesChanged;
        microphonePermissionService.AccessChanged += MicrophonePermissionService_AccessChanged;
        voiceEngineHost.CaptureRunningChanged += VoiceEngineHost_CaptureRunningChanged;
        voiceEngineHost.LevelsChanged += VoiceEngineHost_LevelsChanged;
    }

    /// <inheritdoc />
    public event EventHandler<AudioLevels>? LevelsChanged;

    /// <inheritdoc />
    public event EventHandler<AudioLevelSourceState>? StateChanged;

    /// <inheritdoc />
    public event EventHandler<MicrophoneDevice>? ActiveDeviceChanged;

    /// <inheritdoc />
    public event EventHandler<InputFallbackState>? FallbackStateChanged;

    /// <summary>The microphone being captured, or null while idle.</summary>
    public MicrophoneDevice? ActiveDevice
    {
        get
        {
            lock (_stateGate)
            {
                return _activeDevice;
            }
        }
    }

    /// <inheritdoc />
    public InputFallbackState FallbackState
    {
        get
        {
            lock (_stateGate)
            {
                return _fallbackState;
            }
        }
    }

    /// <inheritdoc />
    public AudioLevelSourceState State
    {
        get
        {
            lock (_stateGate)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Starts following the microphone choice and opens the capture. Also starts the device watcher, which the
    /// view models listen to as well.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _applyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_isStarted || _isDisposed)
            {
                return;
            }

            _isStarted = true;
        }
        finally
        {
            _applyGate.Release();
        }

        _audioDeviceWatcher.Start();
        await ApplyLoggedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the capture and stops following changes. The device watcher keeps running for the view models.
    /// </summary>
    public async Task StopAsync()
    {
        await _applyGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _isStarted = false;
            await CloseCaptureAsync().ConfigureAwait(false);
        }
        finally
        {
            _applyGate.Release();
        }
    }

    private void InputGainService_GainChanged(object? sender, double gain) => ApplyGain(gain);

    private void InputDeviceSelectionService_SelectedMicrophoneChanged(object? sender, MicrophoneDevice microphone)
        => Reevaluate();

    private void AudioDeviceWatcher_InputDevicesChanged(object? sender, EventArgs e) => Reevaluate();

    private void MicrophonePermissionService_AccessChanged(object? sender, bool isAllowed) => Reevaluate();

    private void VoiceEngineHost_CaptureRunningChanged(object? sender, bool isConverting)
    {
        lock (_stateGate)
        {
            _isEngineConverting = isConverting;
        }

        UpdateState();
    }

    /// <summary>While the engine converts, its levels (with the output and the source pitch) are the session's.</summary>
    private void VoiceEngineHost_LevelsChanged(object? sender, AudioLevels levels)
    {
        if (State == AudioLevelSourceState.Engine)
        {
            LevelsChanged?.Invoke(this, levels);
        }
    }

    /// <summary>100 % is unity gain: the samples are scaled by <c>Gain / 100</c>.</summary>
    private void ApplyGain(double gain)
    {
        _gainFactor = (float)(gain / 100.0);

        // A mirror for the host: the samples it receives already carry the gain.
        _voiceEngineHost.InputGain = _gainFactor;
    }

    /// <summary>
    /// Decides again off the caller's thread: device notifications arrive on a Core Audio thread that must not be
    /// held, and a selection change arrives on the UI thread.
    /// </summary>
    private void Reevaluate() => _ = Task.Run(() => ApplyLoggedAsync(_lifetime.Token));

    private async Task ApplyLoggedAsync(CancellationToken cancellationToken)
    {
        try
        {
            await ApplyAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The microphone session could not follow a device change.");
        }
    }

    /// <summary>Brings the capture in line with the current choice, device list and permission.</summary>
    private async Task ApplyAsync(CancellationToken cancellationToken)
    {
        await _applyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_isStarted || _isDisposed)
            {
                return;
            }

            (MicrophoneDevice? target, InputFallbackState fallback) = await ResolveTargetAsync(cancellationToken)
                .ConfigureAwait(false);
            SetFallbackState(fallback);

            MicrophoneDevice? open = ActiveDevice;
            if (open?.Id == target?.Id && !_captureLost)
            {
                return;
            }

            await CloseCaptureAsync().ConfigureAwait(false);
            if (target is not null)
            {
                await OpenCaptureAsync(target, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _applyGate.Release();
        }
    }

    private async Task<(MicrophoneDevice? Target, InputFallbackState Fallback)> ResolveTargetAsync(
        CancellationToken cancellationToken)
    {
        // Without access Windows delivers nothing to capture; the permission banner tells the user.
        if (!_microphonePermissionService.IsAllowed)
        {
            return (null, InputFallbackState.Normal);
        }

        MicrophoneDevice? chosen = _inputDeviceSelectionService.SelectedMicrophone;
        if (chosen is null || chosen.Id == DefaultDeviceId)
        {
            DefaultMicrophoneResolution resolution = await _audioDeviceService
                .GetDefaultMicrophoneAsync(cancellationToken)
                .ConfigureAwait(false);
            if (resolution.Status == DefaultMicrophoneStatus.VirtualDefault)
            {
                _logger.LogInformation(
                    "Windows' default microphone is the virtual microphone; capturing {Device} instead.",
                    resolution.Device?.DisplayName ?? "nothing");
            }

            return resolution.Device is null
                ? (null, new InputFallbackState(InputFallbackKind.NoInput, null))
                : (resolution.Device, InputFallbackState.Normal);
        }

        IReadOnlyList<MicrophoneDevice> microphones = await _audioDeviceService
            .GetMicrophonesAsync(cancellationToken)
            .ConfigureAwait(false);
        MicrophoneDevice? present = microphones.FirstOrDefault(microphone => microphone.Id == chosen.Id);
        return present is null
            ? (null, new InputFallbackState(InputFallbackKind.PreferredDisconnected, chosen.DisplayName))
            : (present, InputFallbackState.Normal);
    }

    private async Task OpenCaptureAsync(MicrophoneDevice device, CancellationToken cancellationToken)
    {
        // The host gets ready for this device before its first samples arrive.
        await _voiceEngineHost.StartCaptureAsync(device, cancellationToken).ConfigureAwait(false);
        try
        {
            using (MMDeviceEnumerator enumerator = new())
            {
                _captureEndpoint = enumerator.GetDevice(device.Id);
            }

            _capture = new WasapiCapture(_captureEndpoint, true, CaptureBufferMs);
            WaveFormat format = _capture.WaveFormat;
            _captureIsFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
                || (format is WaveFormatExtensible extensible
                    && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            if (!_captureIsFloat && format.BitsPerSample != 16)
            {
                throw new NotSupportedException($"Capture format {format} is neither 32-bit float nor 16-bit PCM.");
            }

            _captureChannels = format.Channels;
            _captureSampleRate = format.SampleRate;
            _monoFolder.Reset(format.Channels);
            _heldPeak = 0f;
            _capture.DataAvailable += Capture_DataAvailable;
            _capture.RecordingStopped += Capture_RecordingStopped;
            _capture.StartRecording();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Capture could not be opened on {Device} ({DeviceId}).", device.DisplayName, device.Id);
            ReleaseCapture();
            await _voiceEngineHost.StopCaptureAsync().ConfigureAwait(false);
            return;
        }

        _logger.LogInformation(
            "Capturing {Device} at {SampleRate} Hz, {Channels} channel(s).",
            device.DisplayName,
            _captureSampleRate,
            _captureChannels);
        SetActiveDevice(device);
        UpdateState();
    }

    private async Task CloseCaptureAsync()
    {
        _captureLost = false;
        if (_capture is null)
        {
            return;
        }

        ReleaseCapture();
        _logger.LogInformation("Microphone capture closed.");
        await _voiceEngineHost.StopCaptureAsync().ConfigureAwait(false);

        SetActiveDevice(null);
        UpdateState();
    }

    /// <summary>Stops and frees the WASAPI capture; once this returns no more blocks arrive.</summary>
    private void ReleaseCapture()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= Capture_DataAvailable;
            _capture.RecordingStopped -= Capture_RecordingStopped;
            _capture.Dispose();
            _capture = null;
        }

        _captureEndpoint?.Dispose();
        _captureEndpoint = null;
    }

    private void Capture_DataAvailable(object? sender, WaveInEventArgs e)
    {
        float[] mono = [];
        int frames = _captureIsFloat
            ? _monoFolder.FoldFloat32(e.BufferSpan, _captureChannels, _captureSampleRate, ref mono)
            : _monoFolder.FoldPcm16(e.BufferSpan, _captureChannels, _captureSampleRate, ref mono);
        if (frames == 0)
        {
            return;
        }

        try
        {
            Span<float> block = mono.AsSpan(0, frames);
            float gain = _gainFactor;
            float peak = 0f;
            for (int i = 0; i < block.Length; i++)
            {
                float sample = block[i] * gain;
                block[i] = sample;
                peak = Math.Max(peak, Math.Abs(sample));
            }

            _sampleSink?.WriteMicrophoneSamples(block, _captureSampleRate);
            PublishMicLevel(peak);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(mono);
        }
    }

    /// <summary>Publishes the input peak held since the last report, unless the engine's levels are relayed.</summary>
    private void PublishMicLevel(float peak)
    {
        _heldPeak = Math.Max(_heldPeak, peak);
        long now = Stopwatch.GetTimestamp();
        if (Stopwatch.GetElapsedTime(_lastLevelsTicks, now).TotalMilliseconds < LevelsIntervalMs)
        {
            return;
        }

        _lastLevelsTicks = now;
        double level = MeterScale.FromPeak(_heldPeak);
        _heldPeak = 0f;
        if (State == AudioLevelSourceState.MicOnly)
        {
            LevelsChanged?.Invoke(this, new AudioLevels(level, 0));
        }
    }

    /// <summary>A capture that ends by itself (the device was unplugged or reset) is opened again if it can be.</summary>
    private void Capture_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        _logger.LogWarning(e.Exception, "Microphone capture stopped by itself.");
        _captureLost = true;
        Reevaluate();
    }

    private void SetActiveDevice(MicrophoneDevice? device)
    {
        lock (_stateGate)
        {
            if (Equals(_activeDevice, device))
            {
                return;
            }

            _activeDevice = device;
        }

        ActiveDeviceChanged?.Invoke(this, device!);
    }

    private void SetFallbackState(InputFallbackState fallback)
    {
        lock (_stateGate)
        {
            if (_fallbackState == fallback)
            {
                return;
            }

            _fallbackState = fallback;
        }

        _logger.LogInformation("Microphone fallback: {Kind} {Device}.", fallback.Kind, fallback.PreferredDisplayName);
        FallbackStateChanged?.Invoke(this, fallback);
    }

    private void UpdateState()
    {
        AudioLevelSourceState state;
        lock (_stateGate)
        {
            state = _activeDevice is null
                ? AudioLevelSourceState.Idle
                : _isEngineConverting ? AudioLevelSourceState.Engine : AudioLevelSourceState.MicOnly;
            if (_state == state)
            {
                return;
            }

            _state = state;
        }

        StateChanged?.Invoke(this, state);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _applyGate.Wait();
        try
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _inputGainService.GainChanged -= InputGainService_GainChanged;
            _inputDeviceSelectionService.SelectedMicrophoneChanged -= InputDeviceSelectionService_SelectedMicrophoneChanged;
            _audioDeviceWatcher.InputDevicesChanged -= AudioDeviceWatcher_InputDevicesChanged;
            _microphonePermissionService.AccessChanged -= MicrophonePermissionService_AccessChanged;
            _voiceEngineHost.CaptureRunningChanged -= VoiceEngineHost_CaptureRunningChanged;
            _voiceEngineHost.LevelsChanged -= VoiceEngineHost_LevelsChanged;

            // Tear-down disposes the engine host first (WinUIApplication.TeardownServices), so it is not told.
            ReleaseCapture();
        }
        finally
        {
            _applyGate.Release();
        }
    }
}
