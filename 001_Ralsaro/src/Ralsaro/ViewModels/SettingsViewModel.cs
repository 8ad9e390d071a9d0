using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using MvxAdapter.Mvvm;
using Ralsaro.Helpers;
using Ralsaro.Models;
using Ralsaro.Services;
using Microsoft.UI.Xaml.Navigation;
using XWinUI.Services;

namespace Ralsaro.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly IAudioDeviceWatcher _audioDeviceWatcher;

    // Persists the chosen microphone so Voice Changer starts with it. The Voice screen only
    // shows the microphone it is currently using — choosing one belongs here, in Settings.
    private readonly IInputDeviceSelectionService _inputDeviceSelectionService;

    // Persists the manual microphone gain (0–100%).
    private readonly IInputGainService _inputGainService;

    // Both screens talk to the single shared microphone session, so the real-time Input Level
    // shown here is the live microphone level the Voice Changer features bind to. It fires on
    // a background thread, hence the dispatcher marshalling below.
    private readonly IMicrophoneSessionService _microphoneSessionService;

    // Read here for display only: resolving a hotkey's stored id back to the voice the user
    // recorded it for.
    private readonly IVoiceCatalogService _voiceCatalogService;
    private readonly ISoundboardCatalogService _soundboardCatalogService;

    // Downloaded voice models. The list below is a management surface over what is
    // stored locally — assignment still happens on each voice's own screen.
    private readonly IVoiceModelStoreService _voiceModelStore;
    private readonly IVoiceEngineHost _voiceEngineHost;

    // The one shared hotkey store (XWinUI). Voice Changer hotkeys switch the active voice;
    // soundboard hotkeys play their clip. The Settings screen owns no hotkey state of its
    // own — it lists the two scopes' bindings and offers removal/clearing.
    private readonly IHotkeyRegistry _hotkeyRegistry;
    private readonly IDialogService _dialogService;
    private readonly IToastService _toastService;
    private readonly IThemeService _themeService;
    private readonly IUiDispatcher _uiDispatcher;
    private bool _isLevelSubscribed;
    private const string DefaultDeviceId = "default";
    private const string DisconnectedSuffix = " (disconnected)";
    private bool _isReconcilingDevices;

    public ObservableCollection<MicrophoneDevice> AvailableMicrophones { get; } = [];

    private MicrophoneDevice? _selectedMicrophone;

    private double _realtimeVolumeLevel;
    private bool _isInputLive;
    private double _inputGain;
    private bool _isRefreshingDevices;
    private AsyncDelegateCommand? _refreshDevicesCommand;

    // The names behind each hotkey's stored id, read once at setup.
    private readonly List<VoiceProfile> _voiceCatalog = [];
    private readonly List<SoundboardClip> _clipCatalog = [];
    private bool _areCatalogsLoaded;

    // Subscribed only while the Settings page is visible, so a download elsewhere while
    // this page is open updates the list.
    private bool _isModelStatusSubscribed;
    private bool _isFreeingStorage;
    private DelegateCommand<VoiceStorageItemViewModel>? _selectDownloadedVoiceCommand;
    private AsyncDelegateCommand<VoiceStorageItemViewModel>? _removeVoiceModelCommand;
    private AsyncDelegateCommand? _freeUpStorageCommand;

    // Subscribed while the page is visible: a hotkey remapped on the Voice Changer or
    // Soundboard screen must refresh this list. Subscribed in OnEntered, released in OnLeft.
    private bool _isBindingChangedSubscribed;

    // Set for the duration of a bulk removal so per-binding events do not update the
    // list item by item; the scope is rebuilt once instead.
    private bool _isClearingHotkeys;
    private DelegateCommand<HotkeyBindingViewModel>? _selectHotkeyCommand;
    private AsyncDelegateCommand<HotkeyBindingViewModel>? _removeHotkeyCommand;
    private AsyncDelegateCommand? _clearVoiceHotkeysCommand;
    private AsyncDelegateCommand? _clearSoundboardHotkeysCommand;

    public ObservableCollection<VoiceStorageItemViewModel> DownloadedVoices { get; } = [];

    public ObservableCollection<HotkeyBindingViewModel> VoiceHotkeys { get; } = [];

    public ObservableCollection<HotkeyBindingViewModel> SoundboardHotkeys { get; } = [];

    private bool _isDarkThemeSelected;
    private DelegateCommand<string>? _selectThemeCommand;

    public SettingsViewModel(
        IAudioDeviceService audioDeviceService,
        IAudioDeviceWatcher audioDeviceWatcher,
        IInputDeviceSelectionService inputDeviceSelectionService,
        IInputGainService inputGainService,
        IMicrophoneSessionService microphoneSessionService,
        IVoiceCatalogService voiceCatalogService,
        ISoundboardCatalogService soundboardCatalogService,
        IVoiceModelStoreService voiceModelStore,
        IVoiceEngineHost voiceEngineHost,
        IHotkeyRegistry hotkeyRegistry,
        IDialogService dialogService,
        IToastService toastService,
        IThemeService themeService,
        IUiDispatcher uiDispatcher,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _audioDeviceService = audioDeviceService;
        _audioDeviceWatcher = audioDeviceWatcher;
        _inputDeviceSelectionService = inputDeviceSelectionService;
        _inputGainService = inputGainService;
        _microphoneSessionService = microphoneSessionService;
        _voiceCatalogService = voiceCatalogService;
        _soundboardCatalogService = soundboardCatalogService;
        _voiceModelStore = voiceModelStore;
        _voiceEngineHost = voiceEngineHost;
        _hotkeyRegistry = hotkeyRegistry;
        _dialogService = dialogService;
        _toastService = toastService;
        _themeService = themeService;
        _uiDispatcher = uiDispatcher;
        _isDarkThemeSelected = themeService.Theme == AppTheme.Dark;

        _inputGain = inputGainService.Gain;

        // Subscribed for the whole lifetime of this object, not per visit, so a choice made on
        // another screen is mirrored even while this page is hidden. It is released in
        // OnDisposing.
        _inputDeviceSelectionService.SelectedMicrophoneChanged += InputDeviceSelectionService_SelectedMicrophoneChanged;
    }

    // The first entry of the microphone list, carrying the "default" sentinel.
    private static readonly MicrophoneDevice SystemDefaultDevice = new(DefaultDeviceId, "System default");

    protected override void OnEntered(NavigationMode navigationMode, object? parameter, System.Threading.CancellationToken visitToken)
    {
        // The microphone list itself is real-time. The hotkey lists are lifecycle-owned
        // instead: the HotkeyBindingChanged handler is released on leave, which would
        // leave these lists stale after a Voice Changer or Soundboard remap (those pages
        // use the same registry) once the user navigates back. Resubscribing and
        // rebuilding covers every change made while away.
        SubscribeToLevels();
        SubscribeToBindingChanged();
        SubscribeToModelStatusChanged();
        // StateChanged events were not received while the page was hidden, so the live state is
        // read once on entry.
        IsInputLive = _microphoneSessionService.State != AudioLevelSourceState.Idle;
        if (!IsInputLive)
        {
            RealtimeVolumeLevel = 0;
        }
        // Before the catalogs load, LoadCatalogsAsync builds both lists itself. Rebuilding earlier
        // would order and label every hotkey as unknown.
        if (_areCatalogsLoaded)
        {
            RebuildHotkeyLists();
            // A download or removal while Settings was closed left the per-row gauges and
            // size accounting stale.
            RebuildDownloadedVoices();
        }

        // On a visit where a refresh is already running, the guard in RefreshDevicesAsync makes
        // this call return at once.
        SafeFireAsync(() => RefreshDevicesAsync(visitToken), nameof(RefreshDevicesAsync));
    }

    protected override void OnLeft()
    {
        // Releases the background-event handlers so a hidden page is not updated. Each unsubscribe
        // is a no-op when not subscribed, so OnDisposing may call them again.
        UnsubscribeFromLevels();
        UnsubscribeFromBindingChanged();
        UnsubscribeFromModelStatusChanged();
    }

    protected override Task InitializeAsync(System.Threading.CancellationToken token)
    {
        // Independent queries, overlapped.
        return Task.WhenAll(RefreshDevicesAsync(token), LoadCatalogsAsync(token));
    }

    /// <summary>
    /// Ordinal suffix match. For example, "Headset (disconnected)" becomes "Headset", and any other
    /// name is returned unchanged.
    /// </summary>
    private static string StripDisconnectedSuffix(string displayName) =>
        displayName.EndsWith(DisconnectedSuffix, StringComparison.Ordinal)
            ? displayName[..^DisconnectedSuffix.Length]
            : displayName;

    public MicrophoneDevice? SelectedMicrophone
    {
        get => _selectedMicrophone;
        set
        {
            // SetProperty returns true only on a real change. While _isReconcilingDevices is set,
            // the list rebuild or the mirror of the shared preference is assigning the selection,
            // so nothing is published. Publishing there would write back a value that either came
            // from the service or is published once, after reconciliation.
            if (SetProperty(ref _selectedMicrophone, value) && !_isReconcilingDevices)
            {
                PublishSelectedMicrophone(value);
            }
        }
    }

    private void PublishSelectedMicrophone(MicrophoneDevice? device)
    {
        // A disconnection placeholder is only a label: publish the underlying preference.
        _inputDeviceSelectionService.SelectedMicrophone = NormalizePreference(device);
    }

    private static MicrophoneDevice? NormalizePreference(MicrophoneDevice? device) =>
        device is null ? null : device with { DisplayName = StripDisconnectedSuffix(device.DisplayName) };

    public double RealtimeVolumeLevel
    {
        get => _realtimeVolumeLevel;
        set
        {
            if (SetProperty(ref _realtimeVolumeLevel, value))
            {
                RaisePropertyChanged(nameof(InputLevelDbText));
            }
        }
    }

    public string InputLevelDbText => MeterScale.ToDbText(RealtimeVolumeLevel);

    public bool IsInputLive
    {
        get => _isInputLive;
        private set => SetProperty(ref _isInputLive, value);
    }

    public double InputGain
    {
        get => _inputGain;
        set
        {
            // Out-of-range input is clamped before comparison: 150 stores 100 and -5 stores 0.
            // Setting 150 when already at 100 is no change, so nothing is persisted again.
            var clamped = Math.Clamp(value, 0, 100);
            if (SetProperty(ref _inputGain, clamped))
            {
                RaisePropertyChanged(nameof(InputGainText));
                _inputGainService.Gain = _inputGain;
            }
        }
    }

    /// <summary>
    /// Math.Round uses round-half-to-even by default: 42.5 shows "42%" and 43.5 shows "44%".
    /// </summary>
    public string InputGainText => $"{Math.Round(InputGain)}%";

    // Own busy flag parallel to IsBusy.
    public bool IsRefreshingDevices
    {
        get => _isRefreshingDevices;
        set
        {
            if (SetProperty(ref _isRefreshingDevices, value))
            {
                // IsBusy is derived from this flag, so a busy-state change is raised whenever it
                // flips.
                RaiseBusyStateChanged();
            }
        }
    }

    public AsyncDelegateCommand RefreshDevicesCommand =>
        _refreshDevicesCommand ??= new AsyncDelegateCommand(() => RefreshDevicesAsync(VisitToken));

    // Preserves the selected device (falling back to the first, which is the
    // system default) so forced churn does not jump the gauge.
    private async Task RefreshDevicesAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Re-entrancy guard. A refresh that arrives while another is in flight returns at once
        // rather than queueing, so a device-change event during a refresh is dropped. The
        // watcher's next event, or the Refresh command, covers it.
        if (IsRefreshingDevices)
        {
            return;
        }

        IsRefreshingDevices = true;
        IReadOnlyList<MicrophoneDevice> microphones;

        try
        {
            microphones = await _audioDeviceService.GetMicrophonesAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{Operation} failed", nameof(RefreshDevicesAsync));
            SetMessage("devices", "Microphones could not be refreshed.", MessageSeverity.Error);
            return;
        }
        finally
        {
            // The flag drops before the list is rebuilt. The rebuild below is synchronous with no
            // await, so a second refresh cannot interleave with it.
            IsRefreshingDevices = false;
        }

        // The shared preference is authoritative. Falling back to this page's prior
        // selection preserves a microphone disconnected remotely while Settings is open.
        var preference = _inputDeviceSelectionService.SelectedMicrophone ?? SelectedMicrophone;
        var preferredId = preference?.Id ?? DefaultDeviceId;

        _isReconcilingDevices = true;
        try
        {
            AvailableMicrophones.Clear();

            // The system-default entry uses the "default" sentinel.
            // A remembered microphone that did not enumerate this time is re-added
            // with a " (disconnected)" marker.
            AvailableMicrophones.Add(SystemDefaultDevice);

            foreach (var microphone in microphones)
            {
                AvailableMicrophones.Add(microphone);
            }

            // Only a real device id is re-added. The "default" sentinel is always present as the
            // first entry, so it never gets a disconnected marker.
            if (preference is not null
                && preference.Id != DefaultDeviceId
                && microphones.All(microphone => microphone.Id != preference.Id))
            {
                AvailableMicrophones.Add(
                    new MicrophoneDevice(preference.Id, StripDisconnectedSuffix(preference.DisplayName) + DisconnectedSuffix));
            }

            ClearMessage("devices");
            SelectedMicrophone =
                AvailableMicrophones.FirstOrDefault(microphone => microphone.Id == preferredId)
                ?? AvailableMicrophones[0];
        }
        finally
        {
            _isReconcilingDevices = false;
        }

        // Publish the reconciled selection when it differs from the shared preference.
        if (_inputDeviceSelectionService.SelectedMicrophone?.Id != SelectedMicrophone?.Id)
        {
            PublishSelectedMicrophone(SelectedMicrophone);
        }
    }

    // Level transports fire on background contexts: UI-owning properties
    // are only touched after marshalling onto the UI thread.
    private void AudioLevelSource_LevelsChanged(object? sender, AudioLevels levels)
    {
        // Set directly when already on the UI thread; otherwise posted, so levels are applied in
        // the order the dispatcher runs them.
        if (_uiDispatcher.HasThreadAccess)
        {
            RealtimeVolumeLevel = levels.InputLevel;
        }
        else
        {
            _uiDispatcher.Post(() => RealtimeVolumeLevel = levels.InputLevel);
        }
    }

    private void AudioLevelSource_StateChanged(object? sender, AudioLevelSourceState state)
    {
        var isLive = state != AudioLevelSourceState.Idle;
        if (_uiDispatcher.HasThreadAccess)
        {
            ApplyLevelSourceState(isLive);
            return;
        }

        _uiDispatcher.Post(() => ApplyLevelSourceState(isLive));
    }

    private void ApplyLevelSourceState(bool isLive)
    {
        IsInputLive = isLive;
        if (!isLive)
        {
            RealtimeVolumeLevel = 0;
        }
    }

    private void AudioDeviceWatcher_InputDevicesChanged(object? sender, EventArgs e)
    {
        // Always posted, even on the UI thread, so the refresh starts from the dispatcher rather
        // than inside the watcher's callback. It is bound to the current visit's token.
        _uiDispatcher.Post(() => SafeFireAsync(() => RefreshDevicesAsync(VisitToken), nameof(RefreshDevicesAsync)));
    }

    private void InputDeviceSelectionService_SelectedMicrophoneChanged(object? sender, MicrophoneDevice? microphone)
    {
        // The shared preference may change on another screen; mirror it once marshalled
        // onto the UI thread.
        _uiDispatcher.Post(() => MirrorSharedPreference(microphone));
    }

    private void MirrorSharedPreference(MicrophoneDevice? microphone)
    {
        // A posted callback can run after disposal, so it must not touch the list once IsDisposed
        // is set.
        if (IsDisposed)
        {
            return;
        }

        // The shared device is the default when the user has not chosen one.
        var targetId = microphone?.Id ?? DefaultDeviceId;
        // Already showing the shared choice: no refresh and no reassignment.
        if (SelectedMicrophone?.Id == targetId)
        {
            return;
        }

        // Reflect a shared preference for a microphone this page has (this page was
        // left open across a Voice Changer selection). One the page does not know
        // about — hotplugged while away — re-enumerates instead, which re-adds it.
        var shared = AvailableMicrophones.FirstOrDefault(device => device.Id == targetId);
        if (shared is null)
        {
            // An id this page has not enumerated triggers a full refresh instead of a selection.
            // The refresh reads the shared preference and selects it.
            SafeFireAsync(() => RefreshDevicesAsync(VisitToken), nameof(RefreshDevicesAsync));
            return;
        }

        // The value came from the shared service, so it must not be published back.
        _isReconcilingDevices = true;
        try
        {
            SelectedMicrophone = shared;
        }
        finally
        {
            _isReconcilingDevices = false;
        }
    }

    private void SubscribeToLevels()
    {
        // Idempotent, so OnEntered can run on every visit without stacking duplicate handlers.
        if (_isLevelSubscribed)
        {
            return;
        }

        _microphoneSessionService.LevelsChanged += AudioLevelSource_LevelsChanged;
        _microphoneSessionService.StateChanged += AudioLevelSource_StateChanged;
        _audioDeviceWatcher.InputDevicesChanged += AudioDeviceWatcher_InputDevicesChanged;
        _isLevelSubscribed = true;
    }

    private void UnsubscribeFromLevels()
    {
        if (!_isLevelSubscribed)
        {
            return;
        }

        _microphoneSessionService.LevelsChanged -= AudioLevelSource_LevelsChanged;
        _microphoneSessionService.StateChanged -= AudioLevelSource_StateChanged;
        _audioDeviceWatcher.InputDevicesChanged -= AudioDeviceWatcher_InputDevicesChanged;
        _isLevelSubscribed = false;
    }

    // The names the hotkeys below display. A failure leaves the list populated with
    // raw catalog ids rather than blank rows — names are cosmetic, bindings are not.
    private async Task LoadCatalogsAsync(System.Threading.CancellationToken cancellationToken)
    {
        IReadOnlyList<VoiceProfile> voices;
        IReadOnlyList<SoundboardClip> clips;
        try
        {
            // Awaited in sequence, so a failure loading voices also skips the clips.
            // _areCatalogsLoaded then stays false, and later visits do not rebuild either list.
            voices = await _voiceCatalogService.GetVoicesAsync(cancellationToken);
            clips = await _soundboardCatalogService.GetClipsAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{Operation} failed", nameof(LoadCatalogsAsync));
            SetMessage(
                "catalogs",
                "Voice and sound names could not be loaded; hotkey names may be missing and downloaded voices are not listed.",
                MessageSeverity.Error);
            return;
        }

        // Natural Voice leads, exactly as on the Voice Changer screen's combo.
        _voiceCatalog.Clear();
        // The natural voice is at index 0, so its hotkey sorts first in the voice list.
        _voiceCatalog.Add(_voiceCatalogService.GetNaturalVoice());
        _voiceCatalog.AddRange(voices);
        _clipCatalog.Clear();
        _clipCatalog.AddRange(clips);
        _areCatalogsLoaded = true;
        RebuildHotkeyLists();
        RebuildDownloadedVoices();
    }

    // --- Downloaded voices ------------------------------------------------------------
    public bool HasDownloadedVoices => DownloadedVoices.Count > 0;

    public string DownloadedVoicesSummaryText
    {
        get
        {
            var count = DownloadedVoices.Count;
            // For example, 1 gives "1 Voice • <size>" and 3 gives "3 Voices • <size>".
            return $"{count} Voice{(count == 1 ? string.Empty : "s")} • {ByteSize.ToDisplayText(TotalDownloadedBytes)}";
        }
    }

    private long TotalDownloadedBytes
    {
        get
        {
            long total = 0;
            foreach (var entry in DownloadedVoices)
            {
                total += entry.SizeBytes;
            }

            return total;
        }
    }

    // Rebuilds the group from the voice catalog: every voice with a downloaded model,
    // in catalog order, keeping the selected row selected.
    private void RebuildDownloadedVoices()
    {
        // The selection is captured before Clear and restored by ModelId, since the rows are new
        // instances.
        var selectedModelId = SelectedModelIdOf(DownloadedVoices);

        DownloadedVoices.Clear();
        foreach (var voice in _voiceCatalog)
        {
            var size = _voiceModelStore.GetDownloadedSize(voice.ModelId);
            // Only voices with a positive downloaded size get a row; zero or a negative size means
            // the model is not on disk.
            if (size <= 0)
            {
                continue;
            }

            DownloadedVoices.Add(new VoiceStorageItemViewModel(voice.ModelId, voice.DisplayName, size, new Uri(voice.AvatarPath))
            {
                IsSelected = voice.ModelId == selectedModelId
            });
        }

        RaisePropertyChanged(nameof(HasDownloadedVoices));
        RaisePropertyChanged(nameof(DownloadedVoicesSummaryText));
    }

    private static string? SelectedModelIdOf(IEnumerable<VoiceStorageItemViewModel> entries) =>
        entries.FirstOrDefault(entry => entry.IsSelected)?.ModelId;

    public DelegateCommand<VoiceStorageItemViewModel> SelectDownloadedVoiceCommand =>
        _selectDownloadedVoiceCommand ??= new DelegateCommand<VoiceStorageItemViewModel>(SelectDownloadedVoice);

    // Single-select within a scope, mirroring the Voice Changer screen; informational
    // only here.
    private void SelectDownloadedVoice(VoiceStorageItemViewModel? entry)
    {
        if (entry is null)
        {
            return;
        }

        foreach (var other in DownloadedVoices)
        {
            other.IsSelected = ReferenceEquals(other, entry);
        }
    }

    public AsyncDelegateCommand<VoiceStorageItemViewModel> RemoveVoiceModelCommand =>
        _removeVoiceModelCommand ??= new AsyncDelegateCommand<VoiceStorageItemViewModel>(
            RemoveVoiceModelAsync, true);

    private async Task RemoveVoiceModelAsync(VoiceStorageItemViewModel? entry)
    {
        if (entry is null)
        {
            return;
        }

        try
        {
            // Checked before asking, so the user is never asked to confirm a removal that would
            // then be refused.
            if (_voiceEngineHost.IsModelInUse(entry.ModelId))
            {
                await ReportVoiceInUseAsync(entry.DisplayName);
                return;
            }

            var confirmed = await _dialogService.ConfirmAsync(
                $"Remove the downloaded voice \"{entry.DisplayName}\" and free {entry.SizeText}? " +
                "You can download it again at any time.",
                "Remove voice",
                VisitToken);
            if (!confirmed)
            {
                return;
            }

            // SELECTION PROTOCOL: nothing is deleted while anything
            // resolves the model. This runs again after the dialog: the voice may have
            // been selected while the dialog was open.
            if (_voiceEngineHost.IsModelInUse(entry.ModelId))
            {
                await ReportVoiceInUseAsync(entry.DisplayName);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A successful removal does not rebuild here. The row disappears when StatusChanged
        // arrives, which this page receives only while subscribed, that is, while visible.
        if (_voiceModelStore.TryRemove(entry.ModelId))
        {
            // The list learns about the removal from the store's StatusChanged event.
            return;
        }

        // TryRemove failed. A model still on disk is a real failure; a size of zero means it was
        // already gone.
        if (_voiceModelStore.GetDownloadedSize(entry.ModelId) > 0)
        {
            _toastService.Error($"\"{entry.DisplayName}\" could not be removed.");
            return;
        }

        // Already gone on disk (removed elsewhere earlier); just drop the row.
        RebuildDownloadedVoices();
    }

    public AsyncDelegateCommand FreeUpStorageCommand =>
        _freeUpStorageCommand ??= new AsyncDelegateCommand(FreeUpStorageAsync);

    // --- Free up storage --------------------------------------------------------------
    // Removes every downloaded voice except the one found in use. A model runtime is not
    // unloaded, so the in-use voice is skipped and named rather than forced out.
    private async Task FreeUpStorageAsync()
    {
        // A snapshot, because DownloadedVoices can be rebuilt during the awaited dialog.
        var entries = DownloadedVoices.ToList();
        if (entries.Count == 0)
        {
            return;
        }

        // Only the first voice found in use is kept. The confirmation text assumes at most one
        // voice is in use.
        var inUse = entries.FirstOrDefault(entry => _voiceEngineHost.IsModelInUse(entry.ModelId));
        var removable = entries.Where(entry => !ReferenceEquals(entry, inUse)).ToList();
        try
        {
            // entries is non-empty and at most one entry is excluded. An empty removable list
            // therefore means exactly one entry, and that entry is inUse, so inUse is not null
            // here.
            if (removable.Count == 0)
            {
                // A single downloaded voice is the voice the user is using right now.
                await ReportVoiceInUseAsync(inUse!.DisplayName);
                return;
            }

            // The sum uses the sizes recorded when the rows were built; freed below counts only
            // the removals that succeeded.
            var freeing = removable.Sum(entry => entry.SizeBytes);
            var noun = removable.Count == 1 ? "voice" : "voices";
            var message = inUse is null
                ? $"Remove {removable.Count} downloaded {noun} and free {ByteSize.ToDisplayText(freeing)}? " +
                  "You can download them again at any time."
                : $"Remove {removable.Count} of {entries.Count} downloaded voices and free {ByteSize.ToDisplayText(freeing)}? " +
                  $"\"{inUse.DisplayName}\" is the voice you are " + "using and will be kept.";
            var confirmed = await _dialogService.ConfirmAsync(message, "Free up storage", VisitToken);
            if (!confirmed)
            {
                return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var removed = 0;
        long freed = 0;
        // Per-row status notifications would marshal onto this page mid-sweep and
        // rebuild the list while rows are still being deleted.
        _isFreeingStorage = true;
        try
        {
            // Deletion runs off the UI thread. removed and freed are only written inside this one
            // delegate and read after the await.
            await Task.Run(() =>
            {
                foreach (var entry in removable)
                {
                    if (_voiceModelStore.TryRemove(entry.ModelId))
                    {
                        removed++;
                        freed += entry.SizeBytes;
                    }
                }
            });
        }
        finally
        {
            _isFreeingStorage = false;
        }

        RebuildDownloadedVoices();
        // All requested rows removed gives the success toast. For example, 2 of 3 gives the error
        // toast with those counts.
        if (removed == removable.Count)
        {
            var noun = removed == 1 ? "voice" : "voices";
            _toastService.Success($"Removed {removed} {noun}, freed {ByteSize.ToDisplayText(freed)}.");
        }
        else
        {
            _toastService.Error($"Removed {removed} of {removable.Count} voices; the rest could not be deleted.");
        }
    }

    // The selection protocol reported in-app, never through exceptions. Also reached when
    // the voice was selected while this page was confirming the removal.
    private Task ReportVoiceInUseAsync(string displayName) =>
        _dialogService.AlertAsync(
            $"\"{displayName}\" is the voice you are using right now. " +
            "Select another voice on the Voice Changer screen before removing it.",
            "Voice in use",
            VisitToken);

    private void SubscribeToModelStatusChanged()
    {
        if (_isModelStatusSubscribed)
        {
            return;
        }

        _voiceModelStore.StatusChanged += VoiceModelStore_StatusChanged;
        _isModelStatusSubscribed = true;
    }

    private void UnsubscribeFromModelStatusChanged()
    {
        if (!_isModelStatusSubscribed)
        {
            return;
        }

        _voiceModelStore.StatusChanged -= VoiceModelStore_StatusChanged;
        _isModelStatusSubscribed = false;
    }

    // Background-context transition: marshal before touching the list.
    private void VoiceModelStore_StatusChanged(object? sender, VoiceModelStatus status)
    {
        if (_uiDispatcher.HasThreadAccess)
        {
            ApplyVoiceModelStatus(status);
        }
        else
        {
            _uiDispatcher.Post(() => ApplyVoiceModelStatus(status));
        }
    }

    private void ApplyVoiceModelStatus(VoiceModelStatus status)
    {
        // While the sweep runs, each removal would otherwise rebuild the list mid-sweep.
        if (IsDisposed || _isFreeingStorage)
        {
            return;
        }

        // Only a removal or a completed installation changes what is downloaded;
        // every other state leaves the list as it is.
        if (status.State is not (VoiceModelState.NotInstalled or VoiceModelState.Installed))
        {
            return;
        }

        RebuildDownloadedVoices();
    }

    public bool HasVoiceHotkeys => VoiceHotkeys.Count > 0;

    public bool HasSoundboardHotkeys => SoundboardHotkeys.Count > 0;

    public string VoiceHotkeysHeaderText => $"VOICE CHANGER HOTKEYS ({VoiceHotkeys.Count})";

    public string SoundboardHotkeysHeaderText => $"SOUNDBOARD HOTKEYS ({SoundboardHotkeys.Count})";

    // Re-reads both scopes from the registry. Repeated on every Settings visit (ensures
    // freshness against changes made on the Voice Changer and Soundboard screens while away).
    private void RebuildHotkeyLists()
    {
        RebuildVoiceHotkeys();
        RebuildSoundboardHotkeys();
    }

    private void RebuildVoiceHotkeys()
    {
        var selectedId = SelectedIdOf(VoiceHotkeys);

        VoiceHotkeys.Clear();
        foreach (var binding in _hotkeyRegistry.GetBindings(AppHotkeyScope.Voice)
                     .OrderBy(binding => VoiceCatalogIndex(binding.Target.Id)))
        {
            // A binding whose voice left the catalog since it was recorded keeps the
            // row removable, presented by its stored id.
            var voice = VoiceFor(binding.Target.Id);
            VoiceHotkeys.Add(new HotkeyBindingViewModel(
                binding.Target,
                voice?.DisplayName ?? binding.Target.Id,
                binding.Hotkey.ToDisplayString(),
                voice is null ? null : new Uri(voice.AvatarPath),
                null)
            {
                IsSelected = binding.Target.Id == selectedId
            });
        }

        RaisePropertyChanged(nameof(HasVoiceHotkeys));
        RaisePropertyChanged(nameof(VoiceHotkeysHeaderText));
    }

    private void RebuildSoundboardHotkeys()
    {
        var selectedId = SelectedIdOf(SoundboardHotkeys);

        SoundboardHotkeys.Clear();
        foreach (var binding in _hotkeyRegistry.GetBindings(AppHotkeyScope.Soundboard)
                     .OrderBy(binding => ClipCatalogIndex(binding.Target.Id)))
        {
            var clip = ClipFor(binding.Target.Id);
            SoundboardHotkeys.Add(new HotkeyBindingViewModel(
                binding.Target,
                clip?.DisplayName ?? binding.Target.Id,
                binding.Hotkey.ToDisplayString(),
                null,
                clip?.Icon)
            {
                IsSelected = binding.Target.Id == selectedId
            });
        }

        RaisePropertyChanged(nameof(HasSoundboardHotkeys));
        RaisePropertyChanged(nameof(SoundboardHotkeysHeaderText));
    }

    // Catalog position used for ordering; ids no longer present sort to the end.
    private int VoiceCatalogIndex(string id) =>
        CatalogIndex(_voiceCatalog.FindIndex(voice => voice.Id == id));

    private int ClipCatalogIndex(string id) =>
        CatalogIndex(_clipCatalog.FindIndex(clip => clip.Id == id));

    /// <summary>
    /// FindIndex returns -1 when absent. That maps to int.MaxValue, which sorts the row last.
    /// </summary>
    private static int CatalogIndex(int index) => index >= 0 ? index : int.MaxValue;

    private VoiceProfile? VoiceFor(string id) => _voiceCatalog.FirstOrDefault(voice => voice.Id == id);

    private SoundboardClip? ClipFor(string id) => _clipCatalog.FirstOrDefault(clip => clip.Id == id);

    private static string? SelectedIdOf(IEnumerable<HotkeyBindingViewModel> entries) =>
        entries.FirstOrDefault(entry => entry.IsSelected)?.Target.Id;

    public DelegateCommand<HotkeyBindingViewModel> SelectHotkeyCommand =>
        _selectHotkeyCommand ??= new DelegateCommand<HotkeyBindingViewModel>(SelectHotkey);

    // Single-select across both scopes, mirroring the voice/sound item selection on the
    // Voice Changer and Soundboard screens.
    private void SelectHotkey(HotkeyBindingViewModel? entry)
    {
        if (entry is null)
        {
            return;
        }

        foreach (var other in VoiceHotkeys)
        {
            // One selection across both lists: selecting a voice hotkey clears any selected
            // soundboard hotkey, and the reverse.
            other.IsSelected = ReferenceEquals(other, entry);
        }

        foreach (var other in SoundboardHotkeys)
        {
            other.IsSelected = ReferenceEquals(other, entry);
        }
    }

    public AsyncDelegateCommand<HotkeyBindingViewModel> RemoveHotkeyCommand =>
        _removeHotkeyCommand ??= new AsyncDelegateCommand<HotkeyBindingViewModel>(
            RemoveHotkeyAsync, true);

    private async Task RemoveHotkeyAsync(HotkeyBindingViewModel? entry)
    {
        if (entry is null)
        {
            return;
        }

        bool confirmed;
        try
        {
            confirmed = await _dialogService.ConfirmAsync(
                $"Remove the \"{entry.HotkeyText}\" hotkey from \"{entry.DisplayName}\"?",
                "Remove hotkey",
                VisitToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A press or a remap while the dialog was open may already have removed this
        // exact binding; never report that as a removal that did not happen.
        if (!confirmed || _hotkeyRegistry.GetBinding(entry.Target) is null)
        {
            return;
        }

        // The registry raises BindingChanged, which rebuilds the affected list —
        // possibly before Unbind returns.
        _hotkeyRegistry.Unbind(entry.Target);
    }

    public AsyncDelegateCommand ClearVoiceHotkeysCommand =>
        _clearVoiceHotkeysCommand ??= new AsyncDelegateCommand(
            () => ClearHotkeysAsync(AppHotkeyScope.Voice, "Voice Changer"));

    public AsyncDelegateCommand ClearSoundboardHotkeysCommand =>
        _clearSoundboardHotkeysCommand ??= new AsyncDelegateCommand(
            () => ClearHotkeysAsync(AppHotkeyScope.Soundboard, "Soundboard"));

    private async Task ClearHotkeysAsync(HotkeyScope scope, string featureName)
    {
        // The count taken here is shown in the confirmation; an empty scope asks nothing.
        var count = _hotkeyRegistry.GetBindings(scope).Count;
        if (count == 0)
        {
            return;
        }

        bool confirmed;
        try
        {
            confirmed = await _dialogService.ConfirmAsync(
                $"Remove {count} {featureName} hotkey{(count == 1 ? string.Empty : "s")}?",
                "Clear hotkeys",
                VisitToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!confirmed)
        {
            return;
        }

        // Re-counted after the dialog, since bindings may have been removed meanwhile. The
        // confirmation still showed the earlier count.
        var remaining = _hotkeyRegistry.GetBindings(scope).Count;
        if (remaining == 0)
        {
            return;
        }

        // Suppresses HotkeyRegistry_BindingChanged for each removed binding. The finally resets it
        // even if UnbindAll throws, and both lists are rebuilt once afterwards.
        _isClearingHotkeys = true;
        try
        {
            _hotkeyRegistry.UnbindAll(scope);
        }
        finally
        {
            _isClearingHotkeys = false;
        }

        // Both scopes are rebuilt even though only one was cleared, which also refreshes the
        // cross-scope selection.
        RebuildHotkeyLists();
        _toastService.Success($"{featureName} hotkeys cleared.");
    }

    private void SubscribeToBindingChanged()
    {
        if (_isBindingChangedSubscribed)
        {
            return;
        }

        _hotkeyRegistry.BindingChanged += HotkeyRegistry_BindingChanged;
        _isBindingChangedSubscribed = true;
    }

    private void UnsubscribeFromBindingChanged()
    {
        if (!_isBindingChangedSubscribed)
        {
            return;
        }

        _hotkeyRegistry.BindingChanged -= HotkeyRegistry_BindingChanged;
        _isBindingChangedSubscribed = false;
    }

    private void HotkeyRegistry_BindingChanged(object? sender, HotkeyBindingChange change)
    {
        // Set only during UnbindAll in ClearHotkeysAsync, which rebuilds the lists itself once it
        // finishes.
        if (_isClearingHotkeys)
        {
            return;
        }

        // Rebuilds only the scope that changed, so a single add/remove made on the
        // Voice Changer or Soundboard screen surfaces here immediately.
        if (change.Target.Scope == AppHotkeyScope.Voice)
        {
            RebuildVoiceHotkeys();
        }
        else if (change.Target.Scope == AppHotkeyScope.Soundboard)
        {
            RebuildSoundboardHotkeys();
        }
    }

    // Dark is the default, matching the Voice surface.
    public bool IsLightThemeSelected => !_isDarkThemeSelected;

    public bool IsDarkThemeSelected
    {
        get => _isDarkThemeSelected;
        set
        {
            if (SetProperty(ref _isDarkThemeSelected, value))
            {
                RaisePropertyChanged(nameof(IsLightThemeSelected));
                // The theme is persisted only on a real change, so reselecting the current theme
                // writes nothing.
                _themeService.Theme = value ? AppTheme.Dark : AppTheme.Light;
            }
        }
    }

    // Two exclusive selections, never a toggle: "Light" selects light whether or not
    // dark was active, so a stray event cannot flip the user to the theme they
    // rejected.
    public DelegateCommand<string> SelectThemeCommand =>
        _selectThemeCommand ??= new DelegateCommand<string>(theme => IsDarkThemeSelected = theme == "dark");

    public override bool IsBusy => IsRefreshingDevices;

    protected override void OnDisposing()
    {
        UnsubscribeFromLevels();
        UnsubscribeFromBindingChanged();
        UnsubscribeFromModelStatusChanged();
        // The selection subscription from the constructor is released only here. The other three
        // are released by the calls above.
        _inputDeviceSelectionService.SelectedMicrophoneChanged -= InputDeviceSelectionService_SelectedMicrophoneChanged;
    }
}
