/*
 * Contract for the chosen microphone, readable and settable, with an event raised when it changes.
 */
namespace Ralsaro.Services;

using System;
using Ralsaro.Models;

public interface IInputDeviceSelectionService
{
    MicrophoneDevice SelectedMicrophone { get; set; }
    event EventHandler<MicrophoneDevice> SelectedMicrophoneChanged;
}
