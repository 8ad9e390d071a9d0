using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using MvxAdapter.Mvvm;
using Ralsaro.Models;
using Ralsaro.Services;
using XWinUI.Controls;
using XWinUI.Services;

namespace Ralsaro.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly IAudioDeviceService _audioDeviceService;

    // Watches the operating system's device topology for changes. The Select Microphone
    // dropdown must follow whatever the user has plugged in right now, with no restart.
    private readonly IAudioDeviceWatcher _audioDeviceWatcher;
    private readonly IInputDeviceSelectionService _inputDeviceSelectionService;
    private readonly IVoiceCatalogService _voiceCatalogService;
    private readonly IVoiceEngineHost _voiceEngineHost;
    private readonly IVoiceModelStoreService _voiceModelStore;
    private readonly IVoiceLatencyModeService _voiceLatencyModeService;
    private readonly ISpeakerOutputWarningService _speakerOutputWarningService;

    /// <summary>
    /// The global hotkey layer. Voice hotkeys register here under
    /// <see cref="AppHotkeyScope.Voice"/>, so a pressed combo switches the selected voice from
    /// any app, not just this window.
    /// </summary>
    private readonly IHotkeyRegistry _hotkeyRegistry;

    /// <summary>
    /// Arms a press-to-bind capture. An unfocused XWinUI window receives no key events, so a
    /// capture against an inactive Ralsaro window would otherwise silently assign nothing.
    /// </summary>
    private readonly IGlobalHotkeyService _globalHotkeyService;

    private readonly IToastService _toastService;
    private readonly IDialogService _dialogService;
    private readonly IThemeService _themeService;

    /// <summary>
    /// Marshals background notifications onto the UI thread.
    /// </summary>
    private readonly IUiDispatcher _uiDispatcher;

    private bool _isDeviceWatcherSubscribed;

    /// <summary>
    /// The ID the operating system uses for its own microphone selection — the entry shown for
    /// follow-the-system-default.
    /// </summary>
    private const string DefaultDeviceId = "default";

    /// <summary>Marks a persisted selection that is no longer present in the current endpoint list.</summary>
    private const string DisconnectedSuffix = " (disconnected)";

    /// <summary>
    /// True while <see cref="AvailableMicrophones"/> and <see cref="SelectedMicrophone"/> are
    /// being reconciled by the application itself — a rebuild of the list, or applying a change
    /// that originated elsewhere. Such changes must not be written back out as a new preference,
    /// or every device notification would re-announce what was already decided.
    /// </summary>
    private bool _isReconcilingDevices;

    private MicrophoneDevice? _selectedMicrophone;

    public ObservableCollection<MicrophoneDevice> AvailableMicrophones { get; } = [];

    /// <summary>
    /// Removes the "(disconnected)" suffix appended to a remembered device that is no longer present.
    /// </summary>
    private static string StripDisconnectedSuffix(string displayName)
    =>
        displayName.EndsWith(DisconnectedSuffix, StringComparison.Ordinal)
            ? displayName[..^DisconnectedSuffix.Length]
            : displayName;

    public MicrophoneDevice? SelectedMicrophone
    {
        get => _selectedMicrophone;
        set
        {
            // A user choice is published only when the value actually changed and the app is not
            // reconciling.
            if (SetProperty(ref _selectedMicrophone, value) && !_isReconcilingDevices)
            {
                PublishSelectedMicrophone(value);
            }
        }
    }

    /// <summary>
    /// Records a user-made microphone choice as the new shared preference. Callers that are
    /// merely <i>reflecting</i> a preference someone else published must not call this — they
    /// would echo it straight back and ping-pong between the two view models.
    /// </summary>
    private void PublishSelectedMicrophone(MicrophoneDevice? device)
    =>
        _inputDeviceSelectionService.SelectedMicrophone = NormalizePreference(device);

    /// <summary>
    /// Strips the disconnected marker so a preference is stored under the device's own name.
    /// </summary>
    private static MicrophoneDevice? NormalizePreference(MicrophoneDevice? device)
    =>
        device is null ? null : device with { DisplayName = StripDisconnectedSuffix(device.DisplayName) };

    private static readonly MicrophoneDevice SystemDefaultDevice = new(DefaultDeviceId, "System default");

    private bool _isRefreshingDevices;

    public bool IsRefreshingDevices
    {
        get => _isRefreshingDevices;
        set
        {
            if (SetProperty(ref _isRefreshingDevices, value))
            {
                RaiseBusyStateChanged();
            }
        }
    }

    private AsyncDelegateCommand? _refreshDevicesCommand;

    public AsyncDelegateCommand RefreshDevicesCommand =>
        _refreshDevicesCommand ??= new AsyncDelegateCommand(() => RefreshDevicesAsync(VisitToken));

    private async Task RefreshDevicesAsync(CancellationToken cancellationToken)
    {
        // A call made while a refresh is in flight returns immediately rather than waiting. A
        // device notification during a fetch is therefore not queued.
        if (IsRefreshingDevices)
        {
            return;
        }

        IsRefreshingDevices = true;

        IReadOnlyList<MicrophoneDevice> devices;
        try
        {
            devices = await _audioDeviceService.GetMicrophonesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this call's own token ends quietly. Any other
            // OperationCanceledException falls through to the general handler and shows the error
            // message.
            return;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(RefreshDevicesAsync));
            SetMessage("devices", "Microphones could not be refreshed.", MessageSeverity.Error);
            return;
        }
        finally
        {
            // The busy flag drops before the list is rebuilt. The rebuild below runs synchronously
            // after an await that resumes on the captured context, so a second refresh cannot
            // interleave with it.
            IsRefreshingDevices = false;
        }

        // Prefer the shared preference over this view model's own selection; devices are
        // matched by ID, so a stored display name never has to equal the hardware's.
        var preference = _inputDeviceSelectionService.SelectedMicrophone
            ?? SelectedMicrophone;
        // With no preference at all, the "default" ID selects the system default entry.
        var preferredId = preference?.Id ?? DefaultDeviceId;

        // The list is about to be rebuilt and the selection re-applied; any change observed
        // along the way is the application catching up with itself, not the user choosing, and
        // must not be published as a new preference.
        _isReconcilingDevices = true;
        try
        {
            AvailableMicrophones.Clear();
            // The system default entry is always at index 0. That guarantees the
            // AvailableMicrophones[0] fallback below never indexes an empty list, even when no
            // devices are reported.
            AvailableMicrophones.Add(SystemDefaultDevice);
            foreach (var device in devices)
            {
                AvailableMicrophones.Add(device);
            }

            // A microphone that is still remembered but is no longer reported is kept in the
            // list, marked disconnected, rather than silently switching to another device.
            if (preference is not null && preference.Id != DefaultDeviceId
                && devices.All(microphone => microphone.Id != preference.Id))
            {
                // The suffix is stripped before it is appended again. A remembered "Mic
                // (disconnected)" therefore stays "Mic (disconnected)" instead of gaining a second
                // suffix.
                AvailableMicrophones.Add(new MicrophoneDevice(
                    preference.Id,
                    StripDisconnectedSuffix(preference.DisplayName) + DisconnectedSuffix));
            }

            ClearMessage("devices");

            // Falls back to the system default entry when the preferred device is not listed.
            SelectedMicrophone = AvailableMicrophones.FirstOrDefault(microphone => microphone.Id == preferredId)
                ?? AvailableMicrophones[0];
        }
        finally
        {
            _isReconcilingDevices = false;
        }

        // If the shared preference named something that is no longer present, the list now
        // decides which device is actually in use — write that back, so that "remembered" and
        // "in effect" stay the same thing and the two panels agree.
        if (_inputDeviceSelectionService.SelectedMicrophone?.Id != SelectedMicrophone?.Id)
        {
            // Example: with no stored preference the service holds null, while the list falls back
            // to the "default" entry. The IDs differ (null vs "default"), so the system default is
            // published. When that comes back through SelectedMicrophoneChanged,
            // MirrorSharedPreference finds matching IDs and returns without echoing.
            PublishSelectedMicrophone(SelectedMicrophone);
        }
    }

    /// <summary>
    /// Called when Windows reports that the set of audio endpoints (or their state) has changed.
    /// Marshals to the UI thread and reuses the ordinary <see cref="RefreshDevicesAsync"/> path
    /// so the list and the preference-matching logic are identical to a manual refresh.
    /// </summary>
    private void AudioDeviceWatcher_InputDevicesChanged(object? sender, EventArgs e)
    =>
        _uiDispatcher.Post(() => SafeFireAsync(() => RefreshDevicesAsync(VisitToken), nameof(RefreshDevicesAsync)));

    /// <summary>
    /// Another screen changed the shared microphone preference. Reconcile the displayed
    /// selection with the published preference instead of leaving this view showing a stale
    /// device until the user navigates away and back.
    ///
    /// Must reflect the preference rather than assigning <see cref="SelectedMicrophone"/>
    /// directly: that setter would publish the value straight back, re-firing the event and
    /// bouncing the same change between the two view models with no terminating condition.
    /// </summary>
    private void InputDeviceSelectionService_SelectedMicrophoneChanged(
        object? sender, MicrophoneDevice microphone)
    =>
        _uiDispatcher.Post(() => MirrorSharedPreference(microphone));

    /// <summary>
    /// Reflects the shared microphone preference into <see cref="AvailableMicrophones"/> /
    /// <see cref="SelectedMicrophone"/> without treating it as a new user choice.
    /// </summary>
    private void MirrorSharedPreference(MicrophoneDevice? microphone)
    {
        // A posted callback can run after the view model has been disposed. The collections must
        // not be touched then.
        if (IsDisposed)
        {
            return;
        }

        // No preference is treated as the system default.
        var targetId = microphone?.Id ?? DefaultDeviceId; // no preference ≡ system default

        if (SelectedMicrophone?.Id == targetId)
        {
            return; // already in agreement — also what stops publish/mirror echoing
        }

        var match = AvailableMicrophones.FirstOrDefault(device => device.Id == targetId);
        if (match is null)
        {
            // The preference names a device this list does not carry yet. Rebuild the list —
            // RefreshDevicesAsync keeps disconnected preferences visible, so the rebuild's own
            // reconciliation lands on the right device without publishing anything.
            SafeFireAsync(() => RefreshDevicesAsync(VisitToken), nameof(RefreshDevicesAsync));
            return;
        }

        // Assigning under the reconciling flag updates the view without the setter publishing the
        // value back to the shared service.
        _isReconcilingDevices = true;
        try
        {
            SelectedMicrophone = match;
        }
        finally
        {
            _isReconcilingDevices = false;
        }
    }

    /// <summary>
    /// Subscribes to device-topology changes. Called on <see cref="OnEntered"/> rather than from
    /// the constructor, so the list is only kept live while the page is shown.
    /// </summary>
    private void SubscribeToDeviceChanges()
    {
        // OnEntered runs on every visit. Without this guard, a second subscription would trigger
        // two refreshes per device notification. The guard also lets OnDisposing unsubscribe
        // unconditionally.
        if (_isDeviceWatcherSubscribed)
        {
            return;
        }

        _audioDeviceWatcher.InputDevicesChanged += AudioDeviceWatcher_InputDevicesChanged;
        _isDeviceWatcherSubscribed = true;
    }

    private void UnsubscribeFromDeviceChanges()
    {
        if (!_isDeviceWatcherSubscribed)
        {
            return;
        }

        _audioDeviceWatcher.InputDevicesChanged -= AudioDeviceWatcher_InputDevicesChanged;
        _isDeviceWatcherSubscribed = false;
    }

    private VoiceCardViewModel? _selectedVoice;

    /// <summary>
    /// True while <see cref="ApplyVoiceFilters"/> is rebuilding <see cref="FilteredVoices"/>.
    /// Emptying and refilling the collection makes the two-way selector deselect and then
    /// re-select, and those transient values must not reach the active-voice handling below.
    /// </summary>
    private bool _isApplyingVoiceFilters;

    public VoiceCardViewModel? SelectedVoice
    {
        get => _selectedVoice;
        set
        {
            // Cards are compared by identity, so an equal-looking card from a reload is still a
            // change.
            if (ReferenceEquals(_selectedVoice, value))
            {
                return;
            }

            // Rebuilding the filtered list makes the selector clear its selection for a moment;
            // keep the current voice selected and re-sync the bindings to that unchanged value
            // instead of entering voice handling.
            if (value is null && _isApplyingVoiceFilters && _selectedVoice is not null)
            {
                RaisePropertyChanged(nameof(SelectedVoice));
                return;
            }

            // A card that cannot be selected is refused, and the bindings are re-synced to the
            // current voice.
            if (value is not null && !value.IsSelectable)
            {
                // Clearing IsSelected cannot re-enter this setter, because
                // VoiceCard_PropertyChanged only reacts to a card becoming selected.
                value.IsSelected = false;
                RaisePropertyChanged(nameof(SelectedVoice));
                return;
            }

            if (_selectedVoice is not null)
            {
                // Deselecting the previous card likewise raises nothing, since false is ignored by
                // the card handler.
                _selectedVoice.IsSelected = false;
            }

            _selectedVoice = value;

            if (_selectedVoice is not null)
            {
                // _selectedVoice is assigned before the card is marked selected on purpose.
                // Setting IsSelected raises the card's PropertyChanged, which calls this setter
                // again. By then ReferenceEquals matches and it returns at once. In the reverse
                // order it would recurse.
                _selectedVoice.IsSelected = true;

                // Switching voices resets the tuning to the new voice's defaults.
                ActiveTuning.ResetToDefaults(_selectedVoice.Pitch, null);
            }

            // A voice switch cancels any in-flight hotkey capture, so an assignment made
            // against the old voice can never land on the new one.
            _voiceHotkeyCaptureCts?.Cancel();

            RaisePropertyChanged(nameof(SelectedVoice));
            RaisePropertyChanged(nameof(SelectedVoiceDisplayName));
            RaisePropertyChanged(nameof(SelectedVoiceAvatarUri));
            RaisePropertyChanged(nameof(IsTuningEnabled));
            RaisePropertyChanged(nameof(TuningHeaderOpacity));

            ApplyActiveVoiceToEngine();

            RefreshEngineStatusBadge();
        }
    }

    /// <summary>
    /// A card checked from the view becomes the selected voice. Unchecking is ignored; deselection
    /// only happens through SelectedVoice.
    /// </summary>
    private void VoiceCard_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VoiceCardViewModel.IsSelected)
            && sender is VoiceCardViewModel card
            && card.IsSelected)
        {
            SelectedVoice = card;
        }
    }

    public string SelectedVoiceDisplayName =>
        SelectedVoice?.DisplayName ?? "No Voice Selected";

    public Uri? SelectedVoiceAvatarUri =>
        SelectedVoice?.AvatarUri;

    /// <summary>
    /// Tuning has no effect while the unprocessed voice is selected.
    /// </summary>
    public bool IsTuningEnabled => !(SelectedVoice?.IsNoEffect ?? false);

    public double TuningHeaderOpacity => IsTuningEnabled ? 1.0 : 0.6;

    private DelegateCommand<string>? _resetTuningParameterCommand;
    public DelegateCommand<string> ResetTuningParameterCommand =>
        _resetTuningParameterCommand ??= new DelegateCommand<string>(parameter =>
        {
            var tuning = ActiveTuning;
            switch (parameter)
            {
                case "gain":
                    tuning.Gain = EngineTuningViewModel.DefaultGain;
                    break;
                case "pitch":
                    tuning.PitchHz = tuning.DefaultPitchHz;
                    break;
                case "intonation":
                    tuning.Intonation = tuning.DefaultIntonation;
                    break;
                case "formant":
                    tuning.FormantSemitones = EngineTuningViewModel.DefaultFormant;
                    break;
                case "reverb":
                    tuning.Reverb = EngineTuningViewModel.DefaultReverb;
                    break;
            }
        });

    private const string VoiceLoadingToastKey = "voice-loading";
    private const string VoiceReadyToastKey = "voice-ready";

    /// <summary>
    /// Pushes the selected voice's active model and bypass state to the engine. A voice whose
    /// model is not yet ready is loaded on demand with a visible loading notification; a newer
    /// selection supersedes an in-flight load, whose completion is then discarded.
    /// </summary>
    private void ApplyActiveVoiceToEngine()
    {
        // This snapshot is what ActivateVoiceAsync later compares against _selectedVoice to detect
        // a superseded load.
        var voice = _selectedVoice;
        if (voice is null)
        {
            return;
        }

        if (voice.IsNoEffect)
        {
            _toastService.Dismiss(VoiceLoadingToastKey);
            _toastService.Dismiss(VoiceReadyToastKey);
            UpdateEngineBypass();
            return;
        }

        // The task is discarded deliberately, because ActivateVoiceAsync handles its own errors.
        // The load uses LifetimeToken rather than VisitToken.
        _ = ActivateVoiceAsync(voice, LifetimeToken);
    }

    private async Task ActivateVoiceAsync(VoiceCardViewModel voice, CancellationToken cancellationToken)
    {
        try
        {
            if (!_voiceEngineHost.IsModelReady(voice.ModelId))
            {
                // A resident-but-unselected model loads silently (re-selection without a
                // notification); only a genuine model load announces itself as loading.
                if (!_voiceEngineHost.IsModelResident(voice.ModelId))
                {
                    _toastService.Dismiss(VoiceReadyToastKey);
                    _toastService.Show(new ToastRequest(
                        $"Loading voice “{voice.DisplayName}”…",
                        Severity: ToastSeverity.Info,
                        Key: VoiceLoadingToastKey));
                }

                var loaded = await _voiceEngineHost
                    .EnsureModelLoadedAsync(voice.ModelId, cancellationToken)
                    .ConfigureAwait(true);

                // A newer selection superseded this load; let its own activation handle it.
                if (!ReferenceEquals(_selectedVoice, voice))
                {
                    return;
                }

                if (!loaded)
                {
                    _toastService.Show(new ToastRequest(
                        $"Couldn’t load voice “{voice.DisplayName}”.",
                        Severity: ToastSeverity.Error,
                        Key: VoiceLoadingToastKey));
                    return;
                }
            }

            // Every tuning value is pushed, not just changed ones. The newly active model starts
            // from the full current tuning, including the defaults reset in the SelectedVoice
            // setter.
            var tuning = ActiveTuning;
            _voiceEngineHost.SetTargetPitchHz(tuning.PitchHz);
            _voiceEngineHost.SetIntonation(tuning.Intonation);
            _voiceEngineHost.SetFormantSemitones(tuning.FormantSemitones);
            _voiceEngineHost.SetOutputGainDb(GainPercentToDb(tuning.Gain));
            _voiceEngineHost.SetReverb(tuning.Reverb);
            UpdateEngineBypass();
            _toastService.Show(new ToastRequest(
                $"Voice “{voice.DisplayName}” is ready.",
                Severity: ToastSeverity.Success,
                Key: VoiceReadyToastKey));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Logger.LogError(exception, "Activating voice '{Voice}' failed.", voice.DisplayName);
            _toastService.Show(new ToastRequest(
                $"Couldn’t load voice “{voice.DisplayName}”.",
                Severity: ToastSeverity.Error,
                Key: VoiceLoadingToastKey));
        }
    }

    /// <summary>
    /// Bypass is on only for the unprocessed voice. With no voice selected, bypass is off.
    /// </summary>
    private void UpdateEngineBypass()
        => _voiceEngineHost.SetBypass(_selectedVoice?.IsNoEffect ?? false);

    private void ActiveTuning_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not EngineTuningViewModel tuning)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(EngineTuningViewModel.Gain):
                _voiceEngineHost.SetOutputGainDb(GainPercentToDb(tuning.Gain));
                break;
            case nameof(EngineTuningViewModel.PitchHz):
                _voiceEngineHost.SetTargetPitchHz(tuning.PitchHz);
                break;
            case nameof(EngineTuningViewModel.Intonation):
                _voiceEngineHost.SetIntonation(tuning.Intonation);
                break;
            case nameof(EngineTuningViewModel.FormantSemitones):
                _voiceEngineHost.SetFormantSemitones(tuning.FormantSemitones);
                break;
            case nameof(EngineTuningViewModel.Reverb):
                _voiceEngineHost.SetReverb(tuning.Reverb);
                break;
        }
    }

    /// <summary>
    /// Maps the 0–200% gain slider to decibels relative to unity: 100% is unity (0 dB),
    /// 200% is +6 dB, and 0% is -∞ dB (silence).
    /// </summary>
    private static double GainPercentToDb(double percent)
        => percent <= 0 ? double.NegativeInfinity : 20.0 * Math.Log10(percent / 100.0);

    private const string AllCategory = "All";

    private string _searchText = string.Empty;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                ApplyVoiceFilters();
            }
        }
    }

    public ObservableCollection<VoiceCardViewModel> AvailableVoices { get; } = [];

    public ObservableCollection<VoiceCardViewModel> FilteredVoices { get; } = [];

    public ObservableCollection<VoiceCategoryFilterViewModel> VoiceCategories { get; } = [];

    private string _selectedCategory = AllCategory;

    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                ApplyVoiceFilters();
            }
        }
    }

    private bool _isLoadingVoices;

    public bool IsLoadingVoices
    {
        get => _isLoadingVoices;
        set
        {
            if (SetProperty(ref _isLoadingVoices, value))
            {
                RaiseBusyStateChanged();
            }
        }
    }

    /// <summary>
    /// The fixed first entry of the card grid — an unprocessed voice that does not depend on
    /// any downloaded model.
    /// </summary>
    private VoiceCardViewModel? _naturalVoice;

    public EngineTuningViewModel ActiveTuning { get; } = new EngineTuningViewModel();

    private DelegateCommand<VoiceCardViewModel>? _downloadVoiceCommand;

    public DelegateCommand<VoiceCardViewModel> DownloadVoiceCommand =>
        _downloadVoiceCommand ??= new DelegateCommand<VoiceCardViewModel>(voice =>
        {
            // Cards that cannot be downloaded are ignored, as is a null parameter.
            if (voice is not null && voice.CanDownload)
            {
                _voiceModelStore.StartDownload(voice.Profile);
            }
        });

    /// <summary>
    /// The model store raises this on background threads (download prepare/install stages,
    /// cancellation uninstalls), while the voice cards are ordinary view-bound properties —
    /// every card mutation must therefore happen on the UI thread.
    /// </summary>
    private void OnVoiceModelStatusChanged(object? sender, VoiceModelStatus status)
    {
        // When already on the UI thread the status is applied inline, avoiding a needless post.
        if (_uiDispatcher.HasThreadAccess)
        {
            ApplyVoiceModelStatus(status);
            return;
        }

        _uiDispatcher.Post(() => ApplyVoiceModelStatus(status));
    }

    private void ApplyVoiceModelStatus(VoiceModelStatus status)
    {
        if (IsDisposed)
        {
            return;
        }

        var voice = AvailableVoices.FirstOrDefault(voice =>
            string.Equals(voice.ModelId, status.ModelId, StringComparison.Ordinal));

        if (voice is null)
        {
            // No card for this model yet; LoadVoicesAsync seeds every card from the store when
            // it builds the list.
            return;
        }

        // This is evaluated against the card's state before the status is applied. A repeated
        // Installed status for an already installed card therefore raises no second toast.
        var newlyInstalled = status.State == VoiceModelState.Installed && !voice.IsInstalled;
        voice.ApplyModelStatus(status);
        if (newlyInstalled)
        {
            // Announce a download only the first time it completes.
            _toastService.Success($"Voice “{voice.DisplayName}” downloaded.");
        }
    }

    private DelegateCommand<VoiceCategoryFilterViewModel>? _filterVoicesCommand;

    public DelegateCommand<VoiceCategoryFilterViewModel> FilterVoicesCommand =>
        _filterVoicesCommand ??= new DelegateCommand<VoiceCategoryFilterViewModel>(category =>
        {
            if (category is not null)
            {
                SelectedCategory = category.DisplayName;
            }
        });

    private async Task LoadVoicesAsync(CancellationToken cancellationToken)
    {
        if (IsLoadingVoices)
        {
            return;
        }

        IsLoadingVoices = true;

        IReadOnlyList<VoiceProfile> voices;
        try
        {
            voices = await _voiceCatalogService.GetVoicesAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(LoadVoicesAsync));
            SetMessage("voices", "Voices could not be loaded.", MessageSeverity.Error);
            return;
        }
        finally
        {
            IsLoadingVoices = false;
        }

        // Handlers are detached from the old cards before they are dropped. A stale card could
        // otherwise still drive SelectedVoice.
        foreach (var voice in AvailableVoices)
        {
            voice.PropertyChanged -= VoiceCard_PropertyChanged;
        }
        AvailableVoices.Clear();

        _naturalVoice = new VoiceCardViewModel(_voiceCatalogService.GetNaturalVoice(), true);
        SeedVoiceHotkey(_naturalVoice);
        _naturalVoice.PropertyChanged += VoiceCard_PropertyChanged;
        AvailableVoices.Add(_naturalVoice);
        foreach (var voice in voices)
        {
            var card = new VoiceCardViewModel(voice, false) { ModelId = voice.ModelId };
            // This seeds each card from the store's current status. Downloads that finished before
            // the catalog loaded still show as installed, since status events for models without a
            // card are ignored.
            card.ApplyModelStatus(_voiceModelStore.GetStatus(voice.ModelId));
            SeedVoiceHotkey(card);
            card.PropertyChanged += VoiceCard_PropertyChanged;
            AvailableVoices.Add(card);
        }

        RebuildCategories(voices);
        ApplyVoiceFilters();

        // Ensure a voice is selected so that the displayname and preview tuning reflect the intent
        SelectedVoice ??= _naturalVoice;
    }

    /// <summary>
    /// Rebuilds the filter chips from the live catalog so a newly added voice category surfaces
    /// here without a code change. "All" is always first; the current selection falls back to
    /// "All" if its category is no longer present.
    /// </summary>
    private void RebuildCategories(IReadOnlyList<VoiceProfile> voices)
    {
        VoiceCategories.Clear();
        VoiceCategories.Add(new VoiceCategoryFilterViewModel(AllCategory));
        // Categories are de-duplicated case-insensitively. "Male" and "male" yield a single chip
        // spelled as the first occurrence.
        foreach (var category in voices
                     .Select(voice => voice.Category)
                     .Where(category => !string.IsNullOrWhiteSpace(category))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            VoiceCategories.Add(new VoiceCategoryFilterViewModel(category));
        }

        // Reassigning SelectedCategory re-runs the filters through its setter.
        if (VoiceCategories.All(category =>
                !category.DisplayName.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase)))
        {
            SelectedCategory = AllCategory;
        }
    }

    private void ApplyVoiceFilters()
    {
        var searchTerm = SearchText.Trim();

        foreach (var category in VoiceCategories)
        {
            category.IsSelected = category.DisplayName.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase);
        }

        // The unprocessed voice is excluded here because it is inserted separately at the head of
        // the list. Search matches the description text only.
        var filteredVoices = AvailableVoices
            .Where(voice => !voice.IsNoEffect)
            .Where(voice => SelectedCategory == AllCategory || voice.Category.Equals(SelectedCategory, StringComparison.OrdinalIgnoreCase))
            .Where(voice => string.IsNullOrWhiteSpace(searchTerm)
                || (voice.Description.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)));
        // Only the "All" view is reordered by Profile.Order. A single category keeps catalog
        // order.
        if (SelectedCategory == AllCategory)
        {
            filteredVoices = filteredVoices.OrderBy(voice => voice.Profile.Order);
        }

        var nextVisibleVoices = filteredVoices.ToArray();

        // The unprocessed voice always leads the list. While the list is rebuilt, the
        // selector's transient deselection must not reach SelectedVoice.
        _isApplyingVoiceFilters = true;
        try
        {
            FilteredVoices.Clear();
            if (_naturalVoice is not null)
            {
                FilteredVoices.Add(_naturalVoice);
            }
            foreach (var visibleVoice in nextVisibleVoices)
            {
                FilteredVoices.Add(visibleVoice);
            }
        }
        finally
        {
            _isApplyingVoiceFilters = false;
        }

        // If the selection survived the filter, re-assert it: clearing and rebuilding the
        // collection can transiently drop the selector's selection even though the value is
        // unchanged, and the visible card must always reflect SelectedVoice.
        if (SelectedVoice is not null && FilteredVoices.Contains(SelectedVoice))
        {
            SelectedVoice.IsSelected = true;
        }
    }

    private string _engineState = "Standby";

    public string EngineState
    {
        get => _engineState;
        set => SetProperty(ref _engineState, value);
    }

    private bool _isEngineRunning;

    public bool IsEngineRunning
    {
        get => _isEngineRunning;
        set => SetProperty(ref _isEngineRunning, value);
    }

    public VoiceEngineStatusBadgeViewModel EngineStatusBadge { get; } = new();

    private bool _isOutputToSpeakerEnabled;

    public bool IsOutputToSpeakerEnabled
    {
        get => _isOutputToSpeakerEnabled;
        set
        {
            // The sync flag is checked after SetProperty has stored the value. A revert therefore
            // still updates the bound switch, but it never reaches the engine or reopens the
            // confirmation.
            if (!SetProperty(ref _isOutputToSpeakerEnabled, value) || _isSyncingOutputToSpeaker)
            {
                return;
            }

            if (!value)
            {
                // Turning the route off needs no confirmation and takes effect immediately.
                _voiceEngineHost.IsSpeakerOutputEnabled = false;
                return;
            }

            // The switch already shows "on" while the dialog is open. The engine route is enabled
            // only after consent, in ConfirmSpeakerOutputAsync.
            SafeFireAsync(() => ConfirmSpeakerOutputAsync(LifetimeToken), nameof(ConfirmSpeakerOutputAsync));
        }
    }

    /// <summary>
    /// The live output can be played through open speakers, which may be picked up by the
    /// microphone and echo or feed back. Turning the route on therefore needs an explicit
    /// acknowledgement — unless the user has opted out of the advisory — and any outcome of
    /// that elicitation that is not consent leaves the route off.
    /// </summary>
    private async Task ConfirmSpeakerOutputAsync(CancellationToken cancellationToken)
    {
        var confirmed = false;
        try
        {
            if (_speakerOutputWarningService.IsWarningSuppressed)
            {
                confirmed = true;
                // Returning from inside the try still runs the finally block. With the advisory
                // suppressed, the route is therefore switched on there, with no dialog shown.
                return;
            }

            var outcome = await _dialogService.ShowAsync(new DialogRequest(
                    "Your processed voice will play through your speakers and may be picked up by " +
                    "your microphone, causing echo or loud feedback. \n" +
                    "Use headphones to prevent this.",
                    "Output To Speaker",
                    DialogButtons.OkCancel,
                    DialogSeverity.Warning,
                    PrimaryText: "Turn On",
                    CheckBoxText: "Don't show this warning again"),
                cancellationToken)
                .ConfigureAwait(true);

            // Cancel, closing the dialog, or any result other than the primary button leaves
            // confirmed false. The finally block then turns the switch back off. An exception or
            // cancellation thrown by ShowAsync takes the same revert path before it propagates.
            if (outcome.Result != DialogResult.Primary)
            {
                return;
            }

            if (outcome.IsCheckBoxChecked)
            {
                _speakerOutputWarningService.IsWarningSuppressed = true;
            }

            confirmed = true;
        }
        finally
        {
            if (confirmed)
            {
                _voiceEngineHost.IsSpeakerOutputEnabled = true;
            }
            else
            {
                RevertOutputToSpeakerSwitch();
            }
        }
    }

    /// <summary>
    /// Returns the route switch — and the remembered setting — to "off", without the
    /// confirmation path firing again.
    /// </summary>
    private void RevertOutputToSpeakerSwitch()
    {
        _isSyncingOutputToSpeaker = true;
        try
        {
            IsOutputToSpeakerEnabled = false;
            _voiceEngineHost.IsSpeakerOutputEnabled = false;
        }
        finally
        {
            _isSyncingOutputToSpeaker = false;
        }
    }

    private bool _isSyncingOutputToSpeaker;

    private VoiceLatencyMode _latencyMode;

    public VoiceLatencyMode LatencyMode
    {
        get => _latencyMode;
        private set
        {
            if (SetProperty(ref _latencyMode, value))
            {
                RaisePropertyChanged(nameof(IsHighQualityMode));
                RaisePropertyChanged(nameof(IsLowLatencyMode));
            }
        }
    }

    public bool IsHighQualityMode => LatencyMode == VoiceLatencyMode.HighQuality;
    public bool IsLowLatencyMode => LatencyMode == VoiceLatencyMode.LowLatency;

    private AsyncDelegateCommand<string>? _selectLatencyModeCommand;

    public AsyncDelegateCommand<string> SelectLatencyModeCommand =>
        _selectLatencyModeCommand ??= new AsyncDelegateCommand<string>(
            (parameter, token) => SelectLatencyModeAsync(parameter, token));

    private async Task SelectLatencyModeAsync(string? parameter, CancellationToken cancellationToken)
    {
        // An unparsable parameter or the mode already in effect is a no-op. Enum.TryParse is
        // case-sensitive here.
        if (!Enum.TryParse<VoiceLatencyMode>(parameter, out var mode) || mode == LatencyMode)
        {
            return;
        }

        try
        {
            if (mode == VoiceLatencyMode.LowLatency && !_voiceLatencyModeService.IsLowLatencyWarningSuppressed)
            {
                var outcome = await _dialogService.ShowAsync(new DialogRequest(
                        "Low Latency mode may cause audio stuttering or lag on devices with limited CPU performance. " +
                        "If this occurs, switch back to High Quality mode.",
                        "Low Latency Mode",
                        DialogButtons.OkCancel,
                        DialogSeverity.Warning,
                        CheckBoxText: "Don't show this warning again"),
                    cancellationToken)
                    .ConfigureAwait(true);

                if (outcome.Result != DialogResult.Primary)
                {
                    // Declining leaves the current mode untouched, both in memory and in the
                    // persisted service.
                    return;
                }

                if (outcome.IsCheckBoxChecked)
                {
                    _voiceLatencyModeService.IsLowLatencyWarningSuppressed = true;
                }
            }

            // The view property, the persisted mode and the engine geometry are updated together.
            // They change only once the warning has been accepted or skipped.
            LatencyMode = mode;
            _voiceLatencyModeService.Mode = mode;
            PushLatencyGeometry();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(SelectLatencyModeAsync));
            _toastService.Error("Could not change the processing mode.");
        }
    }

    /// <summary>
    /// Applies the current processing mode's fixed stream geometry to the engine host.
    /// </summary>
    private void PushLatencyGeometry()
        => _voiceEngineHost.SetStreamGeometry(EngineStreamGeometry.For(LatencyMode));

    private bool _isEngineOperationRunning;

    public bool IsEngineOperationRunning
    {
        get => _isEngineOperationRunning;
        set
        {
            if (SetProperty(ref _isEngineOperationRunning, value))
            {
                RaiseBusyStateChanged();
            }
        }
    }

    private AsyncDelegateCommand? _startEngineCommand;

    public AsyncDelegateCommand StartEngineCommand =>
        _startEngineCommand ??= new AsyncDelegateCommand(() => StartEngineAsync(VisitToken));

    private async Task StartEngineAsync(CancellationToken cancellationToken)
    {
        if (IsEngineOperationRunning || IsEngineRunning)
        {
            return;
        }

        ClearMessage("engine");
        IsEngineOperationRunning = true;
        EngineState = "Starting";

        try
        {
            // The host owns go-live entirely; a failed attempt leaves nothing to roll back.
            // The timeout bounds how long a stuck engine can hold this flow at "Starting"
            // before an error is shown.
            var outcome = await _voiceEngineHost
                .TryGoLiveAsync(cancellationToken)
                .WaitAsync(GoLiveTimeout, cancellationToken)
                .ConfigureAwait(true);
            if (!outcome.Success)
            {
                Logger.LogWarning(
                    "Go-live to the virtual mic failed: {Reason} — {Detail}",
                    outcome.Reason,
                    outcome.Detail);

                var message = outcome.Reason switch
                {
                    GoLiveFailureReason.DriverMissing =>
                        "Could not find the virtual microphone — make sure the V3T driver is installed.",
                    GoLiveFailureReason.DriverFormatMismatch =>
                        "The installed V3T driver does not match this version of the app — please update the driver.",
                    _ => "The virtual microphone is not ready — please try again.",
                };

                SetMessage("engine", message, MessageSeverity.Warning);
                EngineState = "Standby";
                EngineStatusBadge.Update(VoiceEngineStatus.Offline);
                return;
            }

            IsEngineRunning = true;
            EngineState = "Active";
            RefreshEngineStatusBadge();
        }
        catch (TimeoutException)
        {
            // Ends this attempt regardless of what the engine is still doing.
            Logger.LogError("Go-live did not answer within {Timeout}; abandoning the attempt.", GoLiveTimeout);
            SetMessage("engine", "The virtual microphone is not responding — please try again.",
                MessageSeverity.Warning);
            EngineState = "Standby";
            EngineStatusBadge.Update(VoiceEngineStatus.Offline);
        }
        catch (OperationCanceledException)
        {
            EngineState = "Standby";
            EngineStatusBadge.Update(VoiceEngineStatus.Offline);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(StartEngineAsync));
            SetMessage("engine", "Voice engine could not go live.", MessageSeverity.Error);
            IsEngineRunning = false;
            EngineState = "Engine failed";
            EngineStatusBadge.Update(VoiceEngineStatus.Offline);
        }
        finally
        {
            IsEngineOperationRunning = false;
        }
    }

    private AsyncDelegateCommand? _stopEngineCommand;

    public AsyncDelegateCommand StopEngineCommand =>
        _stopEngineCommand ??= new AsyncDelegateCommand(() => StopEngineAsync(VisitToken));

    private Task StopEngineAsync(CancellationToken cancellationToken)
    {
        // A command fired after the visit has ended does nothing.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        if (IsEngineOperationRunning || !IsEngineRunning)
        {
            return Task.CompletedTask;
        }

        IsEngineOperationRunning = true;

        try
        {
            // The host ends the live route entirely — the virtual microphone falls idle and
            // loopback monitoring stops.
            _voiceEngineHost.StopLive();

            IsEngineRunning = false;
            EngineState = "Standby";
            ClearMessage("engine");
            EngineStatusBadge.Update(VoiceEngineStatus.Offline);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(StopEngineAsync));
            SetMessage("engine", "Voice engine could not be stopped.", MessageSeverity.Error);
            EngineState = "Stop failed";
            // IsEngineRunning stays true after a failed stop, so the badge keeps reflecting a live
            // route.
            RefreshEngineStatusBadge();
        }
        finally
        {
            IsEngineOperationRunning = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the associated state badges aligned with the current live route and selected voice.
    /// </summary>
    private void RefreshEngineStatusBadge()
    {
        if (!IsEngineRunning)
        {
            EngineStatusBadge.Update(VoiceEngineStatus.Offline);
            return;
        }

        // ?: binds more loosely than ??, so this reads as (IsNoEffect ?? false) ? NoEffect :
        // Active. With no voice selected, a running engine shows Active.
        EngineStatusBadge.Update(_selectedVoice?.IsNoEffect ?? false
            ? VoiceEngineStatus.NoEffect
            : VoiceEngineStatus.Active);
    }

    /// <summary>
    /// Every voice is a <see cref="AppHotkeyScope.Voice"/> target; <see cref="HotkeyTarget.Id"/>
    /// is the voice card's profile ID and is the same value the persistence layer keys on.
    /// </summary>
    private static HotkeyTarget VoiceTarget(string voiceId) => new(AppHotkeyScope.Voice, voiceId);

    /// <summary>
    /// Names whatever owns a combo that is about to be overwritten, for the confirmation
    /// prompt. A card pressing the same target as us is ourselves and never prompts.
    /// </summary>
    private string DescribeTarget(HotkeyTarget target) =>
        target.Scope == AppHotkeyScope.Voice
            ? AvailableVoices.FirstOrDefault(v => v.Id == target.Id)?.DisplayName
                ?? "another voice"
            : "a Soundboard sound";

    /// <summary>
    /// Copies the registry's saved combo onto the card. Runs once per catalog load — after
    /// that, <see cref="OnHotkeyBindingChanged"/> keeps the badge in step.
    /// </summary>
    private void SeedVoiceHotkey(VoiceCardViewModel voice) =>
        voice.Hotkey = _hotkeyRegistry.GetBinding(VoiceTarget(voice.Id))?.ToDisplayString();

    /// <summary>
    /// Selects the voice whose combo was just pressed.
    /// </summary>
    private void OnHotkeyTriggered(object? sender, HotkeyTarget target)
    {
        if (target.Scope != AppHotkeyScope.Voice)
        {
            return;
        }

        // Cards are matched by profile Id, the key the hotkey registry stores.
        var voice = AvailableVoices.FirstOrDefault(v => v.Id == target.Id);
        if (voice is not null)
        {
            SelectedVoice = voice;
        }
    }

    private void OnHotkeyBindingChanged(object? sender, HotkeyBindingChange change)
    {
        if (change.Target.Scope != AppHotkeyScope.Voice)
        {
            return;
        }

        var voice = AvailableVoices.FirstOrDefault(v => v.Id == change.Target.Id);
        if (voice is not null)
        {
            voice.Hotkey = change.Hotkey?.ToDisplayString();
        }
    }

    private AsyncDelegateCommand<VoiceCardViewModel>? _setVoiceHotkeyCommand;

    public AsyncDelegateCommand<VoiceCardViewModel> SetVoiceHotkeyCommand =>
        _setVoiceHotkeyCommand ??= new AsyncDelegateCommand<VoiceCardViewModel>(CaptureVoiceHotkeyAsync, true);

    private async Task CaptureVoiceHotkeyAsync(VoiceCardViewModel? voice)
    {
        if (voice is null || !voice.IsSelectable)
        {
            return;
        }

        // Select the voice before listening, and abandon any capture already in flight: a
        // capture is bound to the voice it was started for, and two captures for one card
        // would race each other's completion.
        _voiceHotkeyCaptureCts?.Cancel();
        // This must run before the new source is stored. The setter cancels whatever
        // _voiceHotkeyCaptureCts holds, so selecting afterwards would cancel the capture that is
        // just starting.
        SelectedVoice = voice;

        // The capture is linked to VisitToken, so leaving the page also ends it. Cancelling this
        // source ends it as well, whether from a new capture or a voice switch.
        var capture = CancellationTokenSource.CreateLinkedTokenSource(VisitToken);
        _voiceHotkeyCaptureCts = capture;
        voice.IsCapturingHotkey = true;
        voice.CaptureMessage = null;

        try
        {
            var target = VoiceTarget(voice.Id);
            var captured = await HotkeyCapture.NextAsync(
                    _globalHotkeyService, _hotkeyRegistry, _dialogService, target, "voice",
                    DescribeTarget, message => voice.CaptureMessage = message, capture.Token)
                .ConfigureAwait(true);

            // No combo came back, so nothing is bound and the card keeps its current hotkey.
            if (captured is not { } candidate)
            {
                return;
            }

            // The user may have selected a different voice while the dialog was open.
            if (ReferenceEquals(SelectedVoice, voice))
            {
                // The card's badge is not set here. It follows the registry's BindingChanged
                // notification in OnHotkeyBindingChanged.
                _hotkeyRegistry.Bind(target, candidate);
                _toastService.Info(
                    $"\"{candidate.ToDisplayString()}\" assigned to \"{voice.DisplayName}\".");
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by another capture, or the screen closed.
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "{Operation} failed", nameof(CaptureVoiceHotkeyAsync));
            _toastService.Error("The hotkey could not be captured.");
        }
        finally
        {
            voice.IsCapturingHotkey = false;
            // Only clear the field if it still holds this capture's source. A newer capture may
            // already have replaced it, and clearing that one would leave it impossible to cancel.
            if (ReferenceEquals(_voiceHotkeyCaptureCts, capture))
            {
                _voiceHotkeyCaptureCts = null;
            }

            capture.Dispose();
        }
    }

    private AsyncDelegateCommand<VoiceCardViewModel>? _removeVoiceHotkeyCommand;

    public AsyncDelegateCommand<VoiceCardViewModel> RemoveVoiceHotkeyCommand =>
        _removeVoiceHotkeyCommand ??= new AsyncDelegateCommand<VoiceCardViewModel>(RemoveVoiceHotkeyAsync, true);

    private async Task RemoveVoiceHotkeyAsync(VoiceCardViewModel? voice)
    {
        if (voice is null || !voice.HasHotkey)
        {
            return;
        }

        bool confirmed;
        try
        {
            confirmed = await _dialogService.ConfirmAsync(
                    $"Remove the \"{voice.HotkeyText}\" hotkey from \"{voice.DisplayName}\"?",
                    "Remove hotkey",
                    VisitToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // HasHotkey is re-checked after the prompt, because the binding may have been removed
        // while the dialog was open.
        if (!confirmed || !voice.HasHotkey)
        {
            return;
        }

        // As with binding, the badge is cleared through BindingChanged, not here.
        _hotkeyRegistry.Unbind(VoiceTarget(voice.Id));
    }

    /// <summary>
    /// Upper bound on how long go-live may hold the flow before it is abandoned. Set well above
    /// a legitimate first model load so a slow load is never mistaken for a hang, yet short
    /// enough to free the controls well before the user gives up waiting.
    /// </summary>
    private static readonly TimeSpan GoLiveTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cancels an in-flight voice hotkey capture so its press-to-bind loop cannot complete
    /// after the screen is gone.
    /// </summary>
    private CancellationTokenSource? _voiceHotkeyCaptureCts;

    /// <summary>
    /// Any of the three long-running operations marks the page busy.
    /// </summary>
    public override bool IsBusy => IsRefreshingDevices || IsLoadingVoices || IsEngineOperationRunning;

    protected override void OnDisposing()
    {
        // Stop listening for input reliably so a disposed view model cannot be reactivated
        // by a stray event on a long-lived service.
        ActiveTuning.PropertyChanged -= ActiveTuning_PropertyChanged;
        UnsubscribeFromDeviceChanges();
        _inputDeviceSelectionService.SelectedMicrophoneChanged -= InputDeviceSelectionService_SelectedMicrophoneChanged;
        _voiceModelStore.StatusChanged -= OnVoiceModelStatusChanged;
        _hotkeyRegistry.Triggered -= OnHotkeyTriggered;
        _hotkeyRegistry.BindingChanged -= OnHotkeyBindingChanged;
        _voiceHotkeyCaptureCts?.Dispose();
    }

    public MainViewModel(
        IAudioDeviceService audioDeviceService,
        IAudioDeviceWatcher audioDeviceWatcher,
        IInputDeviceSelectionService inputDeviceSelectionService,
        IVoiceCatalogService voiceCatalogService,
        IVoiceEngineHost voiceEngineHost,
        IVoiceModelStoreService voiceModelStore,
        IVoiceLatencyModeService voiceLatencyModeService,
        ISpeakerOutputWarningService speakerOutputWarningService,
        IHotkeyRegistry hotkeyRegistry,
        IGlobalHotkeyService globalHotkeyService,
        IToastService toastService,
        IDialogService dialogService,
        IThemeService themeService,
        IUiDispatcher uiDispatcher,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _audioDeviceService = audioDeviceService;
        _audioDeviceWatcher = audioDeviceWatcher;
        _inputDeviceSelectionService = inputDeviceSelectionService;
        _voiceCatalogService = voiceCatalogService;
        _voiceEngineHost = voiceEngineHost;
        _voiceModelStore = voiceModelStore;
        _voiceLatencyModeService = voiceLatencyModeService;
        // The field is set directly so construction raises no property change and writes nothing
        // back to the service.
        _latencyMode = _voiceLatencyModeService.Mode;
        _speakerOutputWarningService = speakerOutputWarningService;
        _hotkeyRegistry = hotkeyRegistry;
        _globalHotkeyService = globalHotkeyService;
        _toastService = toastService;
        _dialogService = dialogService;
        _themeService = themeService;
        _uiDispatcher = uiDispatcher;

        // The speaker route starts off until the user turns it on.
        _voiceEngineHost.IsSpeakerOutputEnabled = _isOutputToSpeakerEnabled;

        _hotkeyRegistry.Triggered += OnHotkeyTriggered;
        _hotkeyRegistry.BindingChanged += OnHotkeyBindingChanged;

        _voiceModelStore.StatusChanged += OnVoiceModelStatusChanged;
        // These subscriptions live as long as the view model and are removed in OnDisposing. The
        // device watcher and theme are subscribed per visit instead.
        _inputDeviceSelectionService.SelectedMicrophoneChanged += InputDeviceSelectionService_SelectedMicrophoneChanged;
        ActiveTuning.PropertyChanged += ActiveTuning_PropertyChanged;
    }

    protected override void OnEntered(Microsoft.UI.Xaml.Navigation.NavigationMode navigationMode, object parameter, CancellationToken visitToken)
    {
        SubscribeToDeviceChanges();
        // The theme is read afresh on each entry, because ThemeChanged is not observed while the
        // page is away.
        EngineStatusBadge.ApplyTheme(_themeService.Theme == AppTheme.Dark);
        _themeService.ThemeChanged += ThemeService_ThemeChanged;
        SafeFireAsync(() => RefreshDevicesAsync(visitToken), nameof(RefreshDevicesAsync));
    }

    protected override void OnLeft()
    {
        UnsubscribeFromDeviceChanges();
        _themeService.ThemeChanged -= ThemeService_ThemeChanged;
    }

    private void ThemeService_ThemeChanged(object? sender, AppTheme theme)
        => EngineStatusBadge.ApplyTheme(theme == AppTheme.Dark);

    /// <summary>
    /// Applies the persisted latency mode, then loads the microphone list and the voice
    /// catalog together.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken token)
    {
        // Push the persisted latency mode's geometry before any voice can go live.
        PushLatencyGeometry();

        // Both loads share the initialization token and guard themselves against re-entry. The
        // refresh OnEntered starts while this one is in flight returns early.
        await Task.WhenAll(RefreshDevicesAsync(token), LoadVoicesAsync(token)).ConfigureAwait(true);
    }
}
