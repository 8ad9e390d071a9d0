using System.Globalization;
using System.Net;
using System.Net.Http.Headers;

using Microsoft.Extensions.Logging;

namespace XWinUI.Services;

/// <summary>
/// Downloads one file over HTTP, resuming from the partial <c>.part</c> file a previous, interrupted
/// download left behind when the server supports it.
/// </summary>
/// <remarks>
/// <para>
/// This type only downloads a single file, once, leaving the finished file in place on success and
/// the half-done file beside it on failure.
/// </para>
/// <para>
/// Resume support depends entirely on what the server answers with. If it returns 206 Partial
/// Content, the partial file is appended to rather than overwritten. If it returns 200 OK instead,
/// whether because the server ignores Range headers or because it decided the content had changed,
/// the partial file is truncated and the download restarts from zero. Either way the caller can
/// count on the file at the returned path being complete when <see cref="DownloadAsync"/>
/// returns, or the exception describing why it is not.
/// </para>
/// </remarks>
public sealed class FileDownloadService(HttpClient httpClient, ILogger<FileDownloadService> logger) : IFileDownloadService
{
	/// <summary>
	/// Used both as the read buffer size and as the FileStream's internal buffer size.
	/// </summary>
	private const int BufferSize = 81920;
	/// <summary>
	/// 256 KiB is 262,144 bytes. With full 81,920-byte reads, three reads (245,760) fall short and
	/// the fourth (327,680) crosses it, so progress goes out about every fourth read. The counter
	/// then restarts at zero, dropping the overshoot.
	/// </summary>
	private const long ProgressThrottleBytes = 256 * 1024;

	/// <summary>
	/// How long a read from the server may go without making any progress before the attempt is
	/// treated as stalled. This is a liveness measure, not a timeout on how long a download is
	/// allowed to take overall.
	/// </summary>
	private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

