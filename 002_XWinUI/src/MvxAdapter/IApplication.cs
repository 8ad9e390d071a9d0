/*
 * Exposes an application's main WinUI Window through the M_Window property.
 */
using Microsoft.UI.Xaml;

namespace MvxAdapter;

public interface IApplication
{
    Window M_Window { get; }
}
