/*
 * Contract for a download queue. Enqueue returns a Guid id that Pause, Resume and Cancel take, and
 * each download's status is one of six DownloadStatus values. Changes are reported as
 * DownloadSnapshot events. DownloadSourceProvider resolves a source Uri asynchronously with
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace XWinUI.Services;

public enum DownloadStatus
{
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled,
}

public delegate ValueTask<Uri> DownloadSourceProvider(CancellationToken cancellationToken);

public interface IDownloadManagerService
{
    event EventHandler<DownloadSnapshot> DownloadChanged;

    Guid Enqueue(DownloadRequest request);

    void Pause(Guid id);

    void Resume(Guid id);

    void Cancel(Guid id);

    void CancelAll();

    IReadOnlyList<DownloadSnapshot> GetSnapshots();

    void CleanupOrphans(IEnumerable<string> extraDirectories = null);

    Task RestoreAsync(CancellationToken cancellationToken);

    Task FlushAsync(CancellationToken cancellationToken);
}
