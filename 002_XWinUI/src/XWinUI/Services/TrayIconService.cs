using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using static XWinUI.Services.NativeMethods;

namespace XWinUI.Services;

/// <summary>
/// Win32 notification-area (system tray) icon. Subclasses the app's main window via
/// `comctl32!SetWindowSubclass`; tray events arrive as `WM_TRAYICON` in that callback.
/// </summary>
public sealed class TrayIconService : ITrayIconService, IDisposable
{
    // The single callback message Shell_NotifyIconW posts back; lParam carries the notification.
    private const uint WM_TRAYICON = 0x8000 + 1;
    private const uint IconId = 1;

    // Arbitrary but stable subclass identifier (private to this window).
    private const nuint SubclassId = 1;

    private const int TipMaxChars = 127;
    private const int SmCxSmIcon = 49;
    private const uint WmGetIcon = 0x007F;
    private const int IconSmall2 = 2;
    private const int IconBig = 1;

    // `TaskbarCreated` is broadcast to every top-level window when Explorer restarts (only via
    // `SendMessage`, never posted, so it can't be received by a message-only window). Registering it
    // returns a monotonically-assigned atom id which is stable for the rest of the session.
    private static readonly uint TaskbarCreatedMessage = RegisterWindowMessageW("TaskbarCreated");

    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<TrayIconService> _logger;
    private readonly NativeMethods.SubclassProc _subclassProc; // GC root for the native proc delegate

    private nint _hwnd;
    private nint _hMenu;
    private readonly List<nint> _menuBitmaps = new(); // HBITMAPs currently attached to the live menu
    private bool _isVisible;

    // Last-known state, so Show() on an already-visible icon only modifies.
    private string _tooltip = string.Empty;
    private string? _iconPath;
    private IReadOnlyList<TrayMenuItem> _menu = Array.Empty<TrayMenuItem>();

    public TrayIconService(IUiDispatcher dispatcher, ILogger<TrayIconService> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _subclassProc = SubclassProc;
    }

    public event EventHandler? Activated;

    public bool IsVisible => _isVisible;

    /// <inheritdoc />
    public void Show(string tooltip, IReadOnlyList<TrayMenuItem> menu, string? iconPath = null)
    {
        RunOnUi(() =>
        {
            try
            {
                _tooltip = tooltip;
                _iconPath = iconPath;
                _menu = menu;

                if (_isVisible)
                {
                    RebuildMenu();
                    ModifyIconAndTooltip();
                    return;
                }

                _hwnd = Platform.WindowContext.HWND;
                RebuildMenu();

                if (!SetWindowSubclass(_hwnd, _subclassProc, SubclassId, 0))
                    _logger.LogWarning("SetWindowSubclass failed; tray icon clicks will be ignored.");

                if (!AddIcon())
                {
                    _logger.LogError("Shell_NotifyIcon(NIM_ADD) failed; the tray icon was not created.");
                    RemoveWindowSubclass(_hwnd, _subclassProc, SubclassId);
                    DestroyMenu();
                    return;
                }

                _isVisible = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Failed to show the tray icon.");
            }
        });
    }

    /// <inheritdoc />
    public void Hide()
    {
        RunOnUi(() =>
        {
            if (!_isVisible) return;
            try
            {
                var nid = CreateData(0);
                Shell_NotifyIconW(NIM_DELETE, ref nid);
                RemoveWindowSubclass(_hwnd, _subclassProc, SubclassId);
                DestroyMenu();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Failed to hide the tray icon.");
            }
            finally
            {
                _isVisible = false;
            }
        });
    }

    public void SetTooltip(string tooltip) => RunOnUi(() => SetTooltipCore(tooltip));

    private void SetTooltipCore(string tooltip)
    {
        if (!_isVisible) return;
        try
        {
            _tooltip = tooltip;
            var nid = CreateData(NIF_TIP);
            nid.szTip = ClampTip(tooltip);
            Shell_NotifyIconW(NIM_MODIFY, ref nid);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to update the tray tooltip.");
        }
    }

    private bool AddIcon()
    {
        var nid = CreateData(NIF_ICON | NIF_MESSAGE | NIF_TIP);
        nid.uCallbackMessage = WM_TRAYICON;

        nid.hIcon = ResolveIcon(_iconPath, out var loadedFromFile);
        nid.szTip = ClampTip(_tooltip);

        var ok = Shell_NotifyIconW(NIM_ADD, ref nid);

        // Shell_NotifyIconW copies the icon handle when NIF_ICON is set, so a handle we loaded
        // ourselves can be released once the call has returned. A stock (system) handle is shared.
        if (loadedFromFile) DestroyIcon(nid.hIcon);

        return ok;
    }

