using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Ralsaro.Services;
using Xunit;

namespace Ralsaro.Tests;

public class ShellServicesTests
{
    [Fact]
    public async Task SettingsBackedRules_HoldAcrossRestarts()
    {
        var settings = new MemorySettings();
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
        Assert.Equal(2, dialogs.Asked.Count);
    }

    [Fact]
    public async Task InstallReport_IsSentUntilTheServerAcceptsIt()
    {
        // Records each request and answers with these statuses in turn.
        var statuses = new Queue<HttpStatusCode>([HttpStatusCode.InternalServerError, HttpStatusCode.Created]);
        var requests = new ConcurrentQueue<(string Method, string Path, JsonElement Body)>();
        using var server = new LocalServer(async context =>
        {
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            requests.Enqueue((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body.RootElement.Clone()));
            context.Response.StatusCode = (int)(statuses.TryDequeue(out var status) ? status : HttpStatusCode.OK);
        });
        var settings = new MemorySettings();
        settings.SaveValue(VoiceModelStoreService.ServerAddressKey, server.Address);
        using var http = new HttpClient();

        await InstallReporter.ReportAsync(http, settings, NullLogger.Instance); // refused: tried again
        await InstallReporter.ReportAsync(http, settings, NullLogger.Instance); // accepted
        await InstallReporter.ReportAsync(http, settings.Reload(), NullLogger.Instance); // already reported

        Assert.Equal(2, requests.Count);
        string version = typeof(InstallReporter).Assembly.GetName().Version!.ToString(3);
        string? installId = null;
        foreach (var (method, path, body) in requests)
        {
            Assert.Equal("POST", method);
            Assert.Equal("/installs", path);
            Assert.Equal(version, body.GetProperty("version").GetString());
            installId ??= body.GetProperty("installId").GetString();
            Assert.False(string.IsNullOrEmpty(installId));
            Assert.Equal(installId, body.GetProperty("installId").GetString());
        }
    }
}
