/*
 * Runs queued file downloads on a fixed set of background workers and tracks each job's state,
 * both for callers and for the next run. Public calls change a DownloadJob under _sync and then
 * raise DownloadChanged with a snapshot outside the lock; Enqueue and Resume also push the job id
 * onto _queue. A worker takes the id, checks that the job is still Queued, and drives
 * IFileDownloadService, whose progress and validator callbacks update the same job. Status and
 * validator changes request a save, which SaveLoopAsync writes as a manifest, and RestoreAsync
 * reads that manifest back once. Partial data sits beside each destination in a .part file named
 * by DownloadPaths, and Cancel and CleanupOrphans delete it through that name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace XWinUI.Services;

/// <summary>
/// Schedules file downloads through a fixed-size pool of <see cref="Task"/> workers fed by a
/// FIFO <see cref="Channel"/> of job ids.
///
/// Each running job's token links the manager's own application-lifetime token with a per-job
/// CTS, so disposing the manager stops running downloads while <c>Pause</c> and <c>Cancel</c>
/// stop a single one.
/// </summary>
public sealed class DownloadManagerService : IDownloadManagerService, IDisposable
{
    /// <summary>
    /// Used as the worker count unless the constructor gets another value; values below 1 are
    /// raised to 1.
    /// </summary>
    private const int DefaultMaxConcurrentDownloads = 3;
    /// <summary>
    /// Caps how many Completed jobs SaveNowAsync writes to the manifest; jobs in any other state
    /// are always written.
    /// </summary>
    private const int MaxCompletedHistory = 100;
    /// <summary>
    /// Local folder the data store is opened on; the manifest is saved under ManifestName inside
    /// it.
    /// </summary>
    private const string StoreFolder = "downloads";
    private const string ManifestName = "queue";

    private readonly IFileDownloadService _downloader;
    private readonly ILogger<DownloadManagerService> _logger;
    private readonly IDataStore _store;
    /// <summary>
    /// One long-running WorkerLoopAsync per allowed concurrent download; all of them read the same
    /// _queue.
    /// </summary>
    private readonly Task[] _workers;
    /// <summary>
    /// SaveLoopAsync when persistence is on, otherwise an already completed task.
    /// </summary>
    private readonly Task _saveLoop;
    private readonly bool _persistQueue;

    /// <summary>
    /// Guarded by _sync and set before the manifest is loaded, so a failed load is not retried by a
    /// later call.
    /// </summary>
    private bool _restored;
    private bool _disposed;

    /// <summary>
    /// Guards _jobs and every mutable DownloadJob field; events are always raised after the lock is
    /// released.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Cancelled jobs are removed from here, while Completed and Failed jobs stay until the process
    /// ends.
    /// </summary>
    private readonly Dictionary<Guid, DownloadJob> _jobs = new();

    // SingleReader/SingleWriter are false because every worker reads and the API writes.
    private readonly Channel<Guid> _queue = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = false,
    });

    // Capacity 1 + DropWrite coalesces bursts of changes into a single pending save.
    private readonly Channel<bool> _saveSignal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
    });

    /// <summary>
    /// Cancelled only by Dispose. Every running job's token is linked to it, and both loops read
    /// their channels with it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public DownloadManagerService(
        IFileDownloadService downloader,
        IDataStoreFactory dataStoreFactory,
        ILogger<DownloadManagerService> logger,
        int maxConcurrentDownloads = DefaultMaxConcurrentDownloads,
        bool persistQueue = true)
    {
        _downloader = downloader;
        _logger = logger;
        // The store is opened on StoreFolder, and both the manifest load and the manifest save go
        // through it.
        _store = dataStoreFactory.ForLocalFolder(StoreFolder);
        _persistQueue = persistQueue;

        // For example, maxConcurrentDownloads of 0 or -2 still yields one worker, so queued ids
        // are always drained.
        int workerCount = Math.Max(1, maxConcurrentDownloads);
        _workers = new Task[workerCount];
        for (int i = 0; i < workerCount; i++)
        {
            // Workers start at once and block on the empty queue until the first Enqueue or Resume
            // writes an id.
            _workers[i] = Task.Run(WorkerLoopAsync);
        }

        _saveLoop = persistQueue ? Task.Run(SaveLoopAsync) : Task.CompletedTask;

        // Removes a queue file a previous (persisting) run left behind.
        if (!persistQueue)
        {
            // Fire-and-forget: any failure other than cancellation is logged inside
            // DiscardManifestAsync and never reaches the constructor.
            _ = Task.Run(DiscardManifestAsync);
        }
    }

    private async Task DiscardManifestAsync()
    {
        try
        {
            await _store.DeleteAsync(ManifestName, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not discard the persisted download queue.");
        }
    }

    /// <summary>
    /// Raised on whichever thread made the change, including worker and downloader threads, with a
    /// snapshot copy rather than the live job.
    /// </summary>
    public event EventHandler<DownloadSnapshot>? DownloadChanged;

    public Guid Enqueue(DownloadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Normalized before taking the lock, so differently written paths to one file match the
        // same existing job.
        string normalizedDestination = NormalizePath(request.DestinationPath);

        DownloadJob job;
        DownloadSnapshot snapshot;
        lock (_sync)
        {
            // A match needs the same resume key and destination, because together they name one
            // .part file; see FindPartFileOwner.
            DownloadJob? existing = FindPartFileOwner(normalizedDestination, request.ResumeKey);
            if (existing is not null)
            {
                // The provider is replaced even when nothing else changes. A restored job has no
                // provider, and Resume refuses to run it until Enqueue supplies one here.
                existing.SourceProvider = request.Source;
                if (existing.Status != DownloadStatus.Failed)
                {
                    // An existing Queued job already has an id in _queue, so returning here avoids
                    // a second entry. A Paused job stays Paused until Resume is called.
                    return existing.Id; // Already queued, running or paused - nothing to do.
                }

                // A Failed job is requeued under its old id, and its Validator and byte counts
                // carry over into the next run's knownState.
                existing.Status = DownloadStatus.Queued;
                existing.PendingStop = null;
                existing.Error = null;
                job = existing;
            }
            else
            {
                job = new DownloadJob(Guid.NewGuid(), request.DestinationPath, normalizedDestination, request.ResumeKey)
                {
                    SourceProvider = request.Source,
                };
                _jobs[job.Id] = job;
            }

            snapshot = job.ToSnapshot();
        }

        // Subscribers see Queued before any worker can report Running, because the id is written
        // to the queue only after this call.
        NotifyChanged(snapshot);
        RequestSave();

        // Writing to an unbounded channel can fail only after Dispose has completed the writer.
        if (!_queue.Writer.TryWrite(job.Id))
        {
            SettleUnqueueable(job);
        }

        return job.Id;
    }

    public void Pause(Guid id)
    {
        DownloadSnapshot snapshot;
        lock (_sync)
        {
            // Unknown ids, including jobs already removed by Cancel, are ignored silently.
            if (!_jobs.TryGetValue(id, out DownloadJob? job))
            {
                return;
            }

            switch (job.Status)
            {
                case DownloadStatus.Running:
                    // DownloadAsync ends with OperationCanceledException whether it was
                    // paused or cancelled, so remember which one to honour.
                    job.PendingStop = DownloadStatus.Paused;
                    // Only the token is fired here. The status stays Running until ProcessJobAsync
                    // catches the cancellation and applies PendingStop, so subscribers see Paused
                    // from the worker thread.
                    job.Cts?.Cancel();
                    return;

                case DownloadStatus.Queued:
                    // The id is still in _queue. When a worker dequeues it, the status check in
                    // ProcessJobAsync sees Paused and skips it.
                    job.Status = DownloadStatus.Paused;
                    snapshot = job.ToSnapshot();
                    break;

                default:
                    return; // Completed/Cancelled/Failed/Paused have nothing to stop.
            }
        }

        NotifyChanged(snapshot);
        RequestSave();
    }

    public void Resume(Guid id)
    {
        DownloadJob job;
        DownloadSnapshot snapshot;
        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out DownloadJob? found))
            {
                return;
            }

            job = found;
            // Failed is accepted as well as Paused, so Resume also retries a failed job under its
            // existing id.
            if (job.Status is not (DownloadStatus.Paused or DownloadStatus.Failed))
            {
                return;
            }

            // Jobs built by RestoreAsync carry no provider, because delegates are not part of the
            // manifest record.
            if (job.SourceProvider is null)
            {
                _logger.LogWarning(
                    "Download {Id} cannot resume: it was restored without a source provider. "
                    + "Enqueue it again to supply one.",
                    id);

                return;
            }

            job.Status = DownloadStatus.Queued;
            job.PendingStop = null;
            job.Error = null;

            snapshot = job.ToSnapshot();
        }

        NotifyChanged(snapshot);
        RequestSave();

        // A job paused while still Queued may leave its first id in the channel, so this adds a
        // second one. The worker that takes the first id moves the job to Running, and the worker
        // that takes the second sees Running and returns.
        if (!_queue.Writer.TryWrite(id))
        {
            SettleUnqueueable(job);
        }
    }

    public void Cancel(Guid id)
    {
        DownloadSnapshot? removalSnapshot = null;
        DownloadJob? cancelledJob = null;

        lock (_sync)
        {
            if (!_jobs.TryGetValue(id, out DownloadJob? job))
            {
                return;
            }

            switch (job.Status)
            {
                // The status stays Running until the worker sees the token. A Resume call in that
                // window does nothing, because the job is not yet Paused.
                case DownloadStatus.Running:
                    // The worker removes it and deletes the .part once the token fires.
                    job.PendingStop = DownloadStatus.Cancelled;
                    job.Cts?.Cancel();
                    return;

                case DownloadStatus.Queued:
                case DownloadStatus.Paused:
                    job.Status = DownloadStatus.Cancelled;
                    // The id may still sit in _queue. A worker that dequeues it later finds no job
                    // and returns.
                    _jobs.Remove(id);

                    cancelledJob = job;
                    removalSnapshot = cancelledJob.ToSnapshot();
                    break;

                default:
                    return; // Already terminal.
            }
        }

        // Runs outside the lock because it touches the disk, and the job is already out of _jobs
        // by then.
        DeletePartFile(cancelledJob);
        NotifyChanged(removalSnapshot!);
        RequestSave();
    }

    public void CancelAll()
    {
        List<Guid> ids;
        lock (_sync)
        {
            // Snapshot the job ids so we can call Cancel without holding the lock.
            ids = [.. _jobs.Keys];
        }

        foreach (Guid id in ids)
        {
            Cancel(id);
        }
    }

    public IReadOnlyList<DownloadSnapshot> GetSnapshots()
    {
        lock (_sync)
        {
            // The copies are taken under the lock, so each snapshot is consistent even while a
            // worker is updating progress.
            return [.. _jobs.Values.Select(static job => job.ToSnapshot())];
        }
    }

    public void CleanupOrphans(IEnumerable<string>? extraDirectories = null)
    {
        List<DownloadJob> trackedJobs;
        lock (_sync)
        {
            trackedJobs = [.. _jobs.Values];
        }

        var livePartFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (DownloadJob job in trackedJobs)
        {
            // Every tracked job adds its directory, including Completed jobs, so leftovers next to
            // finished downloads are also found.
            AddDirectory(directories, job.DestinationPath);

            if (OwnsPartFile(job.Status))
            {
                // This uses the same DestinationPath and ResumeKey the downloader received,
                // normalized so the comparison with enumerated files ignores how the path was
                // written.
                livePartFiles.Add(NormalizePath(DownloadPaths.PartPathFor(job.DestinationPath, job.ResumeKey)));
            }
        }

        if (extraDirectories is not null)
        {
            foreach (string directory in extraDirectories)
            {
                if (!string.IsNullOrEmpty(directory))
                {
                    directories.Add(NormalizePath(directory));
                }
            }
        }

        // Only <destination>.<hash>.part files are candidates - never a finished file ending in
        // ".part" of its own.
        foreach (string directory in directories)
        {
            // Each directory is handled on its own, and a failure in one is logged and does not
            // stop the rest.
            DeleteOrphansIn(directory, livePartFiles);
        }
    }

    private void DeleteOrphansIn(string directory, HashSet<string> live)
    {
        string[] candidates;
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            // The wildcard match only narrows the list; IsPartFile then checks the exact name
            // shape.
            candidates = Directory.GetFiles(directory, "*" + DownloadPaths.PartExtension);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not enumerate partial files in {Directory}", directory);
            return;
        }

        foreach (string candidate in candidates)
        {
            string fileName = Path.GetFileName(candidate);
            // For example, "notes.part" has a stem too short to hold a dot plus 16 hex digits, so
            // it is kept, while "movie.mkv.0123456789abcdef.part" is a candidate unless it is
            // live.
            if (!DownloadPaths.IsPartFile(fileName) || live.Contains(NormalizePath(candidate)))
            {
                continue;
            }

            try
            {
                File.Delete(candidate);
                _logger.LogInformation("Removed orphaned partial file {Path}", candidate);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not delete orphaned partial file {Path}", candidate);
            }
        }
    }

    // A download's .part files always live in its destination's directory.
    private static void AddDirectory(HashSet<string> directories, string? destinationPath)
    {
        // For a root path such as "C:\" GetDirectoryName returns null, so nothing is added.
        string? directory = Path.GetDirectoryName(NormalizePath(destinationPath!));
        if (!string.IsNullOrEmpty(directory))
        {
            directories.Add(directory);
        }
    }

    // These hold - or resume and complete - partial data, so their .part files are not orphans.
    private static bool OwnsPartFile(DownloadStatus status) =>
        status is DownloadStatus.Queued or DownloadStatus.Running or DownloadStatus.Paused or DownloadStatus.Failed;

    // Only jobs that genuinely own a .part file can share it, so never touch a finished one.
    private DownloadJob? FindPartFileOwner(string normalizedDestination, string resumeKey) =>
        _jobs.Values.FirstOrDefault(job =>
            OwnsPartFile(job.Status)
            && string.Equals(job.ResumeKey, resumeKey, StringComparison.Ordinal)
            && string.Equals(job.NormalizedDestination, normalizedDestination, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Used only by RestoredStatus to decide which persisted states come back as Paused.
    /// </summary>
    private static bool IsActive(DownloadStatus status) =>
        status is DownloadStatus.Queued or DownloadStatus.Running or DownloadStatus.Paused;

    // Compare real filesystem identity: differently formed paths to one file must not collide.
    private static string NormalizePath(string path)
    {
        try
        {
            // Relative paths resolve against the current directory and ".." segments collapse.
            // With the case-insensitive comparisons used elsewhere, "C:\d\..\d\a.zip" and
            // "c:\d\a.zip" then match.
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path GetFullPath rejects is compared as written instead of failing the caller.
            return path;
        }
    }

    private async Task WorkerLoopAsync()
    {
        try
        {
            // Ends when Dispose cancels _lifetime, which throws OperationCanceledException, or
            // when the completed writer drains the queue.
            await foreach (Guid id in _queue.Reader.ReadAllAsync(_lifetime.Token).ConfigureAwait(false))
            {
                // Jobs run one at a time per worker, so the number of workers bounds how many
                // downloads run at once.
                await ProcessJobAsync(id).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Manager disposed - exit quietly.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Download worker stopped unexpectedly");
        }
    }

    private async Task ProcessJobAsync(Guid id)
    {
        DownloadJob job;
        DownloadSourceProvider? provider;
        DownloadSnapshot snapshot;
        CancellationTokenSource cts;
        DownloadResumeState knownState;

        lock (_sync)
        {
            // A stale or duplicate id is skipped here, whether its job was removed by Cancel,
            // paused while queued, or already taken by another worker.
            if (!_jobs.TryGetValue(id, out DownloadJob? found) || found.Status != DownloadStatus.Queued)
            {
                return; // Cancelled or already handled before a worker got to it.
            }

            job = found;
            provider = job.SourceProvider;
            // Captured under the lock so the downloader gets the validator and total size saved by
            // earlier runs or restored from the manifest.
            knownState = new DownloadResumeState(job.Validator, job.TotalBytes);

            // A fresh linked source on each run, so Pause or Cancel stops only this run, while
            // Dispose stops all runs through _lifetime.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            job.Cts = cts;
            job.PendingStop = null;
            job.Error = null;
            job.Status = DownloadStatus.Running;

            snapshot = job.ToSnapshot();
        }

        NotifyChanged(snapshot);
        RequestSave();

        try
        {
            if (provider is null)
            {
                throw new InvalidOperationException(
                    "This download has no source provider; enqueue it again to supply one.");
            }

            // The URL is resolved under the job's token, so Pause or Cancel also interrupts a slow
            // provider.
            Uri url = await provider(cts.Token).ConfigureAwait(false);

            // The forwarder calls OnProgress synchronously, so each report updates the job and
            // raises DownloadChanged on the downloader's own thread.
            var progress = new ProgressForwarder(value => OnProgress(job, value));
            string resolvedDestination = await _downloader.DownloadAsync(
                url,
                job.DestinationPath,
                job.ResumeKey,
                knownState,
                validator => OnValidator(job, validator),
                progress,
                cts.Token).ConfigureAwait(false);

            lock (_sync)
            {
                job.ResolvedDestination = resolvedDestination;
            }

            // A Completed job stays in _jobs, so a later Enqueue for the same destination and key
            // creates a new job, because FindPartFileOwner ignores Completed.
            SetStatus(job, DownloadStatus.Completed);
        }
        catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
        {
            if (_lifetime.IsCancellationRequested)
            {
                // The job stays Running in memory. If that state is in the saved manifest,
                // RestoredStatus brings it back as Paused.
                return; // App shutdown - leave the .part file so this can resume next run.
            }

            DownloadStatus stopStatus;
            lock (_sync)
            {
                // PendingStop is set by both Pause and Cancel. Once shutdown has returned above, a
                // token fire with no PendingStop is treated as a cancel.
                stopStatus = job.PendingStop ?? DownloadStatus.Cancelled;
                job.PendingStop = null;
                job.Status = stopStatus;

                if (stopStatus == DownloadStatus.Cancelled)
                {
                    job.CompletedAt = DateTimeOffset.UtcNow;
                    _jobs.Remove(job.Id);
                }

                snapshot = job.ToSnapshot();
            }

            if (stopStatus == DownloadStatus.Cancelled)
            {
                // The .part file is deleted only on cancel, while a paused job keeps it so the
                // next run can resume.
                DeletePartFile(job);
            }

            NotifyChanged(snapshot);
            RequestSave();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Download {Id} failed for {Destination}", job.Id, job.DestinationPath);
            SetStatus(job, DownloadStatus.Failed, ex.Message);
        }
        finally
        {
            lock (_sync)
            {
                // A subscriber may Resume the job during the notifications above, and another
                // worker may install a new source before this runs, so only this run's own source
                // is cleared.
                if (ReferenceEquals(job.Cts, cts))
                {
                    job.Cts = null;
                }
            }

            cts.Dispose();
        }
    }

    // The validator arrives before the download finishes; persist it so a pause/crash/failure
    // can still resume.
    private void OnValidator(DownloadJob job, string validator)
    {
        lock (_sync)
        {
            // OnValidator does not raise DownloadChanged, because the validator is not part of a
            // snapshot.
            job.Validator = validator;
        }

        RequestSave();
    }

    private void OnProgress(DownloadJob job, DownloadProgress progress)
    {
        DownloadSnapshot snapshot;
        lock (_sync)
        {
            // Progress is not saved on its own. The counts reach the manifest with the next save
            // that something else requests.
            job.BytesDownloaded = progress.BytesDownloaded;
            job.TotalBytes = progress.TotalBytes;
            snapshot = job.ToSnapshot();
        }

        NotifyChanged(snapshot);
    }

    private void SetStatus(DownloadJob job, DownloadStatus status, string? error = null)
    {
        DownloadSnapshot snapshot;
        lock (_sync)
        {
            job.Status = status;
            job.Error = error;

            // Completed, Cancelled and Failed get a time, which SaveNowAsync uses to keep the
            // newest completions.
            if (IsTerminal(status))
            {
                job.CompletedAt = DateTimeOffset.UtcNow;
            }

            snapshot = job.ToSnapshot();
        }

        NotifyChanged(snapshot);
        RequestSave();
    }

    private static bool IsTerminal(DownloadStatus status) =>
        status is DownloadStatus.Completed or DownloadStatus.Cancelled or DownloadStatus.Failed;

    // A write to the unbounded queue only fails once the manager has been disposed.
    private void SettleUnqueueable(DownloadJob job)
    {
        _logger.LogWarning("Download {Id} was queued after the manager shut down and cannot run.", job.Id);
        // The job was already announced as Queued and saved by the caller, so this second
        // notification moves it to Failed.
        SetStatus(job, DownloadStatus.Failed, "The download manager was shut down.");
    }

    // A subscriber throwing must not kill the worker that raised the event (the catch
    // around ProcessJobAsync would otherwise land in "stopped unexpectedly").
    private void NotifyChanged(DownloadSnapshot snapshot)
    {
        try
        {
            // Subscribers run synchronously, and callers always raise this outside _sync, so a
            // handler may call back into the manager.
            DownloadChanged?.Invoke(this, snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A DownloadChanged subscriber threw for download {Id}", snapshot.Id);
        }
    }

    public async Task RestoreAsync(CancellationToken cancellationToken)
    {
        if (!_persistQueue)
        {
            // Without persistence the manifest was discarded in the constructor, so there is
            // nothing to read.
            _logger.LogWarning("RestoreAsync was called but the download queue is not persisted; ignoring.");
            return;
        }

        // One-shot, and safe to call concurrently.
        lock (_sync)
        {
            if (_restored)
            {
                return;
            }

            _restored = true;
        }

        DownloadManifest? manifest;
        try
        {
            manifest = await _store.LoadAsync<DownloadManifest>(ManifestName, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DataStoreException ex)
        {
            // Only DataStoreException is handled here, and because _restored is already set the
            // queue stays empty for the rest of the run.
            _logger.LogWarning(ex, "Could not load the persisted download queue; starting with an empty queue");
            return;
        }

        // A manifest from another schema version is ignored as a whole and not converted.
        if (manifest is null || manifest.Version != DownloadManifest.CurrentVersion)
        {
            if (manifest is not null)
            {
                _logger.LogInformation(
                    "Ignoring a download manifest written by schema version {Version}; this build reads {Current}.",
                    manifest.Version,
                    DownloadManifest.CurrentVersion);
            }

            return;
        }

        var restoredSnapshots = new List<DownloadSnapshot>();
        lock (_sync)
        {
            if (manifest.Items is not { Count: > 0 } items)
            {
                return;
            }

            foreach (DownloadRecord item in items)
            {
                // Records missing the key or destination cannot rebuild a .part path. Ids already
                // in memory, for example from an Enqueue that ran before restore, keep their live
                // job.
                if (item is null
                    || string.IsNullOrEmpty(item.ResumeKey)
                    || string.IsNullOrEmpty(item.DestinationPath)
                    || _jobs.ContainsKey(item.Id))
                {
                    continue;
                }

                // FromRecord leaves SourceProvider null, so restored jobs need Enqueue to supply a
                // provider before Resume will run them.
                var job = DownloadJob.FromRecord(item, NormalizePath(item.DestinationPath), RestoredStatus(item.Status));
                _jobs[job.Id] = job;
                restoredSnapshots.Add(job.ToSnapshot());
            }
        }

        // Announce outside the lock so subscribers may call back into the manager.
        foreach (DownloadSnapshot snapshot in restoredSnapshots)
        {
            NotifyChanged(snapshot);
        }
    }

    public Task FlushAsync(CancellationToken cancellationToken)
    {
        if (!_persistQueue)
        {
            return Task.CompletedTask;
        }

        // Writes directly instead of going through the save signal, so the caller can await the
        // write and see its failure.
        return SaveNowAsync(cancellationToken);
    }

    private static DownloadStatus RestoredStatus(DownloadStatus persisted) =>
        // The worker that owned an active job is gone after a restart. A .part download is
        // resumable, so come back as Paused and let the user choose when to continue.
        IsActive(persisted) ? DownloadStatus.Paused : persisted;

    // No-op when persistence is disabled.
    private void RequestSave()
    {
        if (_persistQueue)
        {
            // With capacity 1 and DropWrite, a request made while a save is already pending is
            // dropped. A request made during a running save still queues one more save, because
            // the loop has already taken the earlier signal.
            _saveSignal.Writer.TryWrite(true);
        }
    }

    private async Task SaveLoopAsync()
    {
        try
        {
            await foreach (bool _ in _saveSignal.Reader.ReadAllAsync(_lifetime.Token).ConfigureAwait(false))
            {
                try
                {
                    // A failed save is logged and the loop keeps running, so the next signal tries
                    // again.
                    await SaveNowAsync(_lifetime.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Disposed mid-save.
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to persist the download queue");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Manager disposed.
        }
    }

    private Task SaveNowAsync(CancellationToken cancellationToken)
    {
        DownloadManifest manifest;
        lock (_sync)
        {
            // The list is copied under the lock, and the store write below runs after the lock is
            // released.
            List<DownloadJob> all = [.. _jobs.Values];

            // Only the most recent completed jobs are kept - otherwise the manifest grows
            // without bound over long-lived installations.
            IEnumerable<DownloadJob> completedToKeep = all
                .Where(static job => job.Status == DownloadStatus.Completed)
                .OrderByDescending(static job => job.CompletedAt ?? DateTimeOffset.MinValue)
                .Take(MaxCompletedHistory);

            // For example, 5 active jobs and 150 Completed jobs produce 105 records: the 5 active
            // ones first, then the 100 newest completions. The dropped jobs stay in memory until
            // the process ends.
            List<DownloadRecord> records = [.. all
                .Where(static job => job.Status != DownloadStatus.Completed)
                .Concat(completedToKeep)
                .Select(static job => job.ToRecord())];

            manifest = new DownloadManifest { Items = records };
        }

        return _store.SaveAsync(ManifestName, manifest, cancellationToken);
    }

    private void DeletePartFile(DownloadJob job)
    {
        // PartPathFor reconstructs the exact path the downloader used.
        string partPath = DownloadPaths.PartPathFor(job.DestinationPath, job.ResumeKey);
        try
        {
            if (File.Exists(partPath))
            {
                File.Delete(partPath);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged so a locked or missing file does not stop the cancel that
            // called this.
            _logger.LogWarning(ex, "Could not delete partial file {Path}", partPath);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Stop taking new work, then signal workers. Queued-but-unstarted jobs are left as
        // Queued; the next run restores them via RestoreAsync.
        _queue.Writer.TryComplete();
        _saveSignal.Writer.TryComplete();
        // Running jobs see their linked tokens fire with _lifetime set, so they keep their .part
        // files and status, and both loops stop reading.
        _lifetime.Cancel();
    }

    private sealed class DownloadJob
    {
        public DownloadJob(Guid id, string destinationPath, string normalizedDestination, string resumeKey)
        {
            Id = id;
            DestinationPath = destinationPath;
            NormalizedDestination = normalizedDestination;
            ResumeKey = resumeKey;
        }

        public Guid Id { get; }

        /// <summary>
        /// Supplies the download URL. It is never persisted, so it is null after a restore until
        /// Enqueue sets it again.
        /// </summary>
        public DownloadSourceProvider? SourceProvider { get; set; }

        // Set by OnValidator - mutate only under _sync.
        public string? Validator { get; set; }

        public string DestinationPath { get; }

        // Cached so comparisons do not re-canonicalize on every call.
        public string NormalizedDestination { get; }

        /// <summary>
        /// Together with DestinationPath, the key selects the .part file name, so two keys can
        /// share one destination without sharing partial data.
        /// </summary>
        public string ResumeKey { get; }

        public DownloadStatus Status { get; set; } = DownloadStatus.Queued;

        public long BytesDownloaded { get; set; }

        public long? TotalBytes { get; set; }

        public string? Error { get; set; }

        public DateTimeOffset? CompletedAt { get; set; }

        // Where the finished download ended up. Mutate under _sync.
        public string? ResolvedDestination { get; set; }

        // Mutated only under _sync, never read without it.
        public CancellationTokenSource? Cts { get; set; }

        /// <summary>
        /// Set by Pause or Cancel while Running and read by the worker to decide between Paused and
        /// Cancelled once the token fires.
        /// </summary>
        public DownloadStatus? PendingStop { get; set; }

        public DownloadSnapshot ToSnapshot() => new(
            Id,
            ResumeKey,
            ResolvedDestination ?? DestinationPath,
            Status,
            BytesDownloaded,
            TotalBytes,
            Error,
            CompletedAt);

        public DownloadRecord ToRecord() => new()
        {
            Id = Id,
            ResumeKey = ResumeKey,
            Validator = Validator,
            DestinationPath = DestinationPath,
            ResolvedDestination = ResolvedDestination,
            Status = Status,
            BytesDownloaded = BytesDownloaded,
            TotalBytes = TotalBytes,
            Error = Error,
            CompletedAt = CompletedAt,
        };

        /// <summary>
        /// The status is passed in rather than read from the record, so RestoreAsync can map active
        /// states to Paused.
        /// </summary>
        public static DownloadJob FromRecord(DownloadRecord record, string normalizedDestination, DownloadStatus status) =>
            new(record.Id, record.DestinationPath, normalizedDestination, record.ResumeKey)
            {
                Validator = record.Validator,
                Status = status,
                BytesDownloaded = record.BytesDownloaded,
                TotalBytes = record.TotalBytes,
                ResolvedDestination = record.ResolvedDestination,
                Error = record.Error,
                CompletedAt = record.CompletedAt,
            };
    }

    // Unlike Progress<T>, forwards each report synchronously on the reporting thread.
    private sealed class ProgressForwarder : IProgress<DownloadProgress>
    {
        private readonly Action<DownloadProgress> _onReport;

        public ProgressForwarder(Action<DownloadProgress> onReport) => _onReport = onReport;

        /// <summary>
        /// An exception thrown by the callback propagates into the downloader's Report call.
        /// </summary>
        public void Report(DownloadProgress value) => _onReport(value);
    }
}
