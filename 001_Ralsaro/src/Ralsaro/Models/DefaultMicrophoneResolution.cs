/*
 * Pairs the status of a default-microphone lookup with the device it found, which may be null.
 */
namespace Ralsaro.Models;

public sealed record DefaultMicrophoneResolution(
    DefaultMicrophoneStatus Status,
    MicrophoneDevice? Device);
