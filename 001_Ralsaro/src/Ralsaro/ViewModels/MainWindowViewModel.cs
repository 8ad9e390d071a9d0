/*
 * Backs the main window shell: it builds the navigation menu, keeps the selected menu item in line
 * with the current route, shows banners for microphone permission, input fallback and voice-engine
 * faults, and shows live level and pitch readouts. Init must run once after construction; it fills
 * the menu, copies the services' current state, subscribes to their events and evaluates each
 * banner. Service events can arrive off the UI thread, so every handler routes its work through
 * RunOnUiThread, which drops work once Dispose has run. Menu clicks go through
 * NavigateFromMenuAsync, which one busy flag guards, while FrameNavigatedCommand writes the route
 * of each shown page back to the navigation state service. Dispose removes every subscription and
 * cancels any pending idle timer.
 */
using MvvmCross.Navigation;
using Microsoft.Extensions.Logging;
using System.Threading;
using MvxAdapter.Mvvm;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using MvvmCross.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using XWinUI.Controls;
using XWinUI.Services;
using Windows.System;
using Ralsaro.Helpers;
using Ralsaro.Models;
using Ralsaro.Services;

namespace Ralsaro.ViewModels;

public class MainWindowViewModel : BindableBase, IDisposable
{
    private readonly IShellNavigationStateService _shellNavigationStateService;
    private readonly IShellRouteRegistry _shellRouteRegistry;
    private readonly IMicrophoneSessionService _microphoneSessionService;
    private readonly IMicrophonePermissionService _microphonePermissionService;
    private readonly IVoiceEngineHost _voiceEngineHost;
    private readonly IMvxNavigationService _navigationService;
    private readonly IToastService _toastService;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Each key names one banner slot in _shellMessages; the matching Update method passes the same
    /// key to Set or Remove, so each concern owns exactly one banner.
    /// </summary>
    private const string MicAccessMessageKey = "shell.mic-access";
    private const string InputFallbackMessageKey = "shell.input-fallback";
    private const string VoiceEngineMessageKey = "shell.voice-engine";
    private readonly ViewMessageCollection _shellMessages = new();

    private bool _isInitialized;
    private bool _isDisposed;

    public MainWindowViewModel(
        IShellNavigationStateService shellNavigationStateService,
        IShellRouteRegistry shellRouteRegistry,
        IMicrophoneSessionService microphoneSessionService,
        IMicrophonePermissionService microphonePermissionService,
        IVoiceEngineHost voiceEngineHost,
        IMvxNavigationService navigationService,
        IToastService toastService,
        IUiDispatcher uiDispatcher,
        ILogger<MainWindowViewModel> logger)
    {
        _shellNavigationStateService = shellNavigationStateService;
        _shellRouteRegistry = shellRouteRegistry;
        _microphoneSessionService = microphoneSessionService;
        _microphonePermissionService = microphonePermissionService;
        _voiceEngineHost = voiceEngineHost;
        _navigationService = navigationService;
        _toastService = toastService;
        _uiDispatcher = uiDispatcher;
        _logger = logger;
    }

    public ObservableCollection<ShellMenuItem> ShellMenuItems { get; } = new();

    /// <summary>
    /// Repeated calls, and calls after Dispose, do nothing. The menu must be filled before
    /// SyncShellStateFromServices, because FindShellMenuItem searches ShellMenuItems. Banners are
    /// then evaluated from the services' current values, so they are correct before any change
    /// event arrives.
    /// </summary>
    public void Init()
    {
        if (_isDisposed || _isInitialized)
        {
            return;
        }
        _isInitialized = true;

        SetupShellMenuItems();
        SyncShellStateFromServices();
        SubscribeToShellState();
        UpdateMicAccessBanner();
        UpdateInputFallbackBanner(_microphoneSessionService.FallbackState);
        UpdateVoiceEngineBanner(_voiceEngineHost.Fault);
    }

