using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;

namespace Ralsaro.Services;

/// <summary>
/// Turns Windows Core Audio endpoint notifications into the app's two device events. They are raised on the audio
/// system's notification thread, which holds a lock while it dispatches: handlers must return quickly and must not
/// call back into Core Audio on that thread.
/// </summary>
public sealed class AudioDeviceWatcher : IAudioDeviceWatcher, IDisposable
{
    private readonly ILogger<AudioDeviceWatcher> _logger;
    private readonly object _gate = new();
    private MMDeviceEnumerator? _enumerator;
    private MMDeviceNotificationClient? _notifications;
    private bool _isDisposed;

    public AudioDeviceWatcher(ILogger<AudioDeviceWatcher> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public event EventHandler? InputDevicesChanged;

    /// <inheritdoc />
    public event EventHandler? DefaultRenderDeviceChanged;

    /// <inheritdoc />
    public void Start()
    {
        lock (_gate)
        {
            if (_isDisposed || _notifications is not null)
            {
                return;
            }

            _enumerator = new MMDeviceEnumerator();

            // Raised straight on the notification thread: nothing here needs a synchronization context.
            _notifications = _enumerator.CreateNotificationClient(false);
            _notifications.DeviceAdded += Notifications_DeviceAdded;
            _notifications.DeviceRemoved += Notifications_DeviceRemoved;
            _notifications.DeviceStateChanged += Notifications_DeviceStateChanged;
            _notifications.DefaultDeviceChanged += Notifications_DefaultDeviceChanged;
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        lock (_gate)
        {
            if (_notifications is not null)
            {
                _notifications.DeviceAdded -= Notifications_DeviceAdded;
                _notifications.DeviceRemoved -= Notifications_DeviceRemoved;
                _notifications.DeviceStateChanged -= Notifications_DeviceStateChanged;
                _notifications.DefaultDeviceChanged -= Notifications_DefaultDeviceChanged;
                _notifications.Dispose();
                _notifications = null;
            }

            _enumerator?.Dispose();
            _enumerator = null;
        }
    }

    // The endpoint id is all a notification carries, and looking its direction up would call back into Core Audio
    // on the notification thread; a playback endpoint's change therefore also counts, and costs only a list refresh.
    private void Notifications_DeviceAdded(object? sender, DeviceNotificationEventArgs e)
    {
        _logger.LogInformation("Audio endpoint {DeviceId} added.", e.DeviceId);
        InputDevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Notifications_DeviceRemoved(object? sender, DeviceNotificationEventArgs e)
    {
        _logger.LogInformation("Audio endpoint {DeviceId} removed.", e.DeviceId);
        InputDevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Notifications_DeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
    {
        _logger.LogInformation("Audio endpoint {DeviceId} is now {State}.", e.DeviceId, e.NewState);
        InputDevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Notifications_DefaultDeviceChanged(object? sender, DefaultDeviceChangedEventArgs e)
    {
        // Windows reports a change once per role; the app follows the console role ("Default Device").
        if (e.Role != Role.Console)
        {
            return;
        }

        _logger.LogInformation("Default {Flow} endpoint is now {DeviceId}.", e.Flow, e.DeviceId);
        if (e.Flow == DataFlow.Capture)
        {
            InputDevicesChanged?.Invoke(this, EventArgs.Empty);
        }
        else if (e.Flow == DataFlow.Render)
        {
            DefaultRenderDeviceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _isDisposed = true;
        }

        Stop();
    }
}
