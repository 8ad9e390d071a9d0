/*
 * Code-behind for the soundboard page: it loads its XAML, keeps the page cached across navigation,
 * and exposes the base view model as SoundboardViewModel.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using MvxAdapter.Mvvm;
using Ralsaro.Services;
using Ralsaro.ViewModels;
using Windows.UI.Core;

namespace Ralsaro.Views;

public sealed partial class SoundboardView : BaseViewPage
{
    public SoundboardView()
    {
        this.InitializeComponent();
        // With caching enabled, the frame can reuse this instance when navigating back instead of
        // constructing a new page.
        this.NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Enabled;
    }

    /// <summary>
    /// The cast returns null if the base view model is null, and throws InvalidCastException if it
    /// is another type.
    /// </summary>
    public new SoundboardViewModel ViewModel => (SoundboardViewModel)base.ViewModel;
}
