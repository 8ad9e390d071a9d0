/*
 * Installs voice models either from files shipped with the app or by downloading them into local
 * storage, and reports each model's state through StatusChanged. StartDownload marks a model as in
 * flight and queues it on the shared download manager, with the model id as the resume key.
 * OnDownloadChanged maps manager events back to that id, drops the in-flight mark once a transfer
 * ends, and verifies completed files by size and header before reporting Installed. Installed and
 * NotInstalled are answered from the disk, so the dictionary keeps only queued, downloading and
 * failed states. After Shutdown, no further statuses are recorded or raised.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Ralsaro.Models;
using XWinUI.Platform;
using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// Owns the packed-model files. Downloads go through the app-wide download manager; this
/// service tracks which transfers belong to which model and verifies each file once its
/// transfer has completed.
/// </summary>
public sealed class VoiceModelStoreService : IVoiceModelStoreService, IDisposable
{
    /// <summary>
    /// The settings key that ServerAddress reads a replacement server address from.
    /// </summary>
    public const string ServerAddressKey = "VoiceModelServerAddress";
    private const string DefaultServerAddress = "https://voice-models.example/";

    /// <summary>
    /// Holds only Queued, Downloading and Failed entries, because Publish removes the entry
    /// whenever a model becomes Installed or NotInstalled.
    /// </summary>
    private readonly ConcurrentDictionary<string, VoiceModelStatus> _statuses = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set of model ids with a transfer queued by this service, and the bool value is
    /// never read. It blocks a second enqueue of the same model and filters manager events.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _inFlight = new(StringComparer.Ordinal);
    private readonly IDownloadManagerService _downloads;
    private readonly ISettingsStore _settings;
    private readonly ILogger<VoiceModelStoreService> _logger;
    /// <summary>
    /// Checked by StartDownload and Publish, so once it is set no new downloads are queued and no
    /// statuses are raised.
    /// </summary>
    private volatile bool _isShutdown;

    public VoiceModelStoreService(IDownloadManagerService downloads, ISettingsStore settings, ILogger<VoiceModelStoreService> logger)
    {
        _downloads = downloads;
        _settings = settings;
        _logger = logger;

        // The download directory is created up front so queued transfers have a target folder, and
        // creating one that already exists does nothing.
        Directory.CreateDirectory(DownloadedDirectory);

        // The manager raises events for every transfer it runs, so OnDownloadChanged keeps only
        // those whose resume key is in _inFlight.
        _downloads.DownloadChanged += OnDownloadChanged;
    }

    public event EventHandler<VoiceModelStatus>? StatusChanged;

    /// <summary>The voice-model server's address: the stored setting, or the fixed default.</summary>
    public static string ServerAddress(ISettingsStore settings) =>
        settings.ReadValue(ServerAddressKey) is string address ? address : DefaultServerAddress;

    /// <summary>
    /// Bundled models sit beside the app binaries, and downloaded models sit under local storage,
    /// both named as the model id plus ".model".
    /// </summary>
    private static string BundledDirectory => Path.Combine(AppContext.BaseDirectory, "VoiceModels");
    private static string DownloadedDirectory => Path.Combine(AppStoragePaths.LocalFolder, "VoiceModels");

    private static string BundledModelPath(string modelId) => Path.Combine(BundledDirectory, modelId + ".model");
    private static string DownloadedModelPath(string modelId) => Path.Combine(DownloadedDirectory, modelId + ".model");

    public bool IsInstalled(string modelId)
    {
        return !string.IsNullOrEmpty(modelId)
            && (File.Exists(BundledModelPath(modelId)) || File.Exists(DownloadedModelPath(modelId)));
    }

    public string ResolveModelPath(string modelId)
    {
        string bundled = BundledModelPath(modelId);

        // A bundled copy takes precedence. Otherwise the download path is returned whether or not
        // that file exists yet.
        return File.Exists(bundled) ? bundled : DownloadedModelPath(modelId);
    }

    public VoiceModelStatus GetStatus(string modelId)
    {
        // Disk is the authority: a model file is either present or it is not. The store never
        // records Installed — once the file is validated it simply stops being tracked, and this
        // answer is what makes the two agree from then on.
        if (IsInstalled(modelId))
            return new VoiceModelStatus(modelId, VoiceModelState.Installed);

        // A model that is not on disk reports its recorded in-progress or failed state, or
        // NotInstalled when nothing is recorded.
        return _statuses.TryGetValue(modelId, out VoiceModelStatus status)
            ? status
            : new VoiceModelStatus(modelId, VoiceModelState.NotInstalled);
    }

    public long GetDownloadedSize(string modelId)
    {
        if (string.IsNullOrEmpty(modelId))
            return 0;

        try
        {
            FileInfo file = new(DownloadedModelPath(modelId));
            // Only the downloaded copy is measured, so a bundled model reports 0.
            return file.Exists ? file.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not measure the voice model for '{ModelId}'.", modelId);
            return 0;
        }
    }

    public bool TryRemove(string modelId)
    {
        if (string.IsNullOrEmpty(modelId))
            return false;

        string path = DownloadedModelPath(modelId);

        // Only the downloaded copy is deleted, so a model that exists only as a bundled file
        // returns false.
        if (!File.Exists(path) || !TryDelete(path))
            return false;

        Publish(new VoiceModelStatus(modelId, VoiceModelState.NotInstalled));
        return true;
    }

    public void StartDownload(VoiceProfile voice)
    {
        if (_isShutdown || voice is null || string.IsNullOrEmpty(voice.ModelId))
            return;

        string modelId = voice.ModelId;

        // A model already on disk is reported as Installed, and nothing is queued.
        if (IsInstalled(modelId))
        {
            Publish(new VoiceModelStatus(modelId, VoiceModelState.Installed));
            return;
        }

        if (string.IsNullOrWhiteSpace(voice.RemoteFile))
        {
            _logger.LogWarning("Voice model '{ModelId}' has no published file in the catalog.", modelId);
            Publish(new VoiceModelStatus(modelId, VoiceModelState.Failed, 0, "This voice isn’t available yet."));
            return;
        }

        // When the model is already in flight, the call returns without publishing anything.
        if (!_inFlight.TryAdd(modelId, true))
            return;

        // Queued is published before Enqueue, so subscribers see it before any manager event for
        // this transfer.
        Publish(new VoiceModelStatus(modelId, VoiceModelState.Queued, 0));

        try
        {
            _downloads.Enqueue(DownloadRequest.ForUrl(new Uri(new Uri(ServerAddress(_settings)), voice.RemoteFile), DownloadedModelPath(modelId), modelId));
        }
        catch (Exception ex)
        {
            // Clearing the mark lets a later StartDownload retry this model.
            _inFlight.TryRemove(modelId, out _);
            _logger.LogError(ex, "Could not queue the download for voice model '{ModelId}'.", modelId);
            Publish(new VoiceModelStatus(modelId, VoiceModelState.Failed, 0, "The download could not be started."));
        }
    }

    public void SweepPartials()
    {
        _downloads.CleanupOrphans([DownloadedDirectory]);
    }

    private void OnDownloadChanged(object? sender, DownloadSnapshot snapshot)
    {
        string modelId = snapshot.ResumeKey;

        // Events for transfers this service did not start, or for transfers already finished and
        // forgotten, are ignored.
        if (modelId is null || !_inFlight.ContainsKey(modelId))
            return;

        switch (snapshot.Status)
        {
            case DownloadStatus.Queued:
                Publish(new VoiceModelStatus(modelId, VoiceModelState.Queued, 0));
                break;
            case DownloadStatus.Running:
                // A running transfer with no known percentage is shown as 0.
                Publish(new VoiceModelStatus(modelId, VoiceModelState.Downloading, snapshot.Percentage ?? 0));
                break;
            case DownloadStatus.Completed:
                // The mark is cleared before publishing, so a StatusChanged handler can call
                // StartDownload again at once.
                Forget(modelId);
                Publish(Settle(modelId, snapshot));
                break;
            case DownloadStatus.Failed:
                Forget(modelId);
                _logger.LogError("Voice model '{ModelId}' failed to download: {Error}", modelId, snapshot.Error);
                Publish(new VoiceModelStatus(modelId, VoiceModelState.Failed, 0, snapshot.Error ?? "The download failed."));
                break;
            case DownloadStatus.Cancelled:
                Forget(modelId);
                Publish(new VoiceModelStatus(modelId, VoiceModelState.NotInstalled, 0));
                break;
        }
    }

    private VoiceModelStatus Settle(string modelId, DownloadSnapshot snapshot)
    {
        string path = DownloadedModelPath(modelId);

        if (!File.Exists(path))
        {
            _logger.LogError("Voice model '{ModelId}' completed but no file is at {Path}.", modelId, path);
            return new VoiceModelStatus(modelId, VoiceModelState.Failed, 0, "The download did not complete.");
        }

        long length = new FileInfo(path).Length;

        // The length is compared only when the manager reported a positive total. For example, an
        // expected 1000 bytes with 998 on disk is rejected.
        if (snapshot.TotalBytes is > 0 && length != snapshot.TotalBytes)
            return Reject(modelId, path, $"expected {snapshot.TotalBytes} bytes, got {length}");

        if (!IsPackedModel(path, length, out string? reason))
            return Reject(modelId, path, reason!);

        // Installed is deliberately not recorded: GetStatus derives it from the file on disk.
        return new VoiceModelStatus(modelId, VoiceModelState.Installed);
    }

    private VoiceModelStatus Reject(string modelId, string path, string reason)
    {
        _logger.LogError("Voice model '{ModelId}' failed verification ({Reason}); deleting {Path}.", modelId, reason, path);

        // A failed delete is only logged, and Failed is still returned.
        TryDelete(path);

        return new VoiceModelStatus(modelId, VoiceModelState.Failed, 0, "The downloaded file was damaged.");
    }

    /// <summary>
    /// Accepts a file whose 16-byte header holds four little-endian int32 module offsets, each
    /// past the header, strictly increasing and inside the file.
    /// </summary>
    private static bool IsPackedModel(string path, long length, out string reason)
    {
        const int headerLength = 16;

        // The file must be strictly longer than the header, or no offset could point inside it.
        if (length <= headerLength)
        {
            reason = "file is smaller than the packed header";
            return false;
        }

        Span<byte> header = stackalloc byte[headerLength];

        try
        {
            using FileStream stream = File.OpenRead(path);

            if (stream.Read(header) != headerLength)
            {
                reason = "could not read the packed header";
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = ex.Message;
            return false;
        }

        // Starting from 0 makes the first offset only need to pass the header and length checks.
        int previous = 0;

        for (int index = 0; index < 4; index++)
        {
            int offset = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.Slice(index * 4, 4));

            // With a length of 1000, the offsets 16, 200, 400 and 900 pass. The offsets 16, 16, …
            // fail at the repeat, and an offset of 1000 fails as out of range.
            if (offset < headerLength || offset <= previous || offset >= length)
            {
                reason = "packed module offsets are not a valid increasing set";
                return false;
            }

            previous = offset;
        }

        reason = string.Empty;
        return true;
    }

    private void Forget(string modelId)
    {
        _inFlight.TryRemove(modelId, out _);
    }

    private void Publish(VoiceModelStatus status)
    {
        // After Shutdown, neither the dictionary nor subscribers change.
        if (_isShutdown)
            return;

        // Installed and NotInstalled are answered from disk, so any record for the model is cleared.
        if (status.State is VoiceModelState.Installed or VoiceModelState.NotInstalled)
            _statuses.TryRemove(status.ModelId, out _);
        else
            _statuses[status.ModelId] = status;

        // The event is raised synchronously on the calling thread, after the dictionary has been
        // updated.
        StatusChanged?.Invoke(this, status);
    }

    private bool TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so a missing file also counts as
            // deleted.
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not delete the voice model at {Path}.", path);
            return false;
        }
    }

    /// <summary>
    /// Stops listening to the download manager and cancels its pending transfers.
    /// </summary>
    public void Shutdown()
    {
        // Repeated calls, including Dispose after Shutdown, do nothing.
        if (_isShutdown)
            return;

        _isShutdown = true;
        // Unsubscribing before CancelAll keeps the cancellation events it raises away from
        // OnDownloadChanged.
        _downloads.DownloadChanged -= OnDownloadChanged;
        _downloads.CancelAll();
    }

    public void Dispose() => Shutdown();
}
