using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Xaml;
using Ralsaro.Services;
using XWinUI.Controls;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

public class ShellServicesTests
{
    [Fact]
    public async Task SettingsBackedRules_HoldAcrossRestarts()
    {
        var settings = new ReloadableSettings();
        var dialogs = new AnsweringDialogs();

        // Close to tray is on until turned off, and the choice survives a restart.
        var behavior = new WindowBehaviorService(settings);
        Assert.True(behavior.CloseToTray);
        behavior.CloseToTray = false;
        settings = settings.Reload();
        Assert.False(new WindowBehaviorService(settings).CloseToTray);

        // The startup guide is shown once.
        var guide = new StartupGuideService(settings, dialogs);
        Assert.True(guide.ShouldShow);
        await guide.ShowAsync();
        settings = settings.Reload();
        Assert.False(new StartupGuideService(settings, dialogs).ShouldShow);

        // Launches are counted across restarts; the fifth one asks, and an answer ends the asking.
        for (int launch = 1; launch <= 5; launch++)
        {
            var launched = new AppRatingService(settings, dialogs);
            launched.RegisterLaunch();
            Assert.Equal(launch == 5, launched.ShouldPrompt);
            settings = settings.Reload();
        }

        await new AppRatingService(settings, dialogs).PromptAsync();
        settings = settings.Reload();
        Assert.False(new AppRatingService(settings, dialogs).ShouldPrompt);
        Assert.Equal(2, dialogs.Shown);
    }

    [Fact]
    public async Task InstallReport_IsSentUntilTheServerAcceptsIt()
    {
        using var server = new InstallServer(HttpStatusCode.InternalServerError, HttpStatusCode.Created);
        var settings = new ReloadableSettings();
        settings.SaveValue(VoiceModelStoreService.ServerAddressKey, server.Address);
        using var http = new HttpClient();

        await InstallReporter.ReportAsync(http, settings, NullLogger.Instance); // refused: tried again
        await InstallReporter.ReportAsync(http, settings, NullLogger.Instance); // accepted
        await InstallReporter.ReportAsync(http, settings.Reload(), NullLogger.Instance); // already reported

        Assert.Equal(2, server.Requests.Count);
        string version = typeof(InstallReporter).Assembly.GetName().Version!.ToString(3);
        string? installId = null;
        foreach (var (method, path, body) in server.Requests)
        {
            Assert.Equal("POST", method);
            Assert.Equal("/installs", path);
            Assert.Equal(version, body.GetProperty("version").GetString());
            installId ??= body.GetProperty("installId").GetString();
            Assert.False(string.IsNullOrEmpty(installId));
            Assert.Equal(installId, body.GetProperty("installId").GetString());
        }
    }

    /// <summary>
    /// In-memory settings whose reload goes through JSON the way SettingsStore's file does, so a saved
    /// whole number comes back as a long.
    /// </summary>
    private sealed class ReloadableSettings : ISettingsStore
    {
        private readonly Dictionary<string, object?> _values = new();

        public object ReadValue(string key) => _values.GetValueOrDefault(key)!;

        public void SaveValue(string key, object? value) => _values[key] = value;

        public void RemoveKey(string key) => _values.Remove(key);

        public ReloadableSettings Reload()
        {
            var reloaded = new ReloadableSettings();
            var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(_values))!;
            foreach (var (key, element) in raw)
            {
                reloaded._values[key] = element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => element.TryGetInt64(out var whole) ? (object)whole : element.GetDouble(),
                    _ => null,
                };
            }

            return reloaded;
        }
    }

    /// <summary>Counts the dialogs shown and answers each with "Yes".</summary>
    private sealed class AnsweringDialogs : IDialogService
    {
        public int Shown { get; private set; }

        public void Attach(XamlRoot xamlRoot)
        {
        }

        public Task<DialogOutcome> ShowAsync(DialogRequest request, CancellationToken cancellationToken = default)
        {
            Shown++;
            return Task.FromResult(new DialogOutcome(DialogResult.Primary, false));
        }

        public async Task<bool> ConfirmAsync(string message, string? title = null, CancellationToken cancellationToken = default) =>
            (await ShowAsync(new DialogRequest(message, title), cancellationToken)).Result == DialogResult.Primary;

        public Task AlertAsync(string message, string? title = null, CancellationToken cancellationToken = default) =>
            ShowAsync(new DialogRequest(message, title, DialogButtons.Ok), cancellationToken);
    }

    /// <summary>A local HTTP server on 127.0.0.1 that records each request and answers with the given statuses in turn.</summary>
    private sealed class InstallServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Queue<HttpStatusCode> _statuses;

        public InstallServer(params HttpStatusCode[] statuses)
        {
            _statuses = new Queue<HttpStatusCode>(statuses);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            _ = ServeAsync();
        }

        public string Address { get; }

        public ConcurrentQueue<(string Method, string Path, JsonElement Body)> Requests { get; } = new();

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

                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    using var body = JsonDocument.Parse(await reader.ReadToEndAsync());
                    Requests.Enqueue((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body.RootElement.Clone()));
                }

                context.Response.StatusCode = (int)(_statuses.TryDequeue(out var status) ? status : HttpStatusCode.OK);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
