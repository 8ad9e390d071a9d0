using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// Reports the install to the voice-model server once. A failed report is logged and sent again on
/// the next launch; after a successful one, nothing more is sent.
/// </summary>
public static class InstallReporter
{
    private const string InstallIdKey = "Install.Id";
    private const string ReportedKey = "Install.Reported";

    // The shared client has no timeout of its own.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    public static async Task ReportAsync(HttpClient http, ISettingsStore settings, ILogger logger)
    {
        if (settings.ReadValue(ReportedKey) is true)
        {
            return;
        }

        if (settings.ReadValue(InstallIdKey) is not string installId)
        {
            installId = Guid.NewGuid().ToString("N");
            settings.SaveValue(InstallIdKey, installId);
        }

        string version = typeof(InstallReporter).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        Uri address = new(new Uri(VoiceModelStoreService.ServerAddress(settings)), "installs");

        try
        {
            using CancellationTokenSource timeout = new(RequestTimeout);
            using HttpResponseMessage response = await http.PostAsJsonAsync(
                address,
                new { installId, version },
                timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            settings.SaveValue(ReportedKey, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "The install could not be reported to {Address}; it is sent again on the next launch.", address);
        }
    }
}
