using Ralsaro.ViewModels;
using Ralsaro.Views;

namespace Ralsaro.Services;

/// <summary>
/// Maps the shell's page types to the view models they show.
/// </summary>
public sealed class ShellRouteRegistry : IShellRouteRegistry
{
    private static readonly Dictionary<Type, Type> Routes = new()
    {
        [typeof(MainView)] = typeof(MainViewModel),
        [typeof(SoundboardView)] = typeof(SoundboardViewModel),
        [typeof(SettingsView)] = typeof(SettingsViewModel),
    };

    public bool TryGetViewModelType(Type? pageType, out Type viewModelType)
    {
        if (pageType is not null && Routes.TryGetValue(pageType, out var found))
        {
            viewModelType = found;
            return true;
        }

        viewModelType = null!;
        return false;
    }
}
