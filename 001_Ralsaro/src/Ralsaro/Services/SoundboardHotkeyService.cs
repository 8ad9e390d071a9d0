using Microsoft.Extensions.Logging;
using Ralsaro.Models;
using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// Plays a soundboard clip when its global hotkey is pressed, whichever window has focus and whether or not
/// the Soundboard page is open.
/// </summary>
public sealed class SoundboardHotkeyService : ISoundboardHotkeyService
{
    private readonly IHotkeyRegistry _hotkeyRegistry;
    private readonly ISoundboardCatalogService _catalogService;
    private readonly ISoundboardPlaybackService _playbackService;
    private readonly ISoundboardStreamMixer _streamMixer;
    private readonly ILogger<SoundboardHotkeyService> _logger;

    /// <summary>The bundled catalog, read on the first press; it does not change while the app runs.</summary>
    private IReadOnlyList<SoundboardClip>? _clips;
    private bool _isStarted;

    public SoundboardHotkeyService(
        IHotkeyRegistry hotkeyRegistry,
        ISoundboardCatalogService catalogService,
        ISoundboardPlaybackService playbackService,
        ISoundboardStreamMixer streamMixer,
        ILogger<SoundboardHotkeyService> logger)
    {
        _hotkeyRegistry = hotkeyRegistry;
        _catalogService = catalogService;
        _playbackService = playbackService;
        _streamMixer = streamMixer;
        _logger = logger;
    }

    /// <summary>
    /// Plays a clip the way every soundboard trigger does: heard locally, and mixed into the live voice so
    /// that the other side hears it. Shared by the hotkeys and the Soundboard page.
    /// </summary>
    public static Task PlayClipAsync(
        ISoundboardPlaybackService playbackService,
        ISoundboardStreamMixer streamMixer,
        SoundboardClip clip,
        CancellationToken cancellationToken)
    {
        streamMixer.Trigger(clip);
        return playbackService.PlayAsync(clip, cancellationToken);
    }

    public void Start()
    {
        if (_isStarted)
        {
            return;
        }

        _hotkeyRegistry.Triggered += OnHotkeyTriggered;
        _isStarted = true;
    }

    public void Stop()
    {
        if (!_isStarted)
        {
            return;
        }

        _hotkeyRegistry.Triggered -= OnHotkeyTriggered;
        _isStarted = false;
    }

    private void OnHotkeyTriggered(object? sender, HotkeyTarget target)
    {
        if (target.Scope != AppHotkeyScope.Soundboard)
        {
            return;
        }

        _ = PlayAsync(target.Id);
    }

    private async Task PlayAsync(string clipId)
    {
        try
        {
            var clips = _clips ??= await _catalogService.GetClipsAsync(CancellationToken.None).ConfigureAwait(false);
            var clip = clips.FirstOrDefault(c => c.Id == clipId);
            if (clip is not null)
            {
                await PlayClipAsync(_playbackService, _streamMixer, clip, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Playing soundboard clip {ClipId} from its hotkey failed.", clipId);
        }
    }
}
