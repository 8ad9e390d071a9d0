using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using MvxAdapter.Mvvm;
using Ralsaro.Models;
using Ralsaro.Services;
using XWinUI.Controls;
using XWinUI.Services;

namespace Ralsaro.ViewModels;

public class SoundboardViewModel : ViewModelBase
{
    private readonly ISoundboardCatalogService _catalogService;
    private readonly ISoundboardVolumeService _volumeService;
    private readonly ISoundboardPlaybackService _playbackService;

    /// <summary>
    /// Mixes a played clip into the live voice, so that the other side hears it too.
    /// </summary>
    private readonly ISoundboardStreamMixer _streamMixer;

    /// <summary>
    /// The global hotkey layer. Clip hotkeys register here under <see cref="AppHotkeyScope.Soundboard"/>;
    /// <see cref="ISoundboardHotkeyService"/> plays a clip when its combo is pressed.
    /// </summary>
    private readonly IHotkeyRegistry _hotkeyRegistry;

    /// <summary>
    /// Arms a press-to-bind capture, which works even while the Ralsaro window is not focused.
    /// </summary>
    private readonly IGlobalHotkeyService _globalHotkeyService;

    private readonly IToastService _toastService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Marshals playback notifications, raised on a media thread, onto the UI thread.
    /// </summary>
    private readonly IUiDispatcher _uiDispatcher;

    private const string AllCategory = "All";

    /// <summary>
    /// The clip shown as playing. Local playback plays one clip at a time, so starting another replaces it.
    /// </summary>
    private SoundboardClipViewModel? _playingClip;

    /// <summary>
    /// Cancels an in-flight hotkey capture so its press-to-bind loop cannot complete after it was superseded
    /// or the screen is gone.
    /// </summary>
    private CancellationTokenSource? _clipHotkeyCaptureCts;

    public ObservableCollection<SoundboardClipViewModel> AvailableClips { get; } = [];

    public ObservableCollection<SoundboardClipViewModel> FilteredClips { get; } = [];

    public ObservableCollection<SoundboardCategoryFilterViewModel> Categories { get; } = [];