	/// <inheritdoc/>
	public async Task<string> DownloadAsync(
		Uri source,
		string destinationPath,
		string resumeKey,
		DownloadResumeState? knownState,
		Action<string?>? onValidatorObserved,
		IProgress<DownloadProgress>? progress,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentException.ThrowIfNullOrEmpty(destinationPath);

		// The actively-written file is keyed by the resume identity. Keying it by destinationPath
		// would let two different resources whose target happens to share a leaf name write to the
		// same part file, and one would silently continue the other.
		var partPath = DownloadPaths.PartPathFor(destinationPath, resumeKey ?? source.AbsoluteUri);

		// This runs outside the try, so a failure to create the directory propagates without the
		// error log below.
		EnsureDirectory(destinationPath);

		try
		{
			// The length is read from the filesystem, because that is what a resumed write appends to.
			var existingLength = GetPartialLength(partPath);

			// One token drives both "give up entirely" (the caller's) and "no data for long enough,
			// try again" (ours). The token lives across the whole attempt rather than per read so
			// the stall window restarts after every chunk that actually arrives, without needing a
			// Timer and a cancellation race next to the await.
			using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			// Armed before SendAsync, so waiting for response headers counts against the same
			// 60-second window as waiting for body data.
			stallCts.CancelAfter(StallTimeout);

			using var request = new HttpRequestMessage(HttpMethod.Get, source);
			var conditional = false;
			if (existingLength > 0)
			{
				// Open-ended range from the current length: a part file of 1,000 bytes asks for
				// byte 1,000 onward.
				request.Headers.Range = new RangeHeaderValue(existingLength, null);
				// conditional stays false without a usable validator. Such a resume is guarded
				// only by the size comparison further down.
				conditional = TryApplyIfRange(request, knownState?.Validator);
			}

			// ResponseHeadersRead so the response body is read incrementally through
			// IO.Stream below, not buffered whole into a byte[]/MemoryStream first, which would be
			// the whole file in RAM at once for a large download.
			using var response = await httpClient.SendAsync(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				stallCts.Token).ConfigureAwait(false);

			// Checked before EnsureSuccessStatusCode, which would otherwise throw on 416 and lose
			// the chance to promote an already complete part file.
			if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
			{
				// Given the caller's token rather than the stall token, since a restart arms its
				// own stall window.
				return await HandleRangeNotSatisfiableAsync(
					response, source, destinationPath, resumeKey, partPath, existingLength,
					knownState, conditional, onValidatorObserved, progress, cancellationToken)
					.ConfigureAwait(false);
			}

			response.EnsureSuccessStatusCode();
			// Reported on every successful response, including a null, so what the caller keeps
			// reflects the latest server answer.
			onValidatorObserved?.Invoke(ReadValidator(response));

			var resuming = response.StatusCode == HttpStatusCode.PartialContent;
			// On 200 the body starts at byte 0 whatever is on disk, and the part file is truncated
			// to match.
			var startOffset = resuming ? existingLength : 0L;
			// Example: a 206 with Content-Length 500 and no Content-Range total, after 1,000 bytes
			// on disk, gives 1,500.
			var total = ResolveTotalBytes(response, startOffset);

			// An unconditional resume onto a resource that has since been replaced with different
			// content is the one way this resume scheme can produce a corrupt file; a conditional
			// resume is already the server's guarantee that the resource is the same one the part
			// file came from, so it's left alone then even when its size has changed.
			if (resuming && !conditional && HasResourceChangedSize(knownState, total))
			{
				// knownState is non-null here because HasResourceChangedSize is only true when it
				// carries a size.
				logger.LogWarning(
					"Restarting the download from {Source}: it is now {NewTotal} bytes where the previous attempt saw {OldTotal}, and the server offers no validator to resume against",
					Redact(source), total, knownState!.TotalBytes);
				return await RestartAsync(source, destinationPath, resumeKey, partPath, onValidatorObserved, progress, cancellationToken)
					.ConfigureAwait(false);
			}

			await StreamToPartFileAsync(response, partPath, resuming, startOffset, total, progress, stallCts)
				.ConfigureAwait(false);

			// The returned path can differ from destinationPath when that name is already taken.
			return MoveIntoPlace(partPath, destinationPath);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// The caller's own cancellation, not the stall timer: let it propagate untouched.
			throw;
		}
		catch (OperationCanceledException stallException)
		{
			logger.LogWarning("Download from {Source} stalled: no data received for {Seconds}s", Redact(source), (int)StallTimeout.TotalSeconds);
			// Thrown from a catch clause, so the general catch below does not log it a second
			// time.
			throw new TimeoutException($"The download stalled: no data received for {(int)StallTimeout.TotalSeconds} seconds.", stallException);
		}
		catch (Exception exception)
		{
			// Anything else, including HttpRequestException from a non-success status, is logged
			// and rethrown with its original stack.
			logger.LogError(exception, "Download failed from {Source} to {Destination}", Redact(source), destinationPath);
			throw;
		}
	}

