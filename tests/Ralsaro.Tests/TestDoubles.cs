using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Ralsaro.Models;
using Ralsaro.Services;
using XWinUI.Controls;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

/// <summary>
/// In-memory settings (the real store's file is shared by every test in the run) whose reload goes through JSON
/// the way SettingsStore's file does, so a saved whole number comes back as a long.
/// </summary>
internal sealed class MemorySettings : ISettingsStore
{
    private readonly Dictionary<string, object?> _values = [];

    public object ReadValue(string key) => _values.GetValueOrDefault(key)!;

    public void SaveValue(string key, object? value) => _values[key] = value;

    public void RemoveKey(string key) => _values.Remove(key);

    public MemorySettings Reload()
    {
        MemorySettings reloaded = new();
        foreach (var (key, element) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(_values))!)
        {
            reloaded._values[key] = SettingsStore.ToClrValue(element);
        }

        return reloaded;
    }
}

/// <summary>
/// The test thread is the UI thread, or with <paramref name="hasThreadAccess"/> off no thread is. Posted work runs
/// at once, or with <paramref name="queuePosts"/> waits until the test runs it.
/// </summary>
internal sealed class TestDispatcher(bool queuePosts = false, bool hasThreadAccess = true) : IUiDispatcher
{
    private readonly ConcurrentQueue<Action> _pending = new();

    public bool HasThreadAccess => hasThreadAccess;

    public void Post(Action action)
    {
        if (queuePosts)
        {
            _pending.Enqueue(action);
        }
        else
        {
            action();
        }
    }

    public Task PostAsync(Func<Task> action) => action();

    public Task<T> PostAsync<T>(Func<Task<T>> action) => action();

    public void RunPending()
    {
        while (_pending.TryDequeue(out var action))
        {
            action();
        }
    }
}

/// <summary>Stands in for the system-wide keyboard hook (Win32-only): presses are raised directly, captures answered from a queue.</summary>
internal sealed class FakeKeyboard : IGlobalHotkeyService
{
    public Queue<HotkeyDefinition> Captures { get; } = new();

    public event EventHandler<HotkeyDefinition>? Pressed;

    public bool IsStarted { get; private set; }

    public void Start() => IsStarted = true;

    public void Stop() => IsStarted = false;

    public Task<HotkeyDefinition> CaptureNextAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Captures.Dequeue());

    public void Press(HotkeyDefinition hotkey) => Pressed?.Invoke(this, hotkey);
}

/// <summary>Windows' audio endpoints (WASAPI is Windows-only) as the test sets them, and their notifications as it raises them.</summary>
internal sealed class FakeAudioDevices : IAudioDeviceService, IAudioDeviceWatcher
{
    public volatile IReadOnlyList<MicrophoneDevice> Microphones = [];

    public volatile DefaultMicrophoneResolution Default = new(DefaultMicrophoneStatus.None, null);

    public MicrophoneDevice? VirtualMicrophone { get; set; }

    public event EventHandler? InputDevicesChanged;

    public event EventHandler? DefaultRenderDeviceChanged { add { } remove { } }

    public bool IsStarted { get; private set; }

    public Task<IReadOnlyList<MicrophoneDevice>> GetMicrophonesAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Microphones);

    public Task<DefaultMicrophoneResolution> GetDefaultMicrophoneAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Default);

    public MicrophoneDevice FindVirtualMicrophone() => VirtualMicrophone!;

    public void Start() => IsStarted = true;

    public void Stop() => IsStarted = false;

    public void RaiseInputDevicesChanged() => InputDevicesChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Records the message of every dialog shown and answers each with its primary button.</summary>
internal sealed class AnsweringDialogs : IDialogService
{
    public List<string> Asked { get; } = [];

    public void Attach(XamlRoot xamlRoot) { }

    public Task<DialogOutcome> ShowAsync(DialogRequest request, CancellationToken cancellationToken = default)
    {
        Asked.Add(request.Message);
        return Task.FromResult(new DialogOutcome(DialogResult.Primary, false));
    }

    public async Task<bool> ConfirmAsync(string message, string? title = null, CancellationToken cancellationToken = default) =>
        (await ShowAsync(new DialogRequest(message, title), cancellationToken)).Result == DialogResult.Primary;

    public Task AlertAsync(string message, string? title = null, CancellationToken cancellationToken = default) =>
        ShowAsync(new DialogRequest(message, title, DialogButtons.Ok), cancellationToken);
}

internal static class Wait
{
    /// <summary>Polls until <paramref name="condition"/> holds, for at most ten seconds.</summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
            await Task.Delay(10);
        }
    }
}

internal sealed class ListLogger<T> : ILogger<T>
{
    public ConcurrentQueue<(LogLevel Level, string Message)> Entries { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => Entries.Enqueue((logLevel, formatter(state, exception)));
}

/// <summary>
/// An HTTP server on 127.0.0.1 at a free port under <paramref name="path"/>: each request goes to the handler on a
/// task of its own, and its response is closed after the handler returns or aborted if it throws.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, Task> _respond;

    public LocalServer(Func<HttpListenerContext, Task> respond, string path = "/")
    {
        _respond = respond;
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Address = $"http://127.0.0.1:{port}{path}";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await _respond(context);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away (a paused download) or the server is stopping.
                    context.Response.Abort();
                }
            });
        }
    }

    public void Dispose() => _listener.Close();
}