    /// <summary>
    /// Every item added here has a view model type, so clicking one goes down the navigation path
    /// of NavigateFromMenuAsync rather than the action path.
    /// </summary>
    private void SetupShellMenuItems()
    {
        ShellMenuItems.Add(new ShellMenuItem(
            displayName: "Voice Changer",
            iconUri: new Uri("ms-appx:///XWinUI/Assets/Icons/60/voice.png"),
            viewModelType: typeof(MainViewModel),
            selectsOnInvoked: true,
            actionAsync: null));

        ShellMenuItems.Add(new ShellMenuItem(
            displayName: "Soundboard",
            iconUri: new Uri("ms-appx:///XWinUI/Assets/Icons/60/audio.png"),
            viewModelType: typeof(SoundboardViewModel),
            selectsOnInvoked: true,
            actionAsync: null));

        ShellMenuItems.Add(new ShellMenuItem(
            displayName: "Settings",
            iconUri: new Uri("ms-appx:///XWinUI/Assets/Icons/60/settings.png"),
            viewModelType: typeof(SettingsViewModel),
            selectsOnInvoked: true,
            actionAsync: null));
    }

    /// <summary>
    /// With no active device the input counts as idle at once; there is no delay here, unlike the
    /// event-driven path.
    /// </summary>
    private void SyncShellStateFromServices()
    {
        var microphone = _microphoneSessionService.ActiveDevice;
        IsInputIdle = microphone == null;
        SelectedMenuItem = FindShellMenuItem(_shellNavigationStateService.CurrentRouteType);
    }

    /// <summary>
    /// Each subscription here has a matching removal in Dispose; a handler added here without one
    /// would keep this instance reachable from the services.
    /// </summary>
    private void SubscribeToShellState()
    {
        _shellNavigationStateService.CurrentRouteChanged += ShellNavigationStateService_CurrentRouteChanged;
        _microphoneSessionService.ActiveDeviceChanged += MicrophoneSession_ActiveDeviceChanged;
        _microphoneSessionService.StateChanged += AudioLevelSource_StateChanged;
        _microphoneSessionService.LevelsChanged += AudioLevelSource_LevelsChanged;
        _microphoneSessionService.FallbackStateChanged += MicrophoneSession_FallbackStateChanged;
        _microphonePermissionService.AccessChanged += MicrophonePermission_AccessChanged;
        _voiceEngineHost.FaultChanged += VoiceEngineHost_FaultChanged;
    }

    public ReadOnlyObservableCollection<ViewMessage> Messages => _shellMessages.Items;

    /// <summary>
    /// Commands are created lazily and cached, so every binding gets the same instance.
    /// </summary>
    private AsyncDelegateCommand? _openMicrophoneSettingsCommand;
    public AsyncDelegateCommand OpenMicrophoneSettingsCommand =>
        _openMicrophoneSettingsCommand ??= new AsyncDelegateCommand(OpenMicrophoneSettingsAsync);

    /// <summary>
    /// Cancellation is left out of the catch, so it propagates to the command instead of producing
    /// an error toast.
    /// </summary>
    private async Task OpenMicrophoneSettingsAsync()
    {
        try
        {
            await Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to open the microphone privacy settings page.");
            _toastService.Error("Couldn't open microphone privacy settings.");
        }
    }

    /// <summary>
    /// When access is allowed the banner is removed. Otherwise a warning is set, with a button that
    /// runs OpenMicrophoneSettingsCommand.
    /// </summary>
    private void UpdateMicAccessBanner()
    {
        if (_microphonePermissionService.IsAllowed)
        {
            _shellMessages.Remove(MicAccessMessageKey);
            return;
        }

        _shellMessages.Set(
            MicAccessMessageKey,
            "Ralsaro doesn't have permission to use the microphone. Enable access to use the voice changer.",
            MessageSeverity.Warning,
            actionContent: "Open Settings",
            actionCommand: OpenMicrophoneSettingsCommand);
    }

    /// <summary>
    /// The isAllowed argument is ignored; UpdateMicAccessBanner reads IsAllowed when it actually
    /// runs, so a posted update uses the value current at that moment.
    /// </summary>
    private void MicrophonePermission_AccessChanged(object? sender, bool isAllowed)
    {
        RunOnUiThread(UpdateMicAccessBanner);
    }

