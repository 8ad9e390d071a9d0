using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using Ralsaro.Models;
using Ralsaro.Services;
using Ralsaro.ViewModels;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

/// <summary>
/// The microphone side: the kept choice and gain, the shared session's choice of device and its fallback states,
/// and the fold of interleaved capture blocks to mono. Windows' device layer, its privacy switch and the voice
/// engine are stood in for; no WASAPI endpoint opens here, so every capture the session opens fails after the host
/// has been told the device.
/// </summary>
public sealed class MicrophoneTests
{
    private static readonly MicrophoneDevice Headset = new("{0.0.1.00000000}.{headset}", "Headset Microphone");
    private static readonly MicrophoneDevice Webcam = new("{0.0.1.00000000}.{webcam}", "Webcam Microphone");

    [Fact]
    public void SelectionAndGain_AreKeptAcrossARestartAndAnnounceChanges()
    {
        MemorySettings settings = new();
        InputDeviceSelectionService selection = new(settings);
        InputGainService gain = new(settings);
        List<MicrophoneDevice?> selected = [];
        List<double> gains = [];
        selection.SelectedMicrophoneChanged += (_, microphone) => selected.Add(microphone);
        gain.GainChanged += (_, value) => gains.Add(value);

        Assert.Null(selection.SelectedMicrophone);
        Assert.Equal(100, gain.Gain);

        selection.SelectedMicrophone = Headset;
        selection.SelectedMicrophone = Headset with { };
        gain.Gain = 80;
        gain.Gain = 80;

        // An equal value is no change; a reload hands the whole-number gain back as a long.
        Assert.Equal([Headset], selected);
        Assert.Equal([80.0], gains);
        MemorySettings restarted = settings.Reload();
        Assert.Equal(Headset, new InputDeviceSelectionService(restarted).SelectedMicrophone);
        Assert.Equal(80, new InputGainService(restarted).Gain);

        // Back to "follow the system default".
        selection.SelectedMicrophone = null;
        Assert.Equal([Headset, null], selected);
        Assert.Null(new InputDeviceSelectionService(settings.Reload()).SelectedMicrophone);
    }

    [Fact]
    public async Task Session_CapturesTheChosenMicrophoneOrTheResolvedDefault()
    {
        FakeAudioDevices devices = new() { Microphones = [Headset, Webcam] };
        devices.Default = new(DefaultMicrophoneStatus.Resolved, Webcam);
        FakeEngineHost host = new();
        InputDeviceSelectionService selection = new(new MemorySettings());
        InputGainService gain = new(new MemorySettings());
        using MicrophoneSessionService session = NewSession(devices, selection, gain, new FakePermission(), host);

        // No choice yet: Windows' default.
        await session.StartAsync(CancellationToken.None);
        Assert.True(devices.IsStarted);
        Assert.Equal([Webcam], host.Started);

        selection.SelectedMicrophone = Headset;
        await host.WaitForStartsAsync(2);
        selection.SelectedMicrophone = new MicrophoneDevice("default", "System default");
        await host.WaitForStartsAsync(3);
        Assert.Equal([Webcam, Headset, Webcam], host.Started);

        // The capture never opened here, so the host was stopped again each time and the session is idle.
        await Wait.UntilAsync(() => host.Stops == 3);
        Assert.Null(session.ActiveDevice);
        Assert.Equal(AudioLevelSourceState.Idle, session.State);
        Assert.Equal(InputFallbackState.Normal, session.FallbackState);

        // The host mirrors the gain the session applies: 100 % is unity.
        Assert.Equal(1f, host.InputGain);
        gain.Gain = 50;
        Assert.Equal(0.5f, host.InputGain);
    }

