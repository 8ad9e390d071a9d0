using Microsoft.UI.Dispatching;
using Ralsaro.Models;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Ralsaro.Services;

/// <summary>
/// Plays soundboard clips locally through a dedicated <see cref="MediaPlayer"/>.
/// </summary>
public sealed class SoundboardPlaybackService : ISoundboardPlaybackService, IDisposable
{
    private readonly object _syncRoot = new();
    private readonly ISoundboardVolumeService _volumeService;
    private MediaPlayer? _player;
    private string? _currentClipId;
    /// <summary>
    /// Checked under _syncRoot by RaiseEndedAndReset. While it is true, end and failure events are
    /// ignored.
    /// </summary>
    private bool _isSuppressingEnd;

    /// <inheritdoc />
    public event EventHandler<SoundboardPlaybackEnded>? PlaybackEnded;

    /// <summary>
    /// Creates a new service that listens for live volume changes on the given service.
    /// </summary>
    /// <param name="volumeService">The service that owns each clip's volume.</param>
    public SoundboardPlaybackService(ISoundboardVolumeService volumeService)
    {
        _volumeService = volumeService;
        _volumeService.VolumeChanged += OnVolumeChanged;
    }

    private void OnVolumeChanged(object? sender, SoundboardClipVolume change)
    {
        lock (_syncRoot)
        {
            if (_player is not null && _currentClipId == change.ClipId)
            {
                _player.Volume = PercentToVolume(change.Percent);
            }
        }
    }

    private static double PercentToVolume(double percent)
    {
        // Percent maps to the player's 0..1 range. For example, 150 becomes 1 and -5 becomes 0.
        return Math.Clamp(percent / 100.0, 0, 1);
    }

    /// <inheritdoc />
    public async Task PlayAsync(SoundboardClip clip, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(clip);
        cancellationToken.ThrowIfCancellationRequested();

        // MediaSource.CreateFromUri is synchronous and can block long enough to block the UI thread.
        await Task.Run(() =>
        {
            lock (_syncRoot)
            {
                EnsurePlayer();
                _isSuppressingEnd = true;
                // Set before the volume is applied, so a VolumeChanged for this clip from now on
                // reaches the player.
                _currentClipId = clip.Id;
                string path = Path.Combine(AppContext.BaseDirectory, clip.FilePath);
                // The old source is taken before the swap and disposed only after the new one is
                // assigned, so the player never holds a disposed source.
                var previousSource = _player!.Source as IDisposable;
                _player.Source = MediaSource.CreateFromUri(new Uri(path));
                previousSource?.Dispose();
                _player.Volume = PercentToVolume(_volumeService.GetVolume(clip.Id));
                _isSuppressingEnd = false;
                _player.Play();
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        lock (_syncRoot)
        {
            if (_player is null || _currentClipId is null)
            {
                return Task.CompletedTask;
            }

            _isSuppressingEnd = true;
            _currentClipId = null;
            _player.Pause();
            _player.PlaybackSession.Position = TimeSpan.Zero;
            _isSuppressingEnd = false;
        }

        return Task.CompletedTask;
    }

    private void EnsurePlayer()
    {
        if (_player is not null)
        {
            return;
        }

        // With AutoPlay off, playback starts only at the explicit Play, after the volume has been
        // set.
        _player = new MediaPlayer { AutoPlay = false };
        _player.MediaEnded += OnMediaEnded;
        _player.MediaFailed += OnMediaFailed;
    }

    private void OnMediaEnded(MediaPlayer sender, object args)
    {
        RaiseEndedAndReset();
    }

    private void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        RaiseEndedAndReset();
    }

    /// <summary>
    /// Raises <see cref="PlaybackEnded"/> once for the current clip, unless the end is being suppressed.
    /// </summary>
    private void RaiseEndedAndReset()
    {
        string? clipId;
        lock (_syncRoot)
        {
            if (_isSuppressingEnd || _currentClipId is null)
            {
                return;
            }

            clipId = _currentClipId;
            // Cleared under the lock, so PlaybackEnded is raised at most once per clip.
            _currentClipId = null;
        }

        // Raised outside the lock, so a handler can call PlayAsync or StopAsync without
        // deadlocking.
        PlaybackEnded?.Invoke(this, new SoundboardPlaybackEnded(clipId));
    }

    /// <summary>
    /// Disposes the underlying media player and releases the current clip.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribed first, so no volume change reaches the player once it is being disposed.
        _volumeService.VolumeChanged -= OnVolumeChanged;

        lock (_syncRoot)
        {
            _isSuppressingEnd = true;
            _currentClipId = null;

            if (_player is not null)
            {
                // Unhooked before disposal so a late event cannot raise PlaybackEnded.
                _player.MediaEnded -= OnMediaEnded;
                _player.MediaFailed -= OnMediaFailed;
                _player.Dispose();
                _player = null;
            }
        }
    }
}