    /// <summary>
    /// Both fallback kinds write Info text under the same key, so at most one fallback banner
    /// appears. Any other kind clears it.
    /// </summary>
    private void UpdateInputFallbackBanner(InputFallbackState state)
    {
        switch (state.Kind)
        {
            case InputFallbackKind.PreferredDisconnected:
                _shellMessages.Set(InputFallbackMessageKey,
                    $"{state.PreferredDisplayName} was disconnected — capture stopped. Choose another microphone, or reconnect it.",
                    MessageSeverity.Info);
                return;
            case InputFallbackKind.NoInput:
                _shellMessages.Set(InputFallbackMessageKey,
                    "No microphone is available. Connect one to use the voice changer.",
                    MessageSeverity.Info);
                return;
            default:
                _shellMessages.Remove(InputFallbackMessageKey);
                return;
        }
    }

    private void MicrophoneSession_FallbackStateChanged(object? sender, InputFallbackState state) =>
        RunOnUiThread(() =>
        {
            UpdateInputFallbackBanner(state);
        });

    /// <summary>
    /// Only ConversionStopped shows the banner; every other fault value, including a later
    /// recovery, removes it.
    /// </summary>
    private void UpdateVoiceEngineBanner(VoiceEngineFault fault)
    {
        if (fault == VoiceEngineFault.ConversionStopped)
        {
            _shellMessages.Set(VoiceEngineMessageKey,
                "Voice conversion stopped after repeated errors. Select the voice again to restart it.",
                MessageSeverity.Warning);
            return;
        }

        _shellMessages.Remove(VoiceEngineMessageKey);
    }

    private void VoiceEngineHost_FaultChanged(object? sender, VoiceEngineFault fault) =>
        RunOnUiThread(() =>
        {
            UpdateVoiceEngineBanner(fault);
        });

    public ReadOnlyObservableCollection<ToastItem> Toasts => _toastService.Toasts;

    private bool _isPaneOpen;
    public bool IsPaneOpen
    {
        get => _isPaneOpen;
        set => SetProperty(ref _isPaneOpen, value);
    }

    private DelegateCommand? _togglePaneCommand;
    public DelegateCommand TogglePaneCommand =>
        _togglePaneCommand ??= new(() => IsPaneOpen = !IsPaneOpen);

    private ShellMenuItem? _selectedMenuItem;
    public ShellMenuItem? SelectedMenuItem
    {
        get => _selectedMenuItem;
        set => SetProperty(ref _selectedMenuItem, value);
    }

    /// <summary>
    /// While this is true, NavigateFromMenuAsync returns at once, so a second click during a
    /// pending navigation or action is ignored rather than queued.
    /// </summary>
    private bool _isNavigationOperationRunning;
    public bool IsNavigationOperationRunning
    {
        get => _isNavigationOperationRunning;
        set => SetProperty(ref _isNavigationOperationRunning, value);
    }

    /// <summary>
    /// The returned task is discarded; NavigateFromMenuAsync catches failures from navigation
    /// itself inside its own try block.
    /// </summary>
    private DelegateCommand<ShellMenuItem?>? _menuInvokedCommand;
    public DelegateCommand<ShellMenuItem?> MenuInvokedCommand =>
        _menuInvokedCommand ??= new(
            menuItem => _ = NavigateFromMenuAsync(menuItem));

