/*
 * Wraps one SoundboardClip for a tile on the soundboard. It exposes the clip's metadata, its
 * hotkey and capture-message state, and a volume that is written through to
 * ISoundboardVolumeService. Selection, hover and playback all feed the same derived flags that
 * choose between the play control and the icon.
 */
using MvxAdapter.Mvvm;
using System;
using Ralsaro.Models;
using Ralsaro.Services;

namespace Ralsaro.ViewModels;

public sealed class SoundboardClipViewModel : BindableBase
{
    private readonly ISoundboardVolumeService _volumeService;
    private string _hotkey;
    private double _volume;
    private bool _isCapturingHotkey;
    private string _captureMessage;
    private bool _isSelected;
    private bool _isPointerOver;
    private bool _isPlaying;

    public SoundboardClipViewModel(SoundboardClip clip, ISoundboardVolumeService volumeService)
    {
        Clip = clip;
        _volumeService = volumeService;
        // The stored volume is read straight into the field, bypassing the setter, so construction
        // neither clamps it nor writes it back to the service.
        _volume = volumeService.GetVolume(clip.Id);
    }

    public SoundboardClip Clip { get; }
    public string Id => Clip.Id;
    public string DisplayName => Clip.DisplayName;
    public string Category => Clip.Category;
    public string IconPath => Clip.Icon;
    private string DurationText => $"{Clip.DurationSeconds:0.0}s";
    public string MetadataText => DurationText + " • " + Category;
    /// <summary>
    /// The glyph switches on IsPlaying; the IsPlaying setter raises the notification for this
    /// property.
    /// </summary>
    public string PlayButtonGlyph => IsPlaying ? "\uE73B" : "\uF5B0";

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
    /// <summary>
    /// A null hotkey is shown as an empty string so bindings never receive null.
    /// </summary>
    public string HotkeyText => Hotkey ?? string.Empty;

    public double Volume
    {
        get => _volume;
        set
        {
            // Values are limited to 0 through 100 before storing, so 150 becomes 100 and -5
            // becomes 0.
            var clampedValue = System.Math.Clamp(value, 0d, 100d);
            // If the clamped value equals the current one, the service is not called and no text
            // notification is raised.
            if (!SetProperty(ref _volume, clampedValue))
            {
                return;
            }

            RaisePropertyChanged(nameof(VolumeText));
            _volumeService.SetVolume(Id, clampedValue);
        }
    }

    public string VolumeText => $"{Math.Round(Volume)}";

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
            if (SetProperty(ref _captureMessage, value))
            {
                RaisePropertyChanged(nameof(HasCaptureMessage));
            }
        }
    }

    public bool HasCaptureMessage => !string.IsNullOrEmpty(CaptureMessage);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value)) RaiseTileStateChanged();
        }
    }

    public bool IsPointerOver
    {
        get => _isPointerOver;
        set
        {
            if (SetProperty(ref _isPointerOver, value)) RaiseTileStateChanged();
        }
    }

    /// <summary>
    /// The play control stays visible for as long as the clip is playing, even without hover or
    /// selection.
    /// </summary>
    public bool ShowPlayControl => IsPointerOver || IsPlaying || IsSelected;
    public bool ShowIcon => !ShowPlayControl;

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (!SetProperty(ref _isPlaying, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(PlayButtonGlyph));
            // Playback changes the tile's visibility flags as well as its glyph, so both
            // notifications are needed.
            RaiseTileStateChanged();
        }
    }

    private void RaiseTileStateChanged()
    {
        RaisePropertyChanged(nameof(ShowIcon));
        RaisePropertyChanged(nameof(ShowPlayControl));
    }
}
