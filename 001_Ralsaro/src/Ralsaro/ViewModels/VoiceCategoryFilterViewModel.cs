/*
 * Represents one selectable voice category filter, made of a label and a selection flag.
 */
using MvxAdapter.Mvvm;

namespace Ralsaro.ViewModels;

public sealed class VoiceCategoryFilterViewModel : BindableBase
{
    private bool _isSelected;

    public VoiceCategoryFilterViewModel(string displayName)
    {
        DisplayName = displayName;
    }

    public string DisplayName { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
