using Microsoft.Extensions.Logging;
using XWinUI.Helpers;
using XWinUI.Services;
using Ralsaro.Models;
using System.Collections.Concurrent;

namespace Ralsaro.Services;

/// <summary>
/// Keeps the chosen volume for each soundboard clip. The selection lives in memory and is saved after a short pause,
/// letting a drag of the slider change its sound without rewriting the settings for every step.
/// </summary>
public sealed class SoundboardVolumeService : ISoundboardVolumeService, IDisposable
{
    private const string VolumesKey = "Soundboard.ClipVolumes";
    private const double DefaultVolume = 100;
    private const int SaveDebounceMs = 500;

    private readonly ILogger<SoundboardVolumeService> _logger;
    private readonly ISettingsStore _settingsStore;
    private readonly Timer _saveTimer;
    private readonly ConcurrentDictionary<string, double> _volumes;
    private readonly object _gate = new();
    private bool _hasPendingSave;
    private bool _isDisposed;

    /// <summary>
    /// Creates a new service and loads every saved volume into memory.
    /// </summary>
    /// <param name="logger">The logger that reports volumes that cannot be read or saved.</param>
    /// <param name="settingsStore">Where the volumes are saved.</param>
    public SoundboardVolumeService(ILogger<SoundboardVolumeService> logger, ISettingsStore settingsStore)
    {
        _logger = logger;
        _settingsStore = settingsStore;
        // Load catches its own read and parse failures and returns an empty map, so construction
        // still succeeds.
        _volumes = Load();
        // Created stopped and one-shot. ScheduleSave arms it.
        _saveTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <inheritdoc />
    public event EventHandler<SoundboardClipVolume>? VolumeChanged;

    /// <inheritdoc />
    public double GetVolume(string clipId)
    {
        return string.IsNullOrEmpty(clipId) ? DefaultVolume : _volumes.GetValueOrDefault(clipId, DefaultVolume);
    }

    /// <inheritdoc />
    public void SetVolume(string clipId, double percent)
    {
        if (string.IsNullOrEmpty(clipId))
        {
            return;
        }

        double clamped = Math.Clamp(percent, 0, 100);
        // An unchanged value saves nothing and raises no event. For example, setting 100 on a clip
        // with no stored value.
        if (GetVolume(clipId) == clamped)
        {
            return;
        }

        // An unset clip needs nothing in storage: it falls back to full volume anyway. Keeping only the clips the
        // user actually chose keeps the stored value small.
        if (clamped == DefaultVolume)
        {
            // Only values other than the default are stored.
            _volumes.TryRemove(clipId, out _);
        }
        else
        {
            _volumes[clipId] = clamped;
        }

        ScheduleSave();
        // Raised after the lock is released, on the caller's thread.
        VolumeChanged?.Invoke(this, new SoundboardClipVolume(clipId, clamped));
    }

    private void ScheduleSave()
    {
        lock (_gate)
        {
            if (_isDisposed)
            {
                return;
            }

            _hasPendingSave = true;
            // Each change pushes the save another 500 ms out, so a slider drag is saved once, 500
            // ms after its last step.
            _saveTimer.Change(SaveDebounceMs, Timeout.Infinite);
        }
    }

    private void Flush()
    {
        lock (_gate)
        {
            if (!_hasPendingSave)
            {
                return;
            }

            // The flag is cleared before writing, so a change made during the write schedules
            // another save instead of being lost.
            _hasPendingSave = false;
        }

        try
        {
            // Copied before serializing: another thread keeps changing the live dictionary.
            Dictionary<string, double> snapshot = new();
            foreach (KeyValuePair<string, double> pair in _volumes.ToArray())
            {
                snapshot[pair.Key] = pair.Value;
            }

            _settingsStore.SaveValue(VolumesKey, XJson.Serialize(snapshot));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keeping the selection in memory means playback is unaffected; it is retried on the next change.
            _logger.LogWarning(ex, "Failed to persist soundboard clip volumes; they will revert on next restart.");
        }
    }

    private ConcurrentDictionary<string, double> Load()
    {
        try
        {
            if (_settingsStore.ReadValue(VolumesKey) is string json
                && XJson.Deserialize<Dictionary<string, double>>(json) is { } stored)
            {
                ConcurrentDictionary<string, double> volumes = new();
                foreach (KeyValuePair<string, double> pair in stored)
                {
                    // Stored values are clamped to 0..100 on load, matching what SetVolume would
                    // accept.
                    volumes[pair.Key] = Math.Clamp(pair.Value, 0, 100);
                }

                return volumes;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Stored soundboard clip volumes could not be read; defaulting to full level.");
        }

        return new ConcurrentDictionary<string, double>();
    }

    /// <summary>
    /// Stops any pending save and writes the current volumes if they changed since the last save.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // The timer is disposed under _gate, and ScheduleSave checks _isDisposed under the
            // same lock, so it never rearms a disposed timer.
            _saveTimer.Dispose();
        }

        // If a debounced save was pending it is written now so the final slider position is not lost on close.
        Flush();
    }
}
