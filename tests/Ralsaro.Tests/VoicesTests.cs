using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Xaml.Navigation;
using Ralsaro.Models;
using Ralsaro.Services;
using Ralsaro.ViewModels;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

/// <summary>
/// The Voices page's parts joined as the app joins them: the shipped catalog, the model store downloading through
/// the download manager from a server on 127.0.0.1 named by the settings, removal, and the page's filter.
/// </summary>
public sealed class VoicesTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly Dictionary<string, byte[]> _files = [];
    private readonly LocalServer _server;
    private readonly MemorySettings _settings = new();
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false });
    private readonly DownloadManagerService _downloads;
    private readonly VoiceModelStoreService _store;
    private readonly List<string> _modelIds = [];

    public VoicesTests()
    {
        // Serves _files by name under /models/; anything else is a 404.
        _server = new LocalServer(async context =>
        {
            if (_files.TryGetValue(Path.GetFileName(context.Request.Url!.AbsolutePath), out byte[]? content))
            {
                context.Response.ContentLength64 = content.Length;
                await context.Response.OutputStream.WriteAsync(content);
            }
            else
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            }
        }, "/models/");
        _settings.SaveValue(VoiceModelStoreService.ServerAddressKey, _server.Address);
        _downloads = new DownloadManagerService(
            new FileDownloadService(_http, NullLogger<FileDownloadService>.Instance),
            new DataStoreFactory(),
            NullLogger<DownloadManagerService>.Instance,
            3,
            false);
        _store = new VoiceModelStoreService(_downloads, _settings, NullLogger<VoiceModelStoreService>.Instance);
    }

    public void Dispose()
    {
        _store.Dispose();
        _downloads.Dispose();
        _http.Dispose();
        _server.Dispose();
        foreach (string modelId in _modelIds)
        {
            File.Delete(_store.ResolveModelPath(modelId));
        }
    }

    [Fact]
    public async Task Catalog_LoadsTheShippedVoicesWithTheirCategoriesAndSkipsOneWithoutAModel()
    {
        VoiceCatalogService catalog = new(NullLogger<VoiceCatalogService>.Instance);

        IReadOnlyList<VoiceProfile> voices = await catalog.GetVoicesAsync(CancellationToken.None);

        Assert.Equal(
            [("Aria", "Everyday", "aria.model"), ("Milo", "Everyday", "milo.model"),
             ("Robo", "Characters", "robo.model"), ("Titan", "Characters", "titan.model")],
            voices.Select(voice => (voice.DisplayName, voice.Category, voice.RemoteFile)));

        // Every avatar the catalog names ships beside the app, the fixed "Real voice" one too.
        foreach (VoiceProfile voice in voices.Append(catalog.GetNaturalVoice()))
        {
            string relative = new Uri(voice.AvatarPath).AbsolutePath.TrimStart('/');
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, relative)), relative);
        }
    }

    [Fact]
    public async Task Download_InstallsAPackedModel_FailsADamagedOne_RetriesIt_AndRemovesWhatIsOnDisk()
    {
        IReadOnlyList<VoiceProfile> voices = await new VoiceCatalogService(NullLogger<VoiceCatalogService>.Instance)
            .GetVoicesAsync(CancellationToken.None);
        VoiceProfile good = OwnModel(voices.Single(voice => voice.DisplayName == "Aria"));
        VoiceProfile damaged = OwnModel(voices.Single(voice => voice.DisplayName == "Milo"));
        _files["aria.model"] = PackedModel();
        _files["milo.model"] = new byte[32];

        Assert.Equal(VoiceModelState.Installed, (await DownloadAsync(good)).State);
        Assert.Equal(VoiceModelState.Failed, (await DownloadAsync(damaged)).State);
        Assert.Equal((VoiceModelState.Installed, 32L), (_store.GetStatus(good.ModelId).State, _store.GetDownloadedSize(good.ModelId)));
        Assert.Equal((VoiceModelState.Failed, false), (_store.GetStatus(damaged.ModelId).State, _store.IsInstalled(damaged.ModelId)));

        // Retry once the server has a good copy.
        _files["milo.model"] = PackedModel();
        Assert.Equal(VoiceModelState.Installed, (await DownloadAsync(damaged)).State);

        List<VoiceModelStatus> published = [];
        _store.StatusChanged += (_, status) => published.Add(status);
        Assert.True(_store.TryRemove(good.ModelId));
        Assert.Equal([new VoiceModelStatus(good.ModelId, VoiceModelState.NotInstalled)], published);
        Assert.Equal((VoiceModelState.NotInstalled, 0L), (_store.GetStatus(good.ModelId).State, _store.GetDownloadedSize(good.ModelId)));
        Assert.False(_store.TryRemove(good.ModelId));
        Assert.Single(published);
        Assert.True(_store.TryRemove(damaged.ModelId));
    }

    [Fact]
    public async Task VoicesPage_FiltersTheCatalogBySearchTextAndCategory()
    {
        TestDispatcher dispatcher = new();
        FakeAudioDevices devices = new();
        FakeKeyboard globalHotkeys = new();
        using WebRtcVoiceActivityDetector detector = new();
        using VoiceEngineHost engine = new(
            NullLogger<VoiceEngineHost>.Instance,
            detector,
            _store,
            devices,
            devices,
            new SoundboardStreamMixer(NullLogger<SoundboardStreamMixer>.Instance,
                new SoundboardVolumeService(NullLogger<SoundboardVolumeService>.Instance, _settings)));
        using MainViewModel page = new(
            devices,
            devices,
            new InputDeviceSelectionService(_settings),
            new VoiceCatalogService(NullLogger<VoiceCatalogService>.Instance),
            engine,
            _store,
            new VoiceLatencyModeService(_settings),
            new SpeakerOutputWarningService(_settings),
            new HotkeyRegistry(_settings, globalHotkeys, NullLogger<HotkeyRegistry>.Instance),
            globalHotkeys,
            new ToastService(dispatcher, new ToastOptions()),
            new DialogService(NullLogger<DialogService>.Instance, dispatcher),
            new LightTheme(),
            dispatcher,
            NullLoggerFactory.Instance);

        // As the page's OnNavigatedTo does; loading the catalog ends by selecting the "Real voice" card.
        page.OnNavigatedTo(NavigationMode.New, null);
        await Wait.UntilAsync(() => page.SelectedVoice is not null);

        string[] Visible() => page.FilteredVoices.Select(voice => voice.DisplayName).ToArray();
        Assert.Equal(["All", "Everyday", "Characters"], page.VoiceCategories.Select(category => category.DisplayName));
        Assert.Equal(["Real voice", "Aria", "Milo", "Robo", "Titan"], Visible());

        page.FilterVoicesCommand.Execute(page.VoiceCategories[2]);
        Assert.Equal(["Real voice", "Robo", "Titan"], Visible());
        Assert.Equal([false, false, true], page.VoiceCategories.Select(category => category.IsSelected));

        page.SearchText = " BOOMING ";
        Assert.Equal(["Real voice", "Titan"], Visible());

        page.FilterVoicesCommand.Execute(page.VoiceCategories[1]);
        Assert.Equal(["Real voice"], Visible());

        page.SearchText = "calls";
        Assert.Equal(["Real voice", "Aria", "Milo"], Visible());
    }

    /// <summary>The catalog voice under a model id of this test's own, so its file in the app's folder is this test's.</summary>
    private VoiceProfile OwnModel(VoiceProfile voice)
    {
        string modelId = voice.ModelId + "-test-" + Guid.NewGuid().ToString("N");
        _modelIds.Add(modelId);
        return voice with { ModelId = modelId };
    }

    private async Task<VoiceModelStatus> DownloadAsync(VoiceProfile voice)
    {
        TaskCompletionSource<VoiceModelStatus> settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<VoiceModelStatus> handler = (_, status) =>
        {
            if (status.ModelId == voice.ModelId && status.State is VoiceModelState.Installed or VoiceModelState.Failed)
            {
                settled.TrySetResult(status);
            }
        };

        _store.StatusChanged += handler;
        try
        {
            _store.StartDownload(voice);
            return await settled.Task.WaitAsync(Timeout);
        }
        finally
        {
            _store.StatusChanged -= handler;
        }
    }

    /// <summary>A 32-byte packed model: four increasing offsets past the 16-byte header, then four 4-byte archives.</summary>
    private static byte[] PackedModel()
    {
        byte[] model = new byte[32];
        for (int index = 0; index < 4; index++)
        {
            BitConverter.TryWriteBytes(model.AsSpan(index * 4), 16 + index * 4);
        }

        return model;
    }

    /// <summary>The theme without a window (the real one asks the running WinUI application).</summary>
    private sealed class LightTheme : IThemeService
    {
        public AppTheme Theme { get; set; } = AppTheme.Light;

        public event EventHandler<AppTheme>? ThemeChanged { add { } remove { } }

        public void Attach(Microsoft.UI.Xaml.Window window) { }
    }
}
