/*
 * Backs one voice card. It combines a VoiceProfile's display data with the download state of its
 * model, which ApplyModelStatus feeds in. Setting the download state notifies every flag derived
 * from it, so the card switches its controls between download, progress, failure and installed
 * states. The no-effect card is treated as always installed and ignores status updates. The card
 * also keeps hotkey, capture-message, selection and hover state.
 */
using MvxAdapter.Mvvm;
using System;
using Ralsaro.Models;

namespace Ralsaro.ViewModels;

public sealed class VoiceCardViewModel : BindableBase
{
    private VoiceModelState _downloadState;
    private double _downloadPercent;
    private string _hotkey;
    private bool _isSelected;
    private bool _isPointerOver;
    private bool _isCapturingHotkey;
    private string _captureMessage;

    /// <summary>
    /// Settable after construction and separate from the profile's Id.
    /// </summary>
    public string ModelId { get; set; } = string.Empty;

    public VoiceCardViewModel(VoiceProfile profile, bool isNoEffect = false)
    {
        Profile = profile;
        // new Uri requires an absolute URI, so a relative avatar path throws here and a null path
        // throws ArgumentNullException.
        AvatarUri = new Uri(profile.AvatarPath);
        IsNoEffect = isNoEffect;
        // The no-effect card has no model to download, so it starts installed; every other card
        // starts not installed.
        _downloadState = isNoEffect ? VoiceModelState.Installed : VoiceModelState.NotInstalled;
    }

    public VoiceProfile Profile { get; }
    public string Id => Profile.Id;
    public string DisplayName => Profile.DisplayName;
    public string Category => Profile.Category;
    public string Description => Profile.Description;
    public Uri AvatarUri { get; }
    public int Pitch => Profile.Pitch;
    public string PitchText => $"{Pitch} Hz";
    public bool ShowPitch => !IsNoEffect;
    public bool IsNoEffect { get; }

    public VoiceModelState DownloadState
    {
        get => _downloadState;
        // This setter is private, so state changes only through ApplyModelStatus. Every boolean
        // derived from the state is re-raised here because bindings cannot see the dependency.
        private set
        {
            if (SetProperty(ref _downloadState, value))
            {
                RaisePropertyChanged(nameof(IsInstalled));
                RaisePropertyChanged(nameof(IsNotInstalled));
                RaisePropertyChanged(nameof(IsDownloading));
                RaisePropertyChanged(nameof(IsFailed));
                RaisePropertyChanged(nameof(CanDownload));
                RaisePropertyChanged(nameof(IsSelectable));
                RaisePropertyChanged(nameof(IsNotSelectable));
                RaisePropertyChanged(nameof(ShowHotkeyRow));
            }
        }
    }

    public double DownloadPercent
    {
        get => _downloadPercent;
        private set
        {
            if (SetProperty(ref _downloadPercent, value)) RaisePropertyChanged(nameof(DownloadPercentText));
        }
    }

    /// <summary>
    /// The cast truncates the value, so 99.7 shows "99".
    /// </summary>
    public string DownloadPercentText => $"{(int)_downloadPercent}";
    public bool IsInstalled => _downloadState == VoiceModelState.Installed;
    public bool IsNotInstalled => _downloadState == VoiceModelState.NotInstalled;
    /// <summary>
    /// A queued model counts as downloading, so it shows the same progress state.
    /// </summary>
    public bool IsDownloading => _downloadState is VoiceModelState.Downloading or VoiceModelState.Queued;
    public bool IsFailed => _downloadState == VoiceModelState.Failed;
    /// <summary>
    /// A retry is offered after a failure, just as a first download is offered when the model is
    /// not installed.
    /// </summary>
    public bool CanDownload => _downloadState is VoiceModelState.NotInstalled or VoiceModelState.Failed;
    /// <summary>
    /// Only the no-effect card or a card with an installed model can be chosen as the active voice.
    /// </summary>
    public bool IsSelectable => IsNoEffect || IsInstalled;
    public bool IsNotSelectable => !IsSelectable;
    public bool ShowHotkeyRow => IsInstalled;

    /// <summary>
    /// The no-effect card keeps its fixed installed state. For every other card, the percent is
    /// kept only while downloading. A Queued status reporting 40 stores 0, so stale progress is not
    /// shown.
    /// </summary>
    public void ApplyModelStatus(VoiceModelStatus status)
    {
        if (IsNoEffect)
        {
            return;
        }

        DownloadState = status.State;
        DownloadPercent = status.State == VoiceModelState.Downloading ? status.Percent : 0;
    }

    public string Hotkey
    {
        get => _hotkey;
        set
        {
            if (SetProperty(ref _hotkey, value))
            {
                RaisePropertyChanged(nameof(HasHotkey));
                RaisePropertyChanged(nameof(HotkeyText));
            }
        }
    }

    public bool HasHotkey => !string.IsNullOrEmpty(Hotkey);
    public string HotkeyText => Hotkey ?? string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsPointerOver
    {
        get => _isPointerOver;
        set => SetProperty(ref _isPointerOver, value);
    }

    public bool IsCapturingHotkey
    {
        get => _isCapturingHotkey;
        set => SetProperty(ref _isCapturingHotkey, value);
    }

    public string CaptureMessage
    {
        get => _captureMessage;
        set
        {
            if (SetProperty(ref _captureMessage, value)) RaisePropertyChanged(nameof(HasCaptureMessage));
        }
    }

    public bool HasCaptureMessage => !string.IsNullOrEmpty(CaptureMessage);
}
