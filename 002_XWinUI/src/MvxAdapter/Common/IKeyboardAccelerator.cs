using Microsoft.UI.Xaml.Input;

namespace MvxAdapter.Common;

/// <summary>
/// Contract for a window or view that intercepts WinUI keyboard accelerators.
/// </summary>
public interface IKeyboardAccelerator
{
    void OnAcceleratorKeyActivated(KeyRoutedEventArgs args);
}
