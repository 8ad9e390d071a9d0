using Microsoft.UI.Xaml.Controls;

namespace XWinUI.Controls;

public interface IXNavigationViewItem
{
    /// <summary>
    /// Gets the content value used by the navigation infrastructure.
    /// </summary>
    object NavigationContent { get; }

    /// <summary>
    /// Gets the icon used by navigation displays.
    /// </summary>
    IconElement NavigationIcon { get; }

    /// <summary>
    /// Gets a value indicating whether activating this item should select it immediately.
    /// </summary>
    bool SelectsOnInvoked { get; }
}