    /// <summary>
    /// The method handles each case in turn. A null item shows an error and re-selects the current
    /// route. An item without a view model type runs its action. An item for the current route only
    /// restores the selection, so clicking Settings while Settings is shown performs no navigation.
    /// Any other item navigates.
    /// </summary>
    private async Task NavigateFromMenuAsync(ShellMenuItem? menuItem)
    {
        if (IsNavigationOperationRunning)
        {
            return;
        }

        if (menuItem is null)
        {
            _toastService.Error("Navigation target is missing.");
            RestoreSelectedMenuItemFromCurrentRoute();
            return;
        }

        var viewModelType = menuItem.ViewModelType;
        if (viewModelType is null)
        {
            await ExecuteMenuActionAsync(menuItem);
            return;
        }

        // This check and the guard above come before the try block, so they never set or clear the
        // busy flag.
        if (viewModelType == _shellNavigationStateService.CurrentRouteType)
        {
            RestoreSelectedMenuItemFromCurrentRoute();
            return;
        }

        // The flag is set inside the try so the finally block always clears it, even when Navigate
        // throws.
        try
        {
            IsNavigationOperationRunning = true;

            var success = await _navigationService.Navigate(viewModelType);
            if (!success)
            {
                _toastService.Error("The selected section could not be opened.");
                RestoreSelectedMenuItemFromCurrentRoute();
                _logger.LogWarning("Navigation returned false for menu item {MenuItem}", menuItem.DisplayName);
            }
        }
        catch (OperationCanceledException ex)
        {
            RestoreSelectedMenuItemFromCurrentRoute();
            _logger.LogDebug(
                "Navigation was canceled for menu item {MenuItem}: {Reason}",
                menuItem.DisplayName,
                ex.Message);
        }
        catch (Exception ex)
        {
            _toastService.Error("The selected section could not be opened.");
            RestoreSelectedMenuItemFromCurrentRoute();
            _logger.LogError(ex, "Navigation failed for menu item {MenuItem}", menuItem.DisplayName);
        }
        finally
        {
            IsNavigationOperationRunning = false;
        }
    }

    /// <summary>
    /// The busy flag is set here because the caller returned before its own try block. After the
    /// action succeeds, the selection goes back to the current route's item, because the action
    /// does not change the route.
    /// </summary>
    private async Task ExecuteMenuActionAsync(ShellMenuItem menuItem)
    {
        try
        {
            IsNavigationOperationRunning = true;

            if (menuItem.ActionAsync is null)
            {
                _toastService.Warning("This action is not available yet.");
                RestoreSelectedMenuItemFromCurrentRoute();
                _logger.LogWarning("Non-route menu item {MenuItem} does not have an action", menuItem.DisplayName);
                return;
            }

            await menuItem.ActionAsync();
            RestoreSelectedMenuItemFromCurrentRoute();
        }
        catch (OperationCanceledException ex)
        {
            RestoreSelectedMenuItemFromCurrentRoute();
            _logger.LogDebug(
                "Shell action was canceled for menu item {MenuItem}: {Reason}",
                menuItem.DisplayName,
                ex.Message);
        }
        catch (Exception ex)
        {
            _toastService.Error("The selected action could not be completed.");
            RestoreSelectedMenuItemFromCurrentRoute();
            _logger.LogError(ex, "Shell action failed for menu item {MenuItem}", menuItem.DisplayName);
        }
        finally
        {
            IsNavigationOperationRunning = false;
        }
    }

    /// <summary>
    /// When the selection already equals the route's item, assigning it again would not be a
    /// change, so the notification is raised directly to make bindings re-read the selection.
    /// </summary>
    private void RestoreSelectedMenuItemFromCurrentRoute()
    {
        var current = FindShellMenuItem(_shellNavigationStateService.CurrentRouteType);
        if (ReferenceEquals(SelectedMenuItem, current))
        {
            RaisePropertyChanged(nameof(SelectedMenuItem));
            return;
        }

        SelectedMenuItem = current;
    }

    /// <summary>
    /// A null type, or a type with no matching item, yields null. Assigning that result to
    /// SelectedMenuItem therefore clears the selection. Matching uses exact type equality and takes
    /// the first match.
    /// </summary>
    private ShellMenuItem? FindShellMenuItem(Type? viewModelType)
    {
        if (viewModelType is null)
        {
            return null;
        }

        return ShellMenuItems.FirstOrDefault(menuItem => menuItem.ViewModelType == viewModelType);
    }

    /// <summary>
    /// A type with no menu item resolves to null, so it ends in the "Navigation target is missing"
    /// error path.
    /// </summary>
    private DelegateCommand<Type?>? _navigateToRouteCommand;
    public DelegateCommand<Type?> NavigateToRouteCommand =>
        _navigateToRouteCommand ??= new(
            viewModelType => _ = NavigateFromMenuAsync(FindShellMenuItem(viewModelType)));