	/// <summary>
	/// Copies the response body into the partial file, appending to it when this is a genuine
	/// continuation of the bytes already there and truncating it when it is a fresh start that the
	/// server answered in place of a Range request. Reports progress as it goes when asked to.
	/// </summary>
	private async Task StreamToPartFileAsync(
		HttpResponseMessage response,
		string partPath,
		bool resuming,
		long startOffset,
		long? total,
		IProgress<DownloadProgress>? progress,
		CancellationTokenSource stallCts)
	{
		// Read under the stall token, so a body that never starts flowing also counts as a stall.
		var contentStream = await response.Content.ReadAsStreamAsync(stallCts.Token).ConfigureAwait(false);
		await using var contentScope = contentStream.ConfigureAwait(false);

		// Append must be decided on the HTTP status saying whether this response actually
		// continues at the file's tail, not on whether a partial file happens to be on disk: a
		// server that ignores Range headers returns 200, and appending that to every existing
		// byte would corrupt the download.
		var fileMode = resuming ? FileMode.Append : FileMode.Create;
		// FileShare.None keeps any other writer off the part file while this attempt writes to it.
		var fileStream = new FileStream(partPath, fileMode, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
		await using var fileScope = fileStream.ConfigureAwait(false);

		var buffer = new byte[BufferSize];
		// Starts at the resume offset so progress counts from the file's first byte.
		var totalRead = startOffset;
		var sinceLastReport = 0L;

		// Report the starting point even before any byte arrives, so a consumer sees the download
		// present (and, for a resume, already partway) right away instead of only once data flows.
		progress?.Report(new DownloadProgress(totalRead, total));

		int bytesRead;
		while ((bytesRead = await contentStream.ReadAsync(buffer, stallCts.Token).ConfigureAwait(false)) > 0)
		{
			// Re-arms the stall timer after every chunk: a chunk arriving at 59 seconds grants
			// another full 60.
			stallCts.CancelAfter(StallTimeout);

			await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), stallCts.Token).ConfigureAwait(false);

			totalRead += bytesRead;
			sinceLastReport += bytesRead;

			if (sinceLastReport >= ProgressThrottleBytes)
			{
				progress?.Report(new DownloadProgress(totalRead, total));
				sinceLastReport = 0;
			}
		}

