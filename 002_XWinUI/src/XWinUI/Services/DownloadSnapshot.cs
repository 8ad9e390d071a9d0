namespace XWinUI.Services;

/// <summary>
/// A point-in-time view of one tracked download.
/// </summary>
/// <param name="Id">The opaque identity of the download.</param>
/// <param name="ResumeKey">The stable identity the caller asked for.</param>
/// <param name="DestinationPath">Where the download is trying to put the file.</param>
/// <param name="Status">Where the download is in its lifecycle.</param>
/// <param name="BytesDownloaded">Bytes written so far, measured from the very first byte of the file
/// even when the download resumed part-way through.</param>
/// <param name="TotalBytes">The resource's total size when the server reported one, else
/// <see langword="null"/>.</param>
/// <param name="Error">The failure's message, else <see langword="null"/>.</param>
/// <param name="CompletedAt">When the download reached a terminal state, else <see langword="null"/>.</param>
public sealed record DownloadSnapshot(
	Guid Id,
	string ResumeKey,
	string DestinationPath,
	DownloadStatus Status,
	long BytesDownloaded,
	long? TotalBytes,
	string? Error,
	DateTimeOffset? CompletedAt)
{
	/// <summary>
	/// The download as a percentage in the range 0 to 100, or <see langword="null"/> when the total
	/// size is not known and a UI should fall back to an indeterminate bar.
	/// </summary>
	public double? Percentage =>
		TotalBytes is > 0 ? Math.Round(BytesDownloaded / (double)TotalBytes.Value * 100.0, 2) : null;
}
