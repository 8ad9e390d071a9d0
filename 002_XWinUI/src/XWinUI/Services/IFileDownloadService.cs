/*
 * Contract for downloading a Uri to a path with a resume key, known state, validator callback,
 * progress and cancellation, returning a string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace XWinUI.Services;

public interface IFileDownloadService
{
    Task<string> DownloadAsync(
        Uri source,
        string destinationPath,
        string resumeKey,
        DownloadResumeState knownState,
        Action<string> onValidatorObserved,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken);
}