		// Always emitted on a normal completion, never throttled, so the final value a consumer
		// sees reflects the true total even when the body ended inside an ordinary throttling
		// interval.
		progress?.Report(new DownloadProgress(totalRead, total));
	}

	/// <summary>
	/// Redacts userinfo and query (which often carry auth tokens) from a URL before it reaches the
	/// log; keeping only the host and path is enough to identify the download in a failure trace.
	/// </summary>
	private static string Redact(Uri source) => source.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);

	/// <summary>
	/// Decides what a 416 (Range Not Satisfiable) response means, which is not always "restart from
	/// scratch". Two genuinely different situations can both produce this status:
	/// <list type="number">
	/// <item><description>The partial file is longer than the resource now is, i.e. the resource was
	/// replaced by something smaller while a previous, larger attempt sat interrupted. The old
	/// partial content cannot be resumed; it has to be thrown away and the download restarted.</description></item>
	/// <item><description>The partial file is already the whole resource, and the response confirms
	/// that: the Content-Range header reports a total exactly equal to the length the part file
	/// already has, so the file is complete and can be promoted without downloading anything.</description></item>
	/// </list>
	/// Case 2 must be confirmed against the response's own Content-Range total rather than merely
	/// against "the partial file is at least as long as the header claims", because a server that
	/// rejects the Range for any other reason (e.g. it no longer supports byte ranges) looks the
	/// same at this layer; when the totals don't agree case 1 is assumed and the download restarts,
	/// which is always safe, just not always minimal.
	/// </summary>
	private async Task<string> HandleRangeNotSatisfiableAsync(
		HttpResponseMessage response,
		Uri source,
		string destinationPath,
		string resumeKey,
		string partPath,
		long existingLength,
		DownloadResumeState? knownState,
		bool conditional,
		Action<string?>? onValidatorObserved,
		IProgress<DownloadProgress>? progress,
		CancellationToken cancellationToken)
	{
		var responseTotal = response.Content.Headers.ContentRange?.Length;

		// Besides matching the part file's length, the response's total is only trusted when the
		// request was conditional (If-Range) or when it matches the size the caller already knew for
		// this resource; with no known size there is nothing to contradict it.
		var sizeMatchesKnownState = knownState?.TotalBytes is null || knownState.TotalBytes == responseTotal;
		var partialFileIsTheWholeFile =
			responseTotal is not null && existingLength == responseTotal.Value && (conditional || sizeMatchesKnownState);
		if (partialFileIsTheWholeFile)
		{
			// Still record the validator off this 416, so a source that omitted it on every
			// earlier attempt but happens to send it here does not lose out on the next one.
			onValidatorObserved?.Invoke(ReadValidator(response));

			// Moved before reporting, so the final progress is only seen once the file is in
			// place.
			var completedPath = MoveIntoPlace(partPath, destinationPath);
			progress?.Report(new DownloadProgress(existingLength, responseTotal));
			return completedPath;
		}

		logger.LogWarning("Discarding partial file {PartPath} ({Existing} bytes) after a 416 and restarting the download", partPath, existingLength);
		return await RestartAsync(source, destinationPath, resumeKey, partPath, onValidatorObserved, progress, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Discards whatever is at <paramref name="partPath"/> and runs the whole attempt again from the
	/// beginning, without the previous resume state. Fails when the partial file cannot be removed.
	/// </summary>
	private async Task<string> RestartAsync(
		Uri source,
		string destinationPath,
		string resumeKey,
		string partPath,
		Action<string?>? onValidatorObserved,
		IProgress<DownloadProgress>? progress,
		CancellationToken cancellationToken)
	{
		// TryDelete swallows failures, and the existence check below is what detects them.
		TryDelete(partPath);

		// A failure to delete here would otherwise surface as a less diagnostic error from the
		// recursive call, with the real cause (a sharing violation with an antivirus scanner, a
		// read-only volume) lost. Say so directly instead.
		if (File.Exists(partPath))
		{
			throw new IOException($"Could not reset partial download file '{partPath}'.");
		}

		// A null resume state drops the old size and validator, so stale values cannot force
		// another size-change restart.
		return await DownloadAsync(source, destinationPath, resumeKey, null, onValidatorObserved, progress, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Applies an If-Range header to <paramref name="request"/> from the last-observed validator, so
	/// a resumed request only gets the remaining bytes when the server confirms the resource has
	/// not changed since the file was partially written.
	/// </summary>
	/// <param name="request">The outgoing request to decorate.</param>
	/// <param name="validator">The opaque validator string from <see cref="DownloadResumeState.Validator"/>:
	/// either an entity tag (including its quotes) or an HTTP-date.</param>
	/// <returns>
	/// True when the validator was recognised and applied. False when there is nothing to apply, the
	/// entity tag is weak, or the string was not recognisable.
	/// </returns>
	private static bool TryApplyIfRange(HttpRequestMessage request, string? validator)
	{
		if (string.IsNullOrEmpty(validator))
		{
			return false;
		}

		// Entity tags are quoted and an HTTP-date is not, so a date fails this parse and falls
		// through to the date branch.
		if (EntityTagHeaderValue.TryParse(validator, out var entityTag))
		{
			// A weak validator is never safe to use as If-Range per RFC 7233, so it is discarded
			// rather than applied.
			if (entityTag.IsWeak)
			{
				return false;
			}

			request.Headers.IfRange = new RangeConditionHeaderValue(entityTag);
			return true;
		}

		if (DateTimeOffset.TryParse(validator, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var date))
		{
			request.Headers.IfRange = new RangeConditionHeaderValue(date);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Prefers the strong entity tag, falling back to a formatted Last-Modified date; a server that
	/// offers neither simply yields <see langword="null"/> and resume degrades to size-only checking.
	/// </summary>
	/// <remarks>
	/// Weak entity tags (W/"...") are skipped, since they cannot be used with If-Range.
	/// </remarks>
	private static string? ReadValidator(HttpResponseMessage response)
	{
		var eTag = response.Headers.ETag;
		if (eTag is not null && !eTag.IsWeak)
		{
			// ToString keeps the quotes, so the stored value parses back as an entity tag in
			// TryApplyIfRange.
			return eTag.ToString();
		}

		var lastModified = response.Content.Headers.LastModified;
		// "R" is the RFC 1123 form that the date parse in TryApplyIfRange reads back.
		return lastModified?.ToString("R", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// True only when both the previous attempt's recorded size and the current total are known and
	/// differ: a missing size gives nothing to compare against, so absence alone is not treated as a
	/// mismatch.
	/// </summary>
	private static bool HasResourceChangedSize(DownloadResumeState? knownState, long? total) =>
		knownState?.TotalBytes is { } known && total is { } now && known != now;

	/// <summary>
	/// Content-Range's total (the part after the slash) is the authority for the whole resource's
	/// length when present; otherwise Content-Length plus however many bytes were already on disk
	/// gives the same answer. A response with neither (chunked with no total) legitimately leaves
	/// the length unknown, which callers' progress UIs handle by switching to an indeterminate bar.
	/// </summary>
	private static long? ResolveTotalBytes(HttpResponseMessage response, long startOffset)
	{
		var contentRange = response.Content.Headers.ContentRange;
		// Length is null when the total is given as "*", which falls back to Content-Length.
		if (contentRange?.Length is { } rangeTotal)
		{
			return rangeTotal;
		}

		var contentLength = response.Content.Headers.ContentLength;
		return contentLength is { } length ? startOffset + length : null;
	}

	/// <summary>The number of bytes already in the partial file, or 0 when there is no such file.</summary>
	private static long GetPartialLength(string partPath)
	{
		if (!File.Exists(partPath))
		{
			return 0;
		}

		return new FileInfo(partPath).Length;
	}

	/// <summary>
	/// Creates the directory the finished file and its partial file will need.
	/// </summary>
	private static void EnsureDirectory(string destinationPath)
	{
		var directory = Path.GetDirectoryName(destinationPath);
		// A bare file name has no directory component, and nothing needs creating.
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}
	}

	/// <summary>
	/// Renames the finished partial file onto <paramref name="destinationPath"/>, or onto an
	/// uncollided sibling of it (suffixed <c> (1)</c>, <c> (2)</c>, …) when that name is already
	/// taken, and returns the path actually written. Two downloads that land on the same leaf name
	/// never silently overwrite one: the second one gets a distinct name instead. The suffix belongs
	/// before the extension, so <c>disk.zip</c>'s second copy is <c>disk (1).zip</c>, not
	/// <c>disk.zip (1)</c>.
	/// </summary>
	private static string MoveIntoPlace(string partPath, string destinationPath)
	{
		var candidate = destinationPath;

		for (var attempt = 1; ; attempt++)
		{
			try
			{
				// overwrite: false makes an existing file surface as an IOException instead of
				// being replaced.
				File.Move(partPath, candidate, overwrite: false);
				return candidate;
			}
			catch (IOException) when (attempt < 10_000 && File.Exists(candidate))
			{
				// The suffix is always built from destinationPath, not the last candidate, so
				// names run disk (1).zip, disk (2).zip rather than stacking. After 10,000
				// attempts, or when the IOException has a cause other than an existing file, the
				// exception escapes.
				candidate = SuffixedPath(destinationPath, attempt);
			}
		}
	}

	/// <summary>
	/// <paramref name="destinationPath"/> with <c> (<paramref name="attempt"/>)</c> inserted before
	/// its extension; <c>SuffixedPath("to/disk.zip", 2)</c> is <c>to/disk (2).zip</c>.
	/// </summary>
	private static string SuffixedPath(string destinationPath, int attempt)
	{
		var directory = Path.GetDirectoryName(destinationPath);
		var stem = Path.GetFileNameWithoutExtension(destinationPath);
		var extension = Path.GetExtension(destinationPath);
		var name = $"{stem} ({attempt}){extension}";
		return string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
	}

	/// <summary>
	/// Deletes the file if it exists. Failures are logged but not rethrown.
	/// </summary>
	private void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception exception)
		{
			// Only logged here. RestartAsync turns a surviving file into an IOException.
			logger.LogWarning(exception, "Could not delete file {Path}", path);
		}
	}
}
