using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using MvxAdapter.Mvvm;
using Ralsaro.Models;
using Ralsaro.ViewModels;
using Windows.Foundation;
using XWinUI.Controls;
using Windows.Storage.Pickers;
using WinRT;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace Ralsaro.Views
{
    /// <summary>
    /// Represents the primary settings view for the application, providing access to configuration and
    /// personalization options through a MVVM-based user interface.
    /// </summary>
    /// <remarks>SettingsView is a XAML-based page that exposes a SettingsViewModel instance through its
    /// ViewModel property, enabling interaction with and customization of application settings. Because it supports
    /// navigation caching, instances of this view can be efficiently reused by the navigation framework. This control
    /// is intended for use within a WinUI application and requires appropriate resource and dependency setup.</remarks>
    public sealed partial class SettingsView : BaseViewPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsView"/> class.
        /// </summary>
        public SettingsView()
        {
            // Loads the XAML markup; it must run before any named element or binding from the
            // markup is touched.
            InitializeComponent();
            // Required keeps this page instance cached by the frame on every navigation, whatever
            // the frame's cache size, so the constructor runs once and view state persists when
            // the user returns.
            NavigationCacheMode = NavigationCacheMode.Required;
        }

        /// <summary>
        /// Gets the view model backing this view.
        /// </summary>
        public new SettingsViewModel ViewModel => (SettingsViewModel)base.ViewModel;

    }
}
