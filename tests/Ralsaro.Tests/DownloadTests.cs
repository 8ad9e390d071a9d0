using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

public sealed class DownloadTests : IDisposable
{
    private const string ETag = "\"v1\"";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly string _root = Path.Combine(Path.GetTempPath(), "ralsaro-downloads-" + Guid.NewGuid().ToString("N"));
    private readonly byte[] _content = new byte[600 * 1024];
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false });
    private readonly ConcurrentQueue<(string? Range, string? IfRange)> _requests = new();
    private readonly TaskCompletionSource _release = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly LocalServer _server;
    private readonly Uri _url;
    private bool _honourRange = true;

    // A full download sends this many bytes, then holds the connection until the server is disposed.
    private int? _stallAfterBytes;
    private HttpStatusCode? _failWith;

    public DownloadTests()
    {
        new Random(7).NextBytes(_content);
        _server = new LocalServer(RespondAsync);
        _url = new Uri(_server.Address + "file.bin");
    }

    public void Dispose()
    {
        _release.TrySetResult();
        _server.Dispose();
        _http.Dispose();

        // A disposed manager's journal writer may still be finishing its last save.
        for (var attempt = 0; Directory.Exists(_root); attempt++)
        {
            try
            {
                Directory.Delete(_root, recursive: true);
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(50);
            }
        }
    }

    [Fact]
    public async Task Download_CompletesAndIsJournalledForTheNextRun()
    {
        var destination = Path.Combine(_root, "files", "model.bin");
        using (var manager = CreateManager())
        {
            var done = await WaitFor(manager, s => s.Status == DownloadStatus.Completed,
                () => manager.Enqueue(DownloadRequest.ForUrl(_url, destination, "model")));
            Assert.Equal((destination, (long)_content.Length), (done.DestinationPath, done.BytesDownloaded));
            await manager.FlushAsync(CancellationToken.None);
        }

        Assert.Equal(_content, await File.ReadAllBytesAsync(destination));
        Assert.Equal(["model.bin"], Directory.GetFiles(Path.GetDirectoryName(destination)!).Select(Path.GetFileName));

        using var nextRun = CreateManager();
        await nextRun.RestoreAsync(CancellationToken.None);
        var restored = Assert.Single(nextRun.GetSnapshots());
        Assert.Equal(("model", DownloadStatus.Completed), (restored.ResumeKey, restored.Status));
    }

    [Fact]
    public async Task PausedDownload_ResumesInTheNextRunFromItsPartFile()
    {
        var destination = Path.Combine(_root, "files", "voice.bin");
        var request = DownloadRequest.ForUrl(_url, destination, "voice");
        _stallAfterBytes = 300 * 1024;

        Guid id = default;
        using (var firstRun = CreateManager())
        {
            await WaitFor(firstRun, s => s.BytesDownloaded > 0, () => id = firstRun.Enqueue(request));
            await WaitFor(firstRun, s => s.Status == DownloadStatus.Paused, () => firstRun.Pause(id));
            await firstRun.FlushAsync(CancellationToken.None);
        }

        var partLength = new FileInfo(DownloadPaths.PartPathFor(destination, "voice")).Length;
        Assert.InRange(partLength, 1, _content.Length - 1);

        // The journal brings the job back paused; enqueueing it again supplies its source.
        _stallAfterBytes = null;
        using var nextRun = CreateManager();
        await nextRun.RestoreAsync(CancellationToken.None);
        Assert.Equal(DownloadStatus.Paused, Assert.Single(nextRun.GetSnapshots()).Status);
        Assert.Equal(id, nextRun.Enqueue(request));
        await WaitFor(nextRun, s => s.Status == DownloadStatus.Completed, () => nextRun.Resume(id));

        Assert.Equal(_content, await File.ReadAllBytesAsync(destination));
        var resumed = _requests.Last();
        Assert.Equal(($"bytes={partLength}-", ETag), (resumed.Range, resumed.IfRange));
    }

    [Fact]
    public async Task ServerIgnoringTheRange_RestartsThePartFileInsteadOfAppending()
    {
        var destination = Path.Combine(_root, "files", "clip.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        await File.WriteAllBytesAsync(DownloadPaths.PartPathFor(destination, "clip"), new byte[1000]);
        _honourRange = false;

        using var manager = CreateManager();
        await WaitFor(manager, s => s.Status == DownloadStatus.Completed,
            () => manager.Enqueue(DownloadRequest.ForUrl(_url, destination, "clip")));

        Assert.Equal("bytes=1000-", Assert.Single(_requests).Range);
        Assert.Equal(_content, await File.ReadAllBytesAsync(destination));
    }

    [Fact]
    public async Task FailedDownload_IsReportedAndRetriedByEnqueueingItAgain()
    {
        var destination = Path.Combine(_root, "files", "model.bin");
        var request = DownloadRequest.ForUrl(new UriBuilder(_url) { UserName = "user", Password = "secret" }.Uri, destination, "model");
        _failWith = HttpStatusCode.NotFound;
        var log = new ListLogger<FileDownloadService>();

        using var manager = CreateManager(log);
        Guid id = default;
        var failed = await WaitFor(manager, s => s.Status == DownloadStatus.Failed, () => id = manager.Enqueue(request));
        Assert.Contains("404", failed.Error);
        Assert.DoesNotContain(log.Entries, entry => entry.Message.Contains("secret"));

        _failWith = null;
        var done = await WaitFor(manager, s => s.Status == DownloadStatus.Completed, () => manager.Enqueue(request));
        Assert.Equal(id, done.Id);
        Assert.Equal(_content, await File.ReadAllBytesAsync(destination));
    }

    private DownloadManagerService CreateManager(ILogger<FileDownloadService>? log = null) => new(
        new FileDownloadService(_http, log ?? NullLogger<FileDownloadService>.Instance),
        new TempStores(Path.Combine(_root, "store")),
        NullLogger<DownloadManagerService>.Instance);

    private static async Task<DownloadSnapshot> WaitFor(DownloadManagerService manager, Func<DownloadSnapshot, bool> condition, Action start)
    {
        var reached = new TaskCompletionSource<DownloadSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<DownloadSnapshot> handler = (_, snapshot) =>
        {
            if (condition(snapshot)) reached.TrySetResult(snapshot);
        };

        manager.DownloadChanged += handler;
        try
        {
            start();
            return await reached.Task.WaitAsync(Timeout);
        }
        finally
        {
            manager.DownloadChanged -= handler;
        }
    }

    // The app's local folder, moved under the test's own temp folder.
    private sealed class TempStores(string root) : IDataStoreFactory
    {
        private readonly DataStoreFactory _stores = new();

        public IDataStore ForLocalFolder(string? subfolder = null) => _stores.ForFolder(Path.Combine(root, subfolder ?? string.Empty));

        public IDataStore ForFolder(string absolutePath) => _stores.ForFolder(absolutePath);
    }

    // Serves the one file with an ETag and byte ranges (honouring If-Range), like a model host.
    private async Task RespondAsync(HttpListenerContext context)
    {
        var response = context.Response;
        var range = context.Request.Headers["Range"];
        var ifRange = context.Request.Headers["If-Range"];
        _requests.Enqueue((range, ifRange));
        if (_failWith is { } status)
        {
            response.StatusCode = (int)status;
            return;
        }

        response.AddHeader("ETag", ETag);
        var start = 0;
        if (_honourRange && range is not null && (ifRange is null || ifRange == ETag))
        {
            start = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            response.StatusCode = (int)HttpStatusCode.PartialContent;
            response.AddHeader("Content-Range", $"bytes {start}-{_content.Length - 1}/{_content.Length}");
        }

        response.ContentLength64 = _content.Length - start;
        var stallAt = start == 0 && _stallAfterBytes is { } stall ? stall : _content.Length;
        await response.OutputStream.WriteAsync(_content.AsMemory(start, stallAt - start));
        if (stallAt < _content.Length)
        {
            await response.OutputStream.FlushAsync();
            await _release.Task;
            await response.OutputStream.WriteAsync(_content.AsMemory(stallAt));
        }
    }
}
