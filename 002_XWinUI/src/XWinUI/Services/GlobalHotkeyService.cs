using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Windows.System;

namespace XWinUI.Services;

/// <summary>
/// Reports every key chord pressed anywhere in Windows, focused window or not, through a low-level
/// keyboard hook (`WH_KEYBOARD_LL`). The hook is installed on the UI thread, whose message loop
/// runs the callback. Keys are never swallowed: the service only watches.
/// </summary>
public sealed class GlobalHotkeyService : IGlobalHotkeyService, IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int HC_ACTION = 0;
    private const nint WM_KEYDOWN = 0x0100;
    private const nint WM_KEYUP = 0x0101;
    private const nint WM_SYSKEYDOWN = 0x0104;
    private const nint WM_SYSKEYUP = 0x0105;

    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<GlobalHotkeyService> _logger;
    private readonly LowLevelKeyboardProc _hookProc; // GC root for the native callback

    private nint _hook;

    // The non-modifier key pressed and not yet released: a held key repeats its key-down, and a
    // repeat is not a new press.
    private uint _heldKey;

    private TaskCompletionSource<HotkeyDefinition>? _capture;

    public GlobalHotkeyService(IUiDispatcher dispatcher, ILogger<GlobalHotkeyService> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _hookProc = OnKeyboardEvent;
    }

    public event EventHandler<HotkeyDefinition>? Pressed;

    public void Start() => RunOnUi(() =>
    {
        if (_hook != 0)
        {
            return;
        }

        _hook = SetWindowsHookExW(WH_KEYBOARD_LL, _hookProc, GetModuleHandleW(null), 0);
        if (_hook == 0)
        {
            _logger.LogError(new Win32Exception(Marshal.GetLastWin32Error()),
                "SetWindowsHookEx(WH_KEYBOARD_LL) failed; global hotkeys will not work.");
        }
    });

    public void Stop() => RunOnUi(Unhook);

    /// <summary>
    /// Completes with the next chord pressed instead of raising <see cref="Pressed"/> for it. A
    /// newer capture supersedes one still pending, which is then cancelled.
    /// </summary>
    public async Task<HotkeyDefinition> CaptureNextAsync(CancellationToken cancellationToken)
    {
        var capture = new TaskCompletionSource<HotkeyDefinition>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _capture, capture)?.TrySetCanceled();

        using (cancellationToken.Register(() => capture.TrySetCanceled(cancellationToken)))
        {
            try
            {
                return await capture.Task.ConfigureAwait(false);
            }
            finally
            {
                Interlocked.CompareExchange(ref _capture, null, capture);
            }
        }
    }

    public void Dispose() => Stop();

    private void Unhook()
    {
        if (_hook == 0)
        {
            return;
        }

        UnhookWindowsHookEx(_hook);
        _hook = 0;
        _heldKey = 0;
    }

    private nint OnKeyboardEvent(int nCode, nint wParam, nint lParam)
    {
        if (nCode == HC_ACTION)
        {
            OnKey(wParam, Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam).vkCode);
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void OnKey(nint message, uint key)
    {
        if (message is WM_KEYUP or WM_SYSKEYUP)
        {
            if (key == _heldKey)
            {
                _heldKey = 0;
            }

            return;
        }

        if (message is not (WM_KEYDOWN or WM_SYSKEYDOWN) || IsModifier(key) || key == _heldKey)
        {
            return;
        }

        _heldKey = key;

        // The async state of the modifiers held before this key is already up to date here.
        var hotkey = new HotkeyDefinition(
            IsDown(VirtualKey.Control),
            IsDown(VirtualKey.Menu),
            IsDown(VirtualKey.Shift),
            IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows),
            (VirtualKey)key);

        if (Interlocked.Exchange(ref _capture, null) is { } capture)
        {
            capture.TrySetResult(hotkey);
            return;
        }

        // Posted rather than raised here: Windows drops a hook that takes too long to return.
        _dispatcher.Post(() => Pressed?.Invoke(this, hotkey));
    }

    private static bool IsModifier(uint key) => (VirtualKey)key is
        VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift or
        VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl or
        VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu or
        VirtualKey.LeftWindows or VirtualKey.RightWindows;

    private static bool IsDown(VirtualKey key) => (GetAsyncKeyState((int)key) & 0x8000) != 0;

    private void RunOnUi(Action action)
    {
        if (_dispatcher.HasThreadAccess) action();
        else _dispatcher.Post(action);
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? lpModuleName);
}