    [Fact]
    public async Task Session_ReportsAMissingChosenMicrophoneAndNoInput()
    {
        FakeAudioDevices devices = new() { Microphones = [Webcam] };
        FakeEngineHost host = new();
        FakePermission permission = new();
        MemorySettings settings = new();
        InputDeviceSelectionService selection = new(settings) { SelectedMicrophone = Headset };
        using MicrophoneSessionService session = NewSession(
            devices, selection, new InputGainService(settings), permission, host);
        List<InputFallbackState> fallbacks = [];
        session.FallbackStateChanged += (_, state) =>
        {
            lock (fallbacks)
            {
                fallbacks.Add(state);
            }
        };

        // The chosen headset is unplugged: capture stops instead of moving to the webcam.
        await session.StartAsync(CancellationToken.None);
        Assert.Equal(new InputFallbackState(InputFallbackKind.PreferredDisconnected, Headset.DisplayName), session.FallbackState);
        Assert.Empty(host.Started);

        // Plugged back in.
        devices.Microphones = [Webcam, Headset];
        devices.RaiseInputDevicesChanged();
        await host.WaitForStartsAsync(1);
        Assert.Equal([Headset], host.Started);
        Assert.Equal(InputFallbackState.Normal, session.FallbackState);

        // Following the default when Windows has no microphone.
        devices.Default = new(DefaultMicrophoneStatus.None, null);
        selection.SelectedMicrophone = null;
        await Wait.UntilAsync(() => fallbacks.Count == 3);

        // Without access there is nothing to capture, and no microphone fallback to report.
        permission.Deny();
        await Wait.UntilAsync(() => fallbacks.Count == 4);
        Assert.Equal(
            [
                new InputFallbackState(InputFallbackKind.PreferredDisconnected, Headset.DisplayName),
                InputFallbackState.Normal,
                new InputFallbackState(InputFallbackKind.NoInput, null),
                InputFallbackState.Normal,
            ],
            fallbacks);
        Assert.Equal([Headset], host.Started);
    }

