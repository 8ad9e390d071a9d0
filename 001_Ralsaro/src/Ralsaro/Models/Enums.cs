/*
 * Enumerations shared by models and services: audio level source states, default microphone
 * outcomes, go-live failure reasons, input fallback kinds, engine faults and status, latency modes
 * and voice model install states.
 */
namespace Ralsaro.Models;

public enum AudioLevelSourceState
{
    Idle,
    MicOnly,
    Engine
}

public enum DefaultMicrophoneStatus
{
    Resolved,
    VirtualDefault,
    None
}

public enum GoLiveFailureReason
{
    /// <summary>
    /// None is the zero value, which Ok and a default GoLiveResult both carry.
    /// </summary>
    None,
    DriverMissing,
    VirtualMicNotReady,
    DriverFormatMismatch
}

public enum InputFallbackKind
{
    None,
    PreferredDisconnected,
    NoInput
}

public enum VoiceEngineFault
{
    None,
    ConversionStopped
}

public enum VoiceEngineStatus
{
    Offline,
    NoEffect,
    Active
}

public enum VoiceLatencyMode
{
    HighQuality,
    LowLatency
}

public enum VoiceModelState
{
    NotInstalled,
    Queued,
    Downloading,
    Failed,
    Installed
}
