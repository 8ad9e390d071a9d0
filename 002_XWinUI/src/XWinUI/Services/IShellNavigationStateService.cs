using System;

namespace XWinUI.Services;

public interface IShellNavigationStateService
{
    /// <summary>
    /// The argument is nullable, matching CurrentRouteType, which may be unset.
    /// </summary>
    event EventHandler<Type?>? CurrentRouteChanged;

    /// <summary>
    /// The ViewModel type for the currently active shell page.
    /// </summary>
    Type? CurrentRouteType { get; set; }
}
