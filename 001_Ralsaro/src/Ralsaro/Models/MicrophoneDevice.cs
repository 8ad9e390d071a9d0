/*
 * Identifies a microphone by its id and gives it a name for display.
 */
namespace Ralsaro.Models;

public sealed record MicrophoneDevice(string Id, string DisplayName);