    private DelegateCommand<Type?>? _frameNavigatedCommand;
    public DelegateCommand<Type?> FrameNavigatedCommand =>
        _frameNavigatedCommand ??= new(SyncSelectedRouteFromPageType);

    /// <summary>
    /// A null or unregistered page type only logs a warning and leaves the current route unchanged.
    /// A registered one updates the state service, whose route-changed handler then sets
    /// SelectedMenuItem.
    /// </summary>
    private void SyncSelectedRouteFromPageType(Type? pageType)
    {
        if (!_shellRouteRegistry.TryGetViewModelType(pageType, out var viewModelType) || viewModelType is null)
        {
            _logger.LogWarning("No shell route is registered for page type {PageType}", pageType?.FullName);
            return;
        }

        _shellNavigationStateService.CurrentRouteType = viewModelType;
    }

    private double _inputLevel;
    public double InputLevel
    {
        get => _inputLevel;
        private set
        {
            if (SetProperty(ref _inputLevel, value))
            {
                RaisePropertyChanged(nameof(InputLevel01));
            }
        }
    }

    /// <summary>
    /// InputLevel is scaled by dividing by 85 with no clamping: 42.5 gives 0.5, 85 gives 1.0, and
    /// 102 gives 1.2.
    /// </summary>
    public double InputLevel01 => InputLevel / 85d;

    /// <summary>
    /// "--" is shown until the first levels arrive and again after ResetReadouts.
    /// </summary>
    private string _inputLevelDbText = "--";
    public string InputLevelDbText
    {
        get => _inputLevelDbText;
        private set => SetProperty(ref _inputLevelDbText, value);
    }

    private double _outputLevel;
    public double OutputLevel
    {
        get => _outputLevel;
        private set
        {
            if (SetProperty(ref _outputLevel, value))
            {
                RaisePropertyChanged(nameof(OutputLevel01));
            }
        }
    }

    public double OutputLevel01 => OutputLevel / 85d;

    private string _outputLevelDbText = "--";
    public string OutputLevelDbText
    {
        get => _outputLevelDbText;
        private set => SetProperty(ref _outputLevelDbText, value);
    }

    private string _sourcePitchHzText = "--";
    public string SourcePitchHzText
    {
        get => _sourcePitchHzText;
        private set => SetProperty(ref _sourcePitchHzText, value);
    }

    /// <summary>
    /// A lost device does not mark the input idle at once; ScheduleIdleRest does that after
    /// IdleRestDelay. A new device cancels any pending timer and marks the input live at once.
    /// </summary>
    private void MicrophoneSession_ActiveDeviceChanged(
        object? sender,
        MicrophoneDevice? microphone)
    {
        RunOnUiThread(() =>
        {
            if (microphone is null)
            {
                ScheduleIdleRest();
                return;
            }

            CancelIdleRest();
            IsInputIdle = false;
        });
    }

    private void ShellNavigationStateService_CurrentRouteChanged(object? sender, Type? viewModelType)
    {
        RunOnUiThread(() => SelectedMenuItem = FindShellMenuItem(viewModelType));
    }

    // Only Idle (stopped) resets the readouts.
    private void AudioLevelSource_StateChanged(object? sender, AudioLevelSourceState state)
    {
        if (state != AudioLevelSourceState.Idle)
        {
            return;
        }

        RunOnUiThread(ResetReadouts);
    }

    // Input that stays absent for the delay marks the input as idle; a newly active device clears it.
    private static readonly TimeSpan IdleRestDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Holds only the most recent pending idle timer; CancelIdleRest cancels it, disposes it and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _idleRestCts;

    public bool IsInputIdle
    {
        get => _isInputIdle;
        private set
        {
            if (SetProperty(ref _isInputIdle, value))
            {
                RaisePropertyChanged(nameof(IsSignalLive));
            }
        }
    }
    /// <summary>
    /// Starts true, so the view shows idle until SyncShellStateFromServices finds an active device.
    /// </summary>
    private bool _isInputIdle = true;

    public bool IsSignalLive => !IsInputIdle;

