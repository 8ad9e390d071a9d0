using Microsoft.Extensions.Logging;
using XWinUI.Platform;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

public sealed class DataStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ralsaro-datastore-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private sealed record Sample(string Name, int Count);

    [Fact]
    public async Task DataStore_SavesAndReloadsInAFreshStore()
    {
        var store = new DataStoreFactory().ForFolder(_folder);
        Assert.Null(await store.LoadAsync<Sample>("sample", CancellationToken.None));

        await store.SaveAsync("sample", new Sample("voice", 3), CancellationToken.None);

        var reloaded = new DataStoreFactory().ForFolder(_folder);
        Assert.True(await reloaded.ExistsAsync("sample", CancellationToken.None));
        Assert.Equal(new Sample("voice", 3), await reloaded.LoadAsync<Sample>("sample", CancellationToken.None));
        Assert.Equal(["sample.json"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task DataStore_ReportsACorruptFileAndRejectsNamesOutsideItsFolder()
    {
        Directory.CreateDirectory(_folder);
        await File.WriteAllTextAsync(Path.Combine(_folder, "sample.json"), "{ \"Name\": ");
        var store = new DataStoreFactory().ForFolder(_folder);

        var error = await Assert.ThrowsAsync<DataStoreException>(() => store.LoadAsync<Sample>("sample", CancellationToken.None));
        Assert.IsAssignableFrom<System.Text.Json.JsonException>(error.InnerException);

        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync("../escape", new Sample("x", 1), CancellationToken.None));
    }

    [Fact]
    public void SettingsStore_KeepsValuesAcrossRestartsAndFallsBackToTheBackupOfACorruptFile()
    {
        var path = Path.Combine(AppStoragePaths.LocalFolder, "settings.json");
        DeleteSettingsFiles(path);
        try
        {
            var logger = new ListLogger<SettingsStore>();
            var settings = new SettingsStore(logger);
            settings.SaveValue("volume", 3);
            settings.SaveValue("voice", "alto");
            settings.SaveValue("gone", true);
            settings.RemoveKey("gone");

            // After a restart a number comes back as a long.
            var restarted = new SettingsStore(logger);
            Assert.Equal(3L, restarted.ReadValue("volume"));
            Assert.Equal("alto", restarted.ReadValue("voice"));
            Assert.Null(restarted.ReadValue("gone"));
            Assert.Empty(logger.Entries);

            // The save before last survives as the backup; a corrupt main file falls back to it.
            File.WriteAllText(path, "{ broken");
            var recovered = new SettingsStore(logger);
            Assert.Equal(3L, recovered.ReadValue("volume"));
            Assert.Equal("alto", recovered.ReadValue("voice"));
            Assert.Contains(logger.Entries, e => e.Level == LogLevel.Warning && e.Message.Contains("restored from backup"));
        }
        finally
        {
            DeleteSettingsFiles(path);
        }
    }

    private static void DeleteSettingsFiles(string path)
    {
        foreach (var file in new[] { path, path + ".bak", path + ".tmp" })
        {
            File.Delete(file);
        }
    }
}