    private string _searchText = string.Empty;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                ApplyClipFilters();
            }
        }
    }

    private string _selectedCategory = AllCategory;

    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                ApplyClipFilters();
            }
        }
    }

    private DelegateCommand<SoundboardCategoryFilterViewModel>? _filterClipsCommand;

    public DelegateCommand<SoundboardCategoryFilterViewModel> FilterClipsCommand =>
        _filterClipsCommand ??= new DelegateCommand<SoundboardCategoryFilterViewModel>(category =>
        {
            if (category is not null)
            {
                SelectedCategory = category.CategoryValue;
            }
        });

    private async Task LoadClipsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<SoundboardClip> clips;
        try
        {
            clips = await _catalogService.GetClipsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(LoadClipsAsync));
            SetMessage("clips", "Sounds could not be loaded.", MessageSeverity.Error);
            return;
        }

        AvailableClips.Clear();
        foreach (var clip in clips)
        {
            // The clip view model reads its saved volume; the registry holds its saved combo.
            AvailableClips.Add(new SoundboardClipViewModel(clip, _volumeService)
            {
                Hotkey = _hotkeyRegistry.GetBinding(ClipTarget(clip.Id))?.ToDisplayString(),
            });
        }

        RebuildCategories(clips);
        ApplyClipFilters();
    }

    /// <summary>
    /// Rebuilds the filter chips from the catalog. "All" is always first; the current selection falls back
    /// to "All" if its category is no longer present.
    /// </summary>
    private void RebuildCategories(IReadOnlyList<SoundboardClip> clips)
    {
        Categories.Clear();
        Categories.Add(new SoundboardCategoryFilterViewModel(AllCategory, AllCategory));
        foreach (var category in clips
                     .Select(clip => clip.Category)
                     .Where(category => !string.IsNullOrWhiteSpace(category))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Categories.Add(new SoundboardCategoryFilterViewModel(category, category));
        }

        if (Categories.All(category =>
                !category.CategoryValue.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase)))
        {
            SelectedCategory = AllCategory;
        }
    }

    private void ApplyClipFilters()
    {
        var searchTerm = SearchText.Trim();

        foreach (var category in Categories)
        {
            category.IsSelected = category.CategoryValue.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase);
        }

        var visibleClips = AvailableClips
            .Where(clip => SelectedCategory == AllCategory || clip.Category.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase))
            .Where(clip => string.IsNullOrWhiteSpace(searchTerm)
                || clip.DisplayName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        FilteredClips.Clear();
        foreach (var clip in visibleClips)
        {
            FilteredClips.Add(clip);
        }
    }

    private AsyncDelegateCommand<SoundboardClipViewModel>? _playClipCommand;

    /// <summary>
    /// Plays the clip, or stops it when it is the one playing.
    /// </summary>
    public AsyncDelegateCommand<SoundboardClipViewModel> PlayClipCommand =>
        _playClipCommand ??= new AsyncDelegateCommand<SoundboardClipViewModel>(TogglePlayAsync, true);

    private async Task TogglePlayAsync(SoundboardClipViewModel? clip)
    {
        if (clip is null)
        {
            return;
        }

        try
        {
            if (clip.IsPlaying)
            {
                SetPlayingClip(null);
                _streamMixer.StopAll();
                await _playbackService.StopAsync().ConfigureAwait(true);
                return;
            }

            SetPlayingClip(clip);
            await SoundboardHotkeyService
                .PlayClipAsync(_playbackService, _streamMixer, clip.Clip, VisitToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The screen closed before playback started.
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(TogglePlayAsync));
            if (ReferenceEquals(_playingClip, clip))
            {
                SetPlayingClip(null);
            }

            _toastService.Error($"\"{clip.DisplayName}\" could not be played.");
        }
    }

    private void SetPlayingClip(SoundboardClipViewModel? clip)
    {
        if (_playingClip is not null)
        {
            _playingClip.IsPlaying = false;
        }

        _playingClip = clip;

        if (clip is not null)
        {
            clip.IsPlaying = true;
        }
    }

    /// <summary>
    /// Local playback reports the end of a clip on a media thread; the tile is updated on the UI thread.
    /// </summary>
    private void OnPlaybackEnded(object? sender, SoundboardPlaybackEnded ended) =>
        _uiDispatcher.Post(() =>
        {
            if (_playingClip?.Id == ended.ClipId)
            {
                SetPlayingClip(null);
            }
        });

    /// <summary>
    /// Every clip is a <see cref="AppHotkeyScope.Soundboard"/> target; <see cref="HotkeyTarget.Id"/> is the
    /// clip ID, the same value the volumes and the Settings screen key on.
    /// </summary>
    private static HotkeyTarget ClipTarget(string clipId) => new(AppHotkeyScope.Soundboard, clipId);

    /// <summary>
    /// Names whatever owns a combo that is about to be overwritten, for the confirmation prompt.
    /// </summary>
    private string DescribeTarget(HotkeyTarget target) =>
        target.Scope == AppHotkeyScope.Soundboard
            ? AvailableClips.FirstOrDefault(c => c.Id == target.Id)?.DisplayName
                ?? "another sound"
            : "a voice";

    /// <summary>
    /// <see cref="ISoundboardHotkeyService"/> plays the clip whose combo was just pressed; the page only
    /// shows it as playing.
    /// </summary>
    private void OnHotkeyTriggered(object? sender, HotkeyTarget target)
    {
        if (target.Scope != AppHotkeyScope.Soundboard)
        {
            return;
        }

        var clip = AvailableClips.FirstOrDefault(c => c.Id == target.Id);
        if (clip is not null)
        {
            SetPlayingClip(clip);
        }
    }

    private void OnHotkeyBindingChanged(object? sender, HotkeyBindingChange change)
    {
        if (change.Target.Scope != AppHotkeyScope.Soundboard)
        {
            return;
        }

        var clip = AvailableClips.FirstOrDefault(c => c.Id == change.Target.Id);
        if (clip is not null)
        {
            clip.Hotkey = change.Hotkey?.ToDisplayString();
        }
    }

    private AsyncDelegateCommand<SoundboardClipViewModel>? _setClipHotkeyCommand;

    public AsyncDelegateCommand<SoundboardClipViewModel> SetClipHotkeyCommand =>
        _setClipHotkeyCommand ??= new AsyncDelegateCommand<SoundboardClipViewModel>(CaptureClipHotkeyAsync, true);

    private async Task CaptureClipHotkeyAsync(SoundboardClipViewModel? clip)
    {
        if (clip is null)
        {
            return;
        }

        // Abandon any capture already in flight: a capture is bound to the clip it was started for, and
        // two captures would race each other's completion.
        _clipHotkeyCaptureCts?.Cancel();

        var capture = CancellationTokenSource.CreateLinkedTokenSource(VisitToken);
        _clipHotkeyCaptureCts = capture;
        clip.IsCapturingHotkey = true;
        clip.CaptureMessage = null;

        try
        {
            var target = ClipTarget(clip.Id);
            var captured = await HotkeyCapture.NextAsync(
                    _globalHotkeyService, _hotkeyRegistry, _dialogService, target, "sound",
                    DescribeTarget, message => clip.CaptureMessage = message, capture.Token)
                .ConfigureAwait(true);

            if (captured is not { } candidate)
            {
                return;
            }

            // Another capture may have superseded this one while the dialog was open.
            if (!capture.IsCancellationRequested)
            {
                _hotkeyRegistry.Bind(target, candidate);
                _toastService.Info(
                    $"\"{candidate.ToDisplayString()}\" assigned to \"{clip.DisplayName}\".");
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by another capture, or the screen closed.
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(CaptureClipHotkeyAsync));
            _toastService.Error("The hotkey could not be captured.");
        }
        finally
        {
            clip.IsCapturingHotkey = false;
            if (ReferenceEquals(_clipHotkeyCaptureCts, capture))
            {
                _clipHotkeyCaptureCts = null;
            }

            capture.Dispose();
        }
    }

    private AsyncDelegateCommand<SoundboardClipViewModel>? _removeClipHotkeyCommand;

    public AsyncDelegateCommand<SoundboardClipViewModel> RemoveClipHotkeyCommand =>
        _removeClipHotkeyCommand ??= new AsyncDelegateCommand<SoundboardClipViewModel>(RemoveClipHotkeyAsync, true);

    private async Task RemoveClipHotkeyAsync(SoundboardClipViewModel? clip)
    {
        if (clip is null || !clip.HasHotkey)
        {
            return;
        }

        bool confirmed;
        try
        {
            confirmed = await _dialogService.ConfirmAsync(
                    $"Remove the \"{clip.HotkeyText}\" hotkey from \"{clip.DisplayName}\"?",
                    "Remove hotkey",
                    VisitToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!confirmed || !clip.HasHotkey)
        {
            return;
        }

        _hotkeyRegistry.Unbind(ClipTarget(clip.Id));
    }

    protected override void OnDisposing()
    {
        // Stop listening so a disposed view model cannot be reached by a stray event on a long-lived service.
        _playbackService.PlaybackEnded -= OnPlaybackEnded;
        _hotkeyRegistry.Triggered -= OnHotkeyTriggered;
        _hotkeyRegistry.BindingChanged -= OnHotkeyBindingChanged;
    }

    public SoundboardViewModel(
        ISoundboardCatalogService catalogService,
        ISoundboardVolumeService volumeService,
        ISoundboardPlaybackService playbackService,
        ISoundboardStreamMixer streamMixer,
        IHotkeyRegistry hotkeyRegistry,
        IGlobalHotkeyService globalHotkeyService,
        IToastService toastService,
        IDialogService dialogService,
        IUiDispatcher uiDispatcher,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _catalogService = catalogService;
        _volumeService = volumeService;
        _playbackService = playbackService;
        _streamMixer = streamMixer;
        _hotkeyRegistry = hotkeyRegistry;
        _globalHotkeyService = globalHotkeyService;
        _toastService = toastService;
        _dialogService = dialogService;
        _uiDispatcher = uiDispatcher;

        _playbackService.PlaybackEnded += OnPlaybackEnded;
        _hotkeyRegistry.Triggered += OnHotkeyTriggered;
        _hotkeyRegistry.BindingChanged += OnHotkeyBindingChanged;
    }

    protected override Task InitializeAsync(CancellationToken token) => LoadClipsAsync(token);
}
