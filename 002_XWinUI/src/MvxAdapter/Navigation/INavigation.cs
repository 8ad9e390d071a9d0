/*
 * Navigation-aware contract: stores a parameter and receives navigated-to and navigated-from
 * callbacks with the WinUI NavigationMode.
 */
using Microsoft.UI.Xaml.Navigation;

namespace MvxAdapter.Navigation;

public interface INavigation
{
    object Parameter { get; set; }

    void OnNavigatedTo(NavigationMode navigationMode, object parameter);
    void OnNavigatedFrom(NavigationMode navigationMode, object parameter);
}
