/*
 * Backs one tile in the list of downloaded voice models. It shows the model's name, avatar and
 * on-disk size, and its hover and selection state decides whether the icon or the clear control is
 * shown.
 */
using MvxAdapter.Mvvm;
using System;
using Ralsaro.Helpers;

namespace Ralsaro.ViewModels;

public sealed class VoiceStorageItemViewModel : BindableBase
{
    private bool _isSelected;
    private bool _isPointerOver;

    public VoiceStorageItemViewModel(string modelId, string displayName, long sizeBytes, Uri avatarUri)
    {
        ModelId = modelId;
        DisplayName = displayName;
        SizeBytes = sizeBytes;
        AvatarUri = avatarUri;
    }

    public string ModelId { get; }
    public string DisplayName { get; }
    public Uri AvatarUri { get; }
    public long SizeBytes { get; }
    /// <summary>
    /// Formats the raw byte count through ByteSize.ToDisplayText each time the property is read.
    /// </summary>
    public string SizeText => ByteSize.ToDisplayText(SizeBytes);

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
    /// Either hover or selection reveals the clear control; the icon shows only when neither is
    /// set.
    /// </summary>
    public bool ShowClearControl => IsPointerOver || IsSelected;
    public bool ShowIcon => !ShowClearControl;

    private void RaiseTileStateChanged()
    {
        RaisePropertyChanged(nameof(ShowIcon));
        RaisePropertyChanged(nameof(ShowClearControl));
    }
}