    /// <summary>
    /// Canceling first keeps only one timer pending. Two device losses half a second apart restart
    /// the delay, so the input becomes idle one second after the second loss.
    /// </summary>
    private void ScheduleIdleRest()
    {
        CancelIdleRest();
        var cts = new CancellationTokenSource();
        _idleRestCts = cts;
        _ = RestAfterDelayAsync(cts.Token);
    }

    private void CancelIdleRest()
    {
        _idleRestCts?.Cancel();
        _idleRestCts?.Dispose();
        _idleRestCts = null;
    }

    /// <summary>
    /// ConfigureAwait(false) lets the continuation run off the UI thread, which is why the property
    /// write goes through RunOnUiThread. A canceled delay ends quietly, with no update.
    /// </summary>
    private async Task RestAfterDelayAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(IdleRestDelay, token).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Checked again on the UI thread: a device that became active after the delay cancels a posted update.
        RunOnUiThread(() =>
        {
            if (!token.IsCancellationRequested)
            {
                IsInputIdle = true;
            }
        });
    }

    /// <summary>
    /// All five readouts are written in one UI-thread action, so the view never sees input and
    /// output values from different level updates.
    /// </summary>
    private void AudioLevelSource_LevelsChanged(object? sender, AudioLevels levels)
    {
        RunOnUiThread(() =>
        {
            InputLevel = levels.InputLevel;
            InputLevelDbText = MeterScale.ToDbText(levels.InputLevel);
            OutputLevel = levels.OutputLevel;
            OutputLevelDbText = MeterScale.ToDbText(levels.OutputLevel);
            SourcePitchHzText = FormatPitchHz(levels.SourcePitchHz);
        });
    }

    /// <summary>
    /// Null, zero and negative values give "--". Otherwise the value is rounded to whole hertz with
    /// invariant digits, so 219.6 gives "220". Math.Round's default rounds halves to even, so 220.5
    /// also gives "220".
    /// </summary>
    private static string FormatPitchHz(double? hz) =>
        hz is > 0 ? ((int)Math.Round(hz.Value)).ToString(System.Globalization.CultureInfo.InvariantCulture) : "--";

    /// <summary>
    /// Values go back to the same "--" and zero state used at construction.
    /// </summary>
    private void ResetReadouts()
    {
        InputLevel = 0;
        InputLevelDbText = "--";
        OutputLevel = 0;
        OutputLevelDbText = "--";
        SourcePitchHzText = "--";
    }
    /// <summary>
    /// Marshals event work to the UI thread. The events can arrive from non-UI threads, and their handlers
    /// write UI-bound properties and the banner collection, so cross-thread calls are posted rather than
    /// run inline. When already on the UI thread the action runs inline.
    /// </summary>
    private void RunOnUiThread(Action updateAction)
    {
        if (_isDisposed)
        {
            return;
        }

        if (_uiDispatcher.HasThreadAccess)
        {
            updateAction();
            return;
        }

        _uiDispatcher.Post(() =>
        {
            // Checked again because disposal can land between the post and the drain.
            if (!_isDisposed)
            {
                updateAction();
            }
        });
    }

    /// <summary>
    /// Disposal can happen only once, and _isDisposed is set before anything else, so any action
    /// already posted through RunOnUiThread is dropped. The handlers removed are exactly those
    /// added in SubscribeToShellState. The injected services are not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;

        _shellNavigationStateService.CurrentRouteChanged -= ShellNavigationStateService_CurrentRouteChanged;
        _microphoneSessionService.ActiveDeviceChanged -= MicrophoneSession_ActiveDeviceChanged;
        _microphoneSessionService.StateChanged -= AudioLevelSource_StateChanged;
        _microphoneSessionService.LevelsChanged -= AudioLevelSource_LevelsChanged;
        _microphoneSessionService.FallbackStateChanged -= MicrophoneSession_FallbackStateChanged;
        _microphonePermissionService.AccessChanged -= MicrophonePermission_AccessChanged;
        _voiceEngineHost.FaultChanged -= VoiceEngineHost_FaultChanged;
        CancelIdleRest();
    }
}
