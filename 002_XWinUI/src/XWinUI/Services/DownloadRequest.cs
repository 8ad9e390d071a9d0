namespace XWinUI.Services;

/// <summary>
/// Everything that identifies a tracked download: the two strings that make a download "the same
/// thing" as a previous one, and where the file resolves the URL from.
/// </summary>
public sealed class DownloadRequest
{
	public DownloadRequest(string resumeKey, string destinationPath, DownloadSourceProvider source)
	{
		// Empty strings are rejected as well as null, so every request carries a real identity and
		// target.
		ArgumentException.ThrowIfNullOrEmpty(resumeKey);
		ArgumentException.ThrowIfNullOrEmpty(destinationPath);
		ArgumentNullException.ThrowIfNull(source);

		ResumeKey = resumeKey;
		DestinationPath = destinationPath;
		Source = source;
	}

	/// <summary>
	/// A stable opaque string that identifies what is being downloaded. Its format is private to the
	/// caller, provided it is stable across runs of the app.
	/// </summary>
	public string ResumeKey { get; }

	/// <summary>An absolute path where the finished file should end up.</summary>
	public string DestinationPath { get; }

	/// <summary>How to obtain the URL to download from, installed per attempt.</summary>
	public DownloadSourceProvider Source { get; }

	/// <summary>
	/// Convenience factory for a URL that does not come from a refreshable source, e.g. a literal
	/// one-off download.
	/// </summary>
	public static DownloadRequest ForUrl(Uri url, string destinationPath, string? resumeKey = null)
	{
		ArgumentNullException.ThrowIfNull(url);

		// Without a key, the absolute URL becomes the resume identity, and the provider ignores
		// its token and hands back that same URL on every attempt.
		return new(resumeKey ?? url.AbsoluteUri, destinationPath,
			(CancellationToken _) => new ValueTask<Uri>(url));
	}
}
