using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Ralsaro.Services;

/// <summary>
/// Reads Windows' microphone privacy switches for desktop apps from the consent store and watches them change.
/// Access is denied when any of the three switches says "Deny": the device-wide "Microphone access" (machine key),
/// the user's "Microphone access" (user key) and "Let desktop apps access your microphone" (its NonPackaged key).
/// A missing value means the switch was never turned off.
/// </summary>
public sealed class MicrophonePermissionService : IMicrophonePermissionService, IDisposable
{
    private const string ConsentStorePath =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    private const string DesktopAppsPath = ConsentStorePath + @"\NonPackaged";
    private const string ConsentValueName = "Value";
    private const string DeniedValue = "Deny";

    // RegNotifyChangeKeyValue filter: a value of the key changed. Thread-agnostic, so the registration outlives
    // the pool thread that re-arms it.
    private const int RegNotifyChangeLastSet = 0x4;
    private const int RegNotifyThreadAgnostic = 0x10000000;

    private readonly object _gate = new();
    private readonly List<KeyWatch> _watches = [];
    private bool _isAllowed;
    private bool _isDisposed;

    public MicrophonePermissionService()
    {
        // The first state is read before any watch exists, so no event is raised for it.
        _isAllowed = ReadIsAllowed();
        Watch(Registry.LocalMachine, ConsentStorePath);
        Watch(Registry.CurrentUser, ConsentStorePath);
        Watch(Registry.CurrentUser, DesktopAppsPath);
    }

    /// <inheritdoc />
    public event EventHandler<bool>? AccessChanged;

    /// <inheritdoc />
    public bool IsAllowed
    {
        get
        {
            lock (_gate)
            {
                return _isAllowed;
            }
        }
    }

    /// <summary>
    /// Desktop apps cannot ask for consent (Windows shows no prompt for them): this reads the switches again and
    /// reports whether access is allowed.
    /// </summary>
    public Task<bool> EnsureAccessAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only up front; the registry read itself is synchronous.
        cancellationToken.ThrowIfCancellationRequested();
        Refresh();
        return Task.FromResult(IsAllowed);
    }

    /// <summary>
    /// All three switches must not say Deny; one Deny anywhere turns access off.
    /// </summary>
    private static bool ReadIsAllowed()
        => !IsDenied(Registry.LocalMachine, ConsentStorePath)
            && !IsDenied(Registry.CurrentUser, ConsentStorePath)
            && !IsDenied(Registry.CurrentUser, DesktopAppsPath);

    private static bool IsDenied(RegistryKey root, string path)
    {
        using RegistryKey? key = root.OpenSubKey(path);
        // A missing key, a missing value, or any text other than Deny counts as allowed; the
        // comparison ignores case.
        return string.Equals(key?.GetValue(ConsentValueName) as string, DeniedValue, StringComparison.OrdinalIgnoreCase);
    }

    private void Refresh()
    {
        // The registry is read outside the lock; only the compare and store are locked.
        bool isAllowed = ReadIsAllowed();
        lock (_gate)
        {
            // No event after Dispose, and none when the answer did not change.
            if (_isDisposed || _isAllowed == isAllowed)
            {
                return;
            }

            _isAllowed = isAllowed;
        }

        // Raised outside the lock; after a key change it runs on a thread-pool thread.
        AccessChanged?.Invoke(this, isAllowed);
    }

    private void Watch(RegistryKey root, string path)
    {
        // A key that does not exist yet has no switch set; Windows creates it when the switch is first turned.
        RegistryKey? key = root.OpenSubKey(path);
        // Keys that are created later are not watched, because watches are set up only in the
        // constructor.
        if (key is null)
        {
            return;
        }

        // An AutoResetEvent clears itself after waking the wait, so each notification runs the
        // callback once.
        KeyWatch watch = new(key, new AutoResetEvent(false));
        _watches.Add(watch);
        // executeOnlyOnce false keeps the wait registered across notifications, while the callback
        // re-arms the key each time.
        watch.Wait = ThreadPool.RegisterWaitForSingleObject(
            watch.Changed,
            (state, timedOut) =>
            {
                KeyWatch signalled = (KeyWatch)state!;
                lock (_gate)
                {
                    if (_isDisposed)
                    {
                        return;
                    }

                    // A notification fires once; it is armed again before reading, so no change is missed.
                    Arm(signalled);
                }

                Refresh();
            },
            watch,
            Timeout.Infinite,
            executeOnlyOnce: false);
        // Armed once the wait is registered, so the first change already has a waiter.
        Arm(watch);
    }

    private static void Arm(KeyWatch watch)
        => RegNotifyChangeKeyValue(
            watch.Key.Handle,
            false,
            RegNotifyChangeLastSet | RegNotifyThreadAgnostic,
            watch.Changed.SafeWaitHandle,
            true);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
        }

        // This runs outside the lock; _isDisposed already stops callbacks from re-arming or
        // raising events.
        foreach (KeyWatch watch in _watches)
        {
            // Unregister(null) does not wait for a callback that is already running.
            watch.Wait?.Unregister(null);

            // Closing the key ends its notification registration.
            watch.Key.Dispose();
            watch.Changed.Dispose();
        }
    }

    /// <summary>
    /// Keeps the open key, its event and its wait registration together so Dispose can release all
    /// three.
    /// </summary>
    private sealed class KeyWatch(RegistryKey key, AutoResetEvent changed)
    {
        public RegistryKey Key { get; } = key;

        public AutoResetEvent Changed { get; } = changed;

        public RegisteredWaitHandle? Wait { get; set; }
    }

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern int RegNotifyChangeKeyValue(
        SafeRegistryHandle key,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        int notifyFilter,
        SafeWaitHandle changedEvent,
        [MarshalAs(UnmanagedType.Bool)] bool asynchronous);
}