    private void ModifyIconAndTooltip()
    {
        var nid = CreateData(NIF_ICON | NIF_TIP);

        nid.hIcon = ResolveIcon(_iconPath, out var loadedFromFile);
        nid.szTip = ClampTip(_tooltip);

        Shell_NotifyIconW(NIM_MODIFY, ref nid);

        // NIM_MODIFY also copies the icon handle, so the same rule applies.
        if (loadedFromFile) DestroyIcon(nid.hIcon);
    }

    // `szTip` is a fixed 128-char buffer including the terminating null; anything longer would be
    // silently truncated by the native call, so clamp it here and keep the full string in `_tooltip`.
    private static string ClampTip(string tooltip) =>
        tooltip.Length > TipMaxChars ? tooltip[..TipMaxChars] : tooltip;

    private NOTIFYICONDATAW CreateData(uint flags)
    {
        return new NOTIFYICONDATAW
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _hwnd,
            uID = IconId,
            uFlags = flags,

            // The fixed-size text buffers start out empty.
            szTip = string.Empty,
            szInfo = string.Empty,
            szInfoTitle = string.Empty,
        };
    }

    /// <summary>
    /// Resolves the icon to display: the supplied `.ico` path if given and loadable from disk,
    /// otherwise the window's own small icon (ICON_SMALL2 via WM_GETICON), then its big icon
    /// (ICON_BIG), then the stock app icon. `ownsIcon` is set to true only when a file-loaded icon
    /// was returned — the caller must `DestroyIcon` it once the `Shell_NotifyIconW` call has
    /// returned (the shell copies the handle rather than owning it).
    /// </summary>
    private nint ResolveIcon(string? iconPath, out bool ownsIcon)
    {
        ownsIcon = false;

        if (!string.IsNullOrEmpty(iconPath))
        {
            var size = GetSystemMetrics(SmCxSmIcon);
            var handle = LoadImageW(0, iconPath, IMAGE_ICON, size, size, LR_LOADFROMFILE);
            if (handle != 0)
            {
                ownsIcon = true;
                return handle;
            }

            _logger.LogWarning("Tray icon file {IconPath} could not be loaded; falling back to the window icon.", iconPath);
        }

        var hwnd = _hwnd;
        var winuiIcon = SendMessageW(hwnd, WmGetIcon, (nuint)IconSmall2, 0);
        if (winuiIcon == 0) winuiIcon = SendMessageW(hwnd, WmGetIcon, (nuint)IconBig, 0);
        if (winuiIcon == 0) winuiIcon = LoadIconW(0, IDI_APPLICATION);
        return winuiIcon;
    }

    private void RebuildMenu()
    {
        DestroyMenu();
        _hMenu = CreatePopupMenu();

        var smallIconSize = GetSystemMetrics(SmCxSmIcon);

        for (var i = 0; i < _menu.Count; i++)
        {
            var id = (uint)(i + 1);
            if (_menu[i].IsSeparator)
            {
                AppendMenuW(_hMenu, MF_SEPARATOR, id, string.Empty);
                continue;
            }

            AppendMenuW(_hMenu, MF_STRING, id, _menu[i].Text);

            if (string.IsNullOrEmpty(_menu[i].IconPath)) continue;

            var bitmap = CreateMenuBitmap(_menu[i].IconPath!, smallIconSize);
            if (bitmap == 0) continue;

            // Must survive until the owning HMENU is destroyed (SetMenuItemInfoW stores the HBITMAP
            // pointer in the menu, not a copy of the bitmap).
            _menuBitmaps.Add(bitmap);

            var itemInfo = new MENUITEMINFOW
            {
                cbSize = (uint)Marshal.SizeOf<MENUITEMINFOW>(),
                fMask = MIIM_BITMAP,
                hbmpItem = bitmap,
            };
            SetMenuItemInfoW(_hMenu, id, false, ref itemInfo);
        }
    }

    // Menu item bitmaps are drawn alpha-blended, so they need to be top-down, premultiplied, 32bpp
    // DIBs. The icon's color bitmap is read with straight alpha, so the color channels are
    // premultiplied here. Any failure degrades to a menu item with no icon - the item still works.
    private nint CreateMenuBitmap(string iconPath, int size)
    {
        nint iconHandle = 0, straightColorBitmap = 0, straightMaskBitmap = 0, screenDc = 0;
        try
        {
            iconHandle = LoadImageW(0, iconPath, IMAGE_ICON, size, size, LR_LOADFROMFILE);
            if (iconHandle == 0 || !GetIconInfo(iconHandle, out var iconInfo)) return 0;
            straightColorBitmap = iconInfo.hbmColor;
            straightMaskBitmap = iconInfo.hbmMask;

            screenDc = GetDC(0);
            var header = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = size,
                biHeight = -size,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = BI_RGB,
            };

            var pixels = new byte[size * size * 4];
            if (GetDIBits(screenDc, straightColorBitmap, 0, (uint)size, pixels, ref header, DIB_RGB_COLORS) == 0) return 0;

            for (var p = 0; p < pixels.Length; p += 4)
            {
                var alpha = pixels[p + 3];
                if (alpha == 255) continue;
                pixels[p] = (byte)(pixels[p] * alpha / 255);
                pixels[p + 1] = (byte)(pixels[p + 1] * alpha / 255);
                pixels[p + 2] = (byte)(pixels[p + 2] * alpha / 255);
            }

            var premultipliedBitmap = CreateDIBSection(screenDc, ref header, DIB_RGB_COLORS, out var bits, 0, 0);
            if (premultipliedBitmap == 0 || bits == 0)
            {
                if (premultipliedBitmap != 0) DeleteObject(premultipliedBitmap);
                return 0;
            }

            Marshal.Copy(pixels, 0, bits, pixels.Length);
            return premultipliedBitmap;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to build a tray menu bitmap from {IconPath}.", iconPath);
            return 0;
        }
        finally
        {
            if (straightColorBitmap != 0) DeleteObject(straightColorBitmap);
            if (straightMaskBitmap != 0) DeleteObject(straightMaskBitmap);
            if (screenDc != 0) ReleaseDC(0, screenDc);
            if (iconHandle != 0) DestroyIcon(iconHandle);
        }
    }

    private void DestroyMenu()
    {
        // DestroyMenu never frees an item's hbmpItem, so the bitmaps are deleted here.
        foreach (var bitmap in _menuBitmaps) DeleteObject(bitmap);
        _menuBitmaps.Clear();

        if (_hMenu != 0)
        {
            NativeMethods.DestroyMenu(_hMenu);
            _hMenu = 0;
        }
    }

    // Subclass callback. Keeps every other message flowing through DefSubclassProc so the WinUI/XAML
    // window behaves normally.
    private nint SubclassProc(nint hWnd, uint uMsg, nuint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData)
    {
        if (uMsg == WM_TRAYICON)
        {
            var notificationCode = (uint)(lParam.ToInt64() & 0xFFFF);
            switch (notificationCode)
            {
                case WM_LBUTTONUP:
                case WM_LBUTTONDBLCLK:
                    RaiseActivated();
                    return 0;
                case WM_RBUTTONUP:
                case WM_CONTEXTMENU:
                    ShowContextMenu(hWnd);
                    return 0;
            }

            return 0;
        }

        if (TaskbarCreatedMessage != 0 && uMsg == TaskbarCreatedMessage && _isVisible)
        {
            // Explorer restarted and wiped every tray icon (including ours); the shell needs a fresh
            // NIM_ADD to get back into the notification area.
            try
            {
                if (!AddIcon())
                    _logger.LogError("Shell_NotifyIcon(NIM_ADD) failed after an Explorer restart; the tray icon is gone.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Never let an exception escape into a native call stack.
                _logger.LogError(ex, "Failed to re-add the tray icon after an Explorer restart.");
            }
        }

        return DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    private void RaiseActivated()
    {
        try
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Never let an exception escape into a native call stack — it can't unwind across the
            // subclass callback's managed/unmanaged transition and would crash the message loop.
            _logger.LogError(ex, "A tray Activated handler threw.");
        }
    }

    private void ShowContextMenu(nint hWnd)
    {
        var menu = _menu;
        if (_hMenu == 0 || menu.Count == 0) return;

        try
        {
            // Required so the menu dismisses when the user clicks elsewhere.
            SetForegroundWindow(hWnd);

            GetCursorPos(out var pt);
            var selected = TrackPopupMenuEx(_hMenu, TPM_RETURNCMD | TPM_RIGHTBUTTON, pt.X, pt.Y, hWnd, 0);

            // Documented workaround so the popup menu behaves correctly the next time it is shown.
            PostMessageW(hWnd, 0, 0, 0);

            if (selected > 0 && selected <= menu.Count && !menu[selected - 1].IsSeparator)
                menu[selected - 1].Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to show or handle the tray context menu.");
        }
    }

    private void RunOnUi(Action action)
    {
        if (_dispatcher.HasThreadAccess) action();
        else _dispatcher.Post(action);
    }

    public void Dispose()
    {
        Hide();
        DestroyMenu();
    }
}
