/*
 * Supplies one shell navigation entry whose display name also serves as the navigation content and
 * whose icon is loaded from a URI. It may also name a view model type, say whether invoking it
 * selects it, and carry an async action to run.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using System;
using XWinUI.Controls;

namespace Ralsaro.Models;

public sealed class ShellMenuItem : IXNavigationViewItem
{
    public ShellMenuItem(
        string displayName,
        Uri iconUri,
        Type? viewModelType = null,
        bool selectsOnInvoked = true,
        Func<Task>? actionAsync = null)
    {
        DisplayName = displayName;
        IconUri = iconUri;
        ViewModelType = viewModelType;
        SelectsOnInvoked = selectsOnInvoked;
        ActionAsync = actionAsync;
    }

    public string DisplayName { get; }
    public object NavigationContent => DisplayName;
    /// <summary>
    /// Each read builds a new BitmapIcon from IconUri.
    /// </summary>
    public IconElement NavigationIcon => new BitmapIcon { UriSource = IconUri };
    public Uri IconUri { get; }
    public Type? ViewModelType { get; }
    public bool SelectsOnInvoked { get; }
    public Func<Task>? ActionAsync { get; }
}