    [Fact]
    public async Task Shell_StaysLiveWhenTheMicrophoneReturnsJustAsTheIdleDelayEnds()
    {
        FakeSession session = new();
        session.Activate(Headset);
        TestDispatcher ui = new(queuePosts: true, hasThreadAccess: false);
        using MainWindowViewModel shell = new(
            new ShellNavigationStateService(), new ShellRouteRegistry(), session, new FakePermission(), new FakeEngineHost(),
            null!, new ToastService(ui, new ToastOptions()), ui, NullLogger<MainWindowViewModel>.Instance);
        shell.Init();
        Assert.True(shell.IsSignalLive);

        // The microphone drops out and comes back, and the UI thread reaches both only after the idle delay ran out.
        session.Activate(null);
        ui.RunPending();
        session.Activate(Headset);
        await Task.Delay(1500);
        ui.RunPending();
        Assert.True(shell.IsSignalLive);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MonoFolder_AveragesTheChannelsInUseAndLetsASilentOneLeaveAndRejoin(bool pcm16)
    {
        CaptureMonoFolder folder = new();
        folder.Reset(2);

        // 10 ms at 48 kHz: the left channel a square wave of 0.5, the right one silent and then at 0.3, in phase.
        float[] silentRight = Fold(folder, pcm16, left: 0.5f, right: 0f);
        float[] loudRight = Fold(folder, pcm16, left: 0.5f, right: 0.3f);

        // A silent channel does not halve the voice; once it carries signal it joins the average again.
        Assert.All(silentRight, (sample, i) => Assert.Equal(i % 2 == 0 ? 0.5f : -0.5f, sample, 0.001f));
        Assert.All(loudRight, (sample, i) => Assert.Equal(i % 2 == 0 ? 0.4f : -0.4f, sample, 0.001f));
    }

    private static float[] Fold(CaptureMonoFolder folder, bool pcm16, float left, float right)
    {
        const int Frames = 480;
        float[] interleaved = new float[Frames * 2];
        for (int frame = 0; frame < Frames; frame++)
        {
            float sign = frame % 2 == 0 ? 1f : -1f;
            interleaved[2 * frame] = sign * left;
            interleaved[2 * frame + 1] = sign * right;
        }

        float[] mono = [];
        int folded = pcm16
            ? folder.FoldPcm16(
                MemoryMarshal.AsBytes<short>(Array.ConvertAll(interleaved, s => (short)Math.Round(s * 32768f))),
                2,
                48000,
                ref mono)
            : folder.FoldFloat32(MemoryMarshal.AsBytes<float>(interleaved), 2, 48000, ref mono);
        Assert.Equal(Frames, folded);
        return mono[..Frames];
    }

    private static MicrophoneSessionService NewSession(
        FakeAudioDevices devices,
        IInputDeviceSelectionService selection,
        IInputGainService gain,
        FakePermission permission,
        FakeEngineHost host) => new(
            NullLogger<MicrophoneSessionService>.Instance,
            devices,
            devices,
            selection,
            gain,
            permission,
            host);

    /// <summary>The shared microphone session, its active device set by the test.</summary>
    private sealed class FakeSession : IMicrophoneSessionService
    {
        public MicrophoneDevice ActiveDevice { get; private set; } = null!;

        public InputFallbackState FallbackState => InputFallbackState.Normal;

        public AudioLevelSourceState State => AudioLevelSourceState.Idle;

        public event EventHandler<MicrophoneDevice>? ActiveDeviceChanged;

        public event EventHandler<InputFallbackState>? FallbackStateChanged;

        public event EventHandler<AudioLevels>? LevelsChanged;

        public event EventHandler<AudioLevelSourceState>? StateChanged;

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        public void Activate(MicrophoneDevice? device)
        {
            ActiveDevice = device!;
            ActiveDeviceChanged?.Invoke(this, device!);
        }
    }

    /// <summary>Windows' microphone privacy switch, turned by the test.</summary>
    private sealed class FakePermission : IMicrophonePermissionService
    {
        public bool IsAllowed { get; private set; } = true;

        public event EventHandler<bool>? AccessChanged;

        public Task<bool> EnsureAccessAsync(CancellationToken cancellationToken) => Task.FromResult(IsAllowed);

        public void Deny()
        {
            IsAllowed = false;
            AccessChanged?.Invoke(this, false);
        }
    }

    /// <summary>Records the capture hand-off; converts nothing.</summary>
    private sealed class FakeEngineHost : IVoiceEngineHost
    {
        private readonly List<MicrophoneDevice> _started = [];

        public List<MicrophoneDevice> Started
        {
            get
            {
                lock (_started)
                {
                    return [.. _started];
                }
            }
        }

        public int Stops;

        public MicrophoneDevice ActiveCaptureDevice => null!;

        public event EventHandler<AudioLevels>? LevelsChanged;

        public event EventHandler<bool>? CaptureRunningChanged;

        public event EventHandler<VoiceEngineFault>? FaultChanged;

        public VoiceEngineFault Fault => VoiceEngineFault.None;

        public float InputGain { get; set; }

        public bool IsSpeakerOutputEnabled { get; set; }

        public bool IsLive => false;

        public Task StartCaptureAsync(MicrophoneDevice device, CancellationToken cancellationToken)
        {
            lock (_started)
            {
                _started.Add(device);
            }

            return Task.CompletedTask;
        }

        public Task StopCaptureAsync()
        {
            Interlocked.Increment(ref Stops);
            return Task.CompletedTask;
        }

        public Task WaitForStartsAsync(int count) => Wait.UntilAsync(() => Started.Count >= count);

        public Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public bool IsModelReady(string modelId) => false;

        public bool IsModelInUse(string modelId) => false;

        public bool IsModelResident(string modelId) => false;

        public Task<bool> EnsureModelLoadedAsync(string modelId, CancellationToken cancellationToken) => Task.FromResult(false);

        public void SetTargetPitchHz(double hz)
        {
        }

        public void SetIntonation(double intensity)
        {
        }

        public void SetOutputGainDb(double decibels)
        {
        }

        public void SetFormantSemitones(double semitones)
        {
        }

        public void SetReverb(double amount)
        {
        }

        public void SetBypass(bool bypassed)
        {
        }

        public void SetStreamGeometry(EngineStreamGeometry geometry)
        {
        }

        public Task<GoLiveResult> TryGoLiveAsync(CancellationToken cancellationToken) => Task.FromResult(GoLiveResult.Ok);

        public void StopLive()
        {
        }

        public Task ShutdownAsync() => Task.CompletedTask;
    }
}
