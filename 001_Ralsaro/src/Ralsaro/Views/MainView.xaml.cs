/*
 * Page code-behind that loads its XAML, keeps the page cached across navigation and exposes its
 * view model typed as MainViewModel.
 */
namespace Ralsaro.Views
{
    /// <summary>
    /// MainView
    /// </summary>
    public sealed partial class MainView : global::MvxAdapter.Mvvm.BaseViewPage
    {
        public MainView()
        {
            this.InitializeComponent();
            // Enabled caching lets navigation reuse this page instance rather than recreate it.
            this.NavigationCacheMode = global::Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Enabled;
        }

        public new global::Ralsaro.ViewModels.MainViewModel ViewModel
        {
            get
            {
                // The direct cast throws if the assigned view model is not a MainViewModel.
                return (global::Ralsaro.ViewModels.MainViewModel)base.ViewModel;
            }
        }
    }
}
