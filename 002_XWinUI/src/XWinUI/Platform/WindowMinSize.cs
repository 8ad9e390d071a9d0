using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;

namespace XWinUI.Platform;

/// <summary>
/// Enforces a minimum size on the app's main window (<see cref="WindowContext"/>).
/// </summary>
public static class WindowMinSize
{
    private const double DefaultDpi = 96.0;

    /// <summary>
    /// Sets the minimum width and height, given in DIPs, scaled to the window's current DPI.
    /// </summary>
    public static void Apply(int minWidth, int minHeight)
    {
        if (WindowContext.AppWindow.Presenter is not OverlappedPresenter presenter)
            return;

        var scale = GetDpiForWindow(WindowContext.HWND) / DefaultDpi;
        presenter.PreferredMinimumWidth = (int)Math.Ceiling(minWidth * scale);
        presenter.PreferredMinimumHeight = (int)Math.Ceiling(minHeight * scale);
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
