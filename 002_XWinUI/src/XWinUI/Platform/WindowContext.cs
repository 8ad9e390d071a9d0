using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using MvvmCross;
using MvxAdapter;
using WinRT.Interop;
using XWinUI.Services;

namespace XWinUI.Platform;

public static class WindowContext
{
    /// <summary>
    /// The HWND of the app's main window, read through the current application's `IApplication.M_Window`.
    /// </summary>
    public static IntPtr HWND => WindowNative.GetWindowHandle(((IApplication)Application.Current!).M_Window!);

    public static AppWindow AppWindow => AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(HWND));
}
