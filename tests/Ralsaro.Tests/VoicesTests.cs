using System.Net;
using System.Net.Sockets;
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

    private readonly ModelServer _server = new();
    private readonly MemorySettings _settings = new();
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false });
    private readonly DownloadManagerService _downloads;
    private readonly VoiceModelStoreService _store;
    private readonly List<string> _modelIds = [];

    public VoicesTests()
    {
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
        _server.Files["aria.model"] = PackedModel();
        _server.Files["milo.model"] = new byte[32];

        Assert.Equal(VoiceModelState.Installed, (await DownloadAsync(good)).State);
        Assert.Equal(VoiceModelState.Failed, (await DownloadAsync(damaged)).State);
        Assert.Equal((VoiceModelState.Installed, 32L), (_store.GetStatus(good.ModelId).State, _store.GetDownloadedSize(good.ModelId)));
        Assert.Equal((VoiceModelState.Failed, false), (_store.GetStatus(damaged.ModelId).State, _store.IsInstalled(damaged.ModelId)));

        // Retry once the server has a good copy.
        _server.Files["milo.model"] = PackedModel();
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
        InlineDispatcher dispatcher = new();
        NoAudioDevices devices = new();
        NoGlobalHotkeys globalHotkeys = new();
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
        DateTime deadline = DateTime.UtcNow + Timeout;
        while (page.SelectedVoice is null)
        {
            Assert.True(DateTime.UtcNow < deadline, "the catalog did not load");
            await Task.Delay(20);
        }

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

    /// <summary>Serves <see cref="Files"/> by name under /models/ on 127.0.0.1; anything else is a 404.</summary>
    private sealed class ModelServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public ModelServer()
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Address = $"http://127.0.0.1:{port}/models/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Address { get; }

        public Dictionary<string, byte[]> Files { get; } = [];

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

                using HttpListenerResponse response = context.Response;
                if (Files.TryGetValue(Path.GetFileName(context.Request.Url!.AbsolutePath), out byte[]? content))
                {
                    response.ContentLength64 = content.Length;
                    await response.OutputStream.WriteAsync(content);
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
        }

        public void Dispose() => _listener.Close();
    }

    private sealed class MemorySettings : ISettingsStore
    {
        private readonly Dictionary<string, object?> _values = [];

        public object ReadValue(string key) => _values.GetValueOrDefault(key)!;

        public void SaveValue(string key, object? value) => _values[key] = value;

        public void RemoveKey(string key) => _values.Remove(key);
    }

    /// <summary>Runs posted work at once, as the UI thread would run it later.</summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public bool HasThreadAccess => true;

        public void Post(Action action) => action();

        public Task PostAsync(Func<Task> action) => action();

        public Task<T> PostAsync<T>(Func<Task<T>> action) => action();
    }

    /// <summary>A machine with no audio endpoints (WASAPI is Windows-only).</summary>
    private sealed class NoAudioDevices : IAudioDeviceService, IAudioDeviceWatcher
    {
        public event EventHandler? InputDevicesChanged { add { } remove { } }

        public event EventHandler? DefaultRenderDeviceChanged { add { } remove { } }

        public Task<IReadOnlyList<MicrophoneDevice>> GetMicrophonesAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<MicrophoneDevice>>([]);

        public Task<DefaultMicrophoneResolution> GetDefaultMicrophoneAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new DefaultMicrophoneResolution(DefaultMicrophoneStatus.None, null));

        public MicrophoneDevice FindVirtualMicrophone() => null!;

        public void Start() { }

        public void Stop() { }
    }

    /// <summary>The theme without a window (the real one asks the running WinUI application).</summary>
    private sealed class LightTheme : IThemeService
    {
        public AppTheme Theme { get; set; } = AppTheme.Light;

        public event EventHandler<AppTheme>? ThemeChanged { add { } remove { } }

        public void Attach(Microsoft.UI.Xaml.Window window) { }
    }

    /// <summary>No keyboard hook (it is Win32-only).</summary>
    private sealed class NoGlobalHotkeys : IGlobalHotkeyService
    {
        public event EventHandler<HotkeyDefinition>? Pressed { add { } remove { } }

        public void Start() { }

        public void Stop() { }

        public Task<HotkeyDefinition> CaptureNextAsync(CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
