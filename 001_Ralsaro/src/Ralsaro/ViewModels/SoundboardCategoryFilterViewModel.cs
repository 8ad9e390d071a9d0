/*
 * Represents one selectable soundboard category chip. It pairs a display label with the category
 * value used for filtering.
 */
using MvxAdapter.Mvvm;

namespace Ralsaro.ViewModels;

public sealed class SoundboardCategoryFilterViewModel : BindableBase
{
    private bool _isSelected;

    public SoundboardCategoryFilterViewModel(string displayName, string categoryValue)
    {
        DisplayName = displayName;
        CategoryValue = categoryValue;
    }

    public string DisplayName { get; }
    /// <summary>
    /// The value matched against clips, kept separate from the label the user sees.
    /// </summary>
    public string CategoryValue { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
