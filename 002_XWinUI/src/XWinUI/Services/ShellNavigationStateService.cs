/*
 * Holds the shell's current route type and raises CurrentRouteChanged with the new value whenever
 * it changes.
 */
namespace XWinUI.Services;

public sealed class ShellNavigationStateService : IShellNavigationStateService
{
    private Type? _currentRouteType;

    public event EventHandler<Type?>? CurrentRouteChanged;

    public Type? CurrentRouteType
    {
        get => _currentRouteType;
        set
        {
            // Reassigning the same type, null included, raises no event.
            if (_currentRouteType == value)
            {
                return;
            }

            _currentRouteType = value;
            CurrentRouteChanged?.Invoke(this, value);
        }
    }
}
