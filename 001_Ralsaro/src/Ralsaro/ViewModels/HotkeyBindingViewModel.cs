/*
 * Backs one hotkey tile in a list of bindings. It carries fixed display data for a HotkeyTarget
 * and tracks selection and hover, which decide whether the tile shows its icon or its clear
 * control.
 */
using MvxAdapter.Mvvm;
using System;
using XWinUI.Services;

namespace Ralsaro.ViewModels;

public sealed class HotkeyBindingViewModel : BindableBase
{
    private bool _isSelected;
    private bool _isPointerOver;

    public HotkeyBindingViewModel(
        HotkeyTarget target,
        string displayName,
        string hotkeyText,
        Uri avatarUri = null,
        string iconPath = null)
    {
        Target = target;
        DisplayName = displayName;
        HotkeyText = hotkeyText;
        AvatarUri = avatarUri;
        IconPath = iconPath;
    }

    public HotkeyTarget Target { get; }
    public string DisplayName { get; }
    public string HotkeyText { get; }
    public Uri AvatarUri { get; }
    public string IconPath { get; }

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
    /// The clear control appears while the tile is hovered or selected, and the icon appears
    /// otherwise, so exactly one of the two is visible.
    /// </summary>
    public bool ShowClearControl => IsPointerOver || IsSelected;
    public bool ShowIcon => !ShowClearControl;

    /// <summary>
    /// Both derived flags are notified together whenever selection or hover changes, because each
    /// depends on both inputs.
    /// </summary>
    private void RaiseTileStateChanged()
    {
        RaisePropertyChanged(nameof(ShowIcon));
        RaisePropertyChanged(nameof(ShowClearControl));
    }
}
