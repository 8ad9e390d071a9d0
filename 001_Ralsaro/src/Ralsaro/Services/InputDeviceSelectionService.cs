/*
 * Holds the selected microphone in memory and mirrors it to the settings store under an id key and
 * a name key. It restores the selection in the constructor from a saved id. Reads and writes go
 * through one lock. A setter call that changes the value saves both keys, or removes both keys
 * when given null. It then raises SelectedMicrophoneChanged after the lock is released.
 */
using Ralsaro.Models;
using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// The shared microphone preference, kept in the app's settings store. Null, or the "default" id, means "follow
/// Windows' default microphone".
/// </summary>
public sealed class InputDeviceSelectionService : IInputDeviceSelectionService
{
    private const string MicrophoneIdKey = "Audio.MicrophoneId";
    private const string MicrophoneNameKey = "Audio.MicrophoneName";

    private readonly ISettingsStore _settings;
    private readonly object _gate = new();
    private MicrophoneDevice? _selectedMicrophone;

    public InputDeviceSelectionService(ISettingsStore settings)
    {
        _settings = settings;
        if (settings.ReadValue(MicrophoneIdKey) is string id)
        {
            // If the name key is missing or not a string, the id doubles as the display name.
            _selectedMicrophone = new MicrophoneDevice(id, settings.ReadValue(MicrophoneNameKey) as string ?? id);
        }
    }

    /// <inheritdoc />
    public event EventHandler<MicrophoneDevice>? SelectedMicrophoneChanged;

    /// <inheritdoc />
    public MicrophoneDevice? SelectedMicrophone
    {
        get
        {
            lock (_gate)
            {
                return _selectedMicrophone;
            }
        }
        set
        {
            // The settings writes stay inside the lock, so two concurrent setters cannot leave an
            // id from one device beside the name of another.
            lock (_gate)
            {
                // object.Equals treats two nulls as equal, so clearing an empty selection neither
                // touches settings nor raises the event.
                if (Equals(_selectedMicrophone, value))
                {
                    return;
                }

                _selectedMicrophone = value;
                if (value is null)
                {
                    _settings.RemoveKey(MicrophoneIdKey);
                    _settings.RemoveKey(MicrophoneNameKey);
                }
                else
                {
                    _settings.SaveValue(MicrophoneIdKey, value.Id);
                    _settings.SaveValue(MicrophoneNameKey, value.DisplayName);
                }
            }

            // Raised outside the lock so handlers can read the property without waiting; after a
            // clear they receive null.
            SelectedMicrophoneChanged?.Invoke(this, value!);
        }
    }
}
