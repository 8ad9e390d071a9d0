namespace XWinUI.Services;

/// <summary>
/// A point-in-time snapshot of how much of a download has completed, reported repeatedly while that
/// download is running.
/// </summary>
/// <param name="BytesDownloaded">The number of bytes received and written to the file so far, which is
/// measured from the very first byte of the file even when the download resumed part-way through.</param>
/// <param name="TotalBytes">The total size of the file in bytes, or <see langword="null"/> when the
/// server did not report one (so a progress bar driven by <see cref="Percentage"/> should switch to
/// indeterminate).</param>
public readonly record struct DownloadProgress(long BytesDownloaded, long? TotalBytes)
{
	/// <summary>
	/// The download as a percentage in the range 0 to 100, or <see langword="null"/> when the total
	/// size is not known.
	/// </summary>
	public double? Percentage =>
		TotalBytes is > 0 ? Math.Round(BytesDownloaded / (double)TotalBytes.Value * 100.0, 2) : null;
}
