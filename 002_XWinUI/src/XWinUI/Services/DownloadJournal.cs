using System.Text.Json;
using System.Text.Json.Serialization;

namespace XWinUI.Services;

/// <summary>
/// One tracked download, as written to the journal.
/// </summary>
internal sealed class DownloadRecord
{
	public Guid Id { get; set; }

	public string ResumeKey { get; set; } = string.Empty;

	public string DestinationPath { get; set; } = string.Empty;

	public string? Validator { get; set; }

	public string? ResolvedDestination { get; set; }

	/// <summary>
	/// Stored by name rather than number, so existing journals survive reordering the enum's
	/// members but not renaming one.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public DownloadStatus Status { get; set; }

	public long BytesDownloaded { get; set; }

	public long? TotalBytes { get; set; }

	public string? Error { get; set; }

	public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>
/// The journal file's envelope: carrying a format version from day one is what will let the journal
/// change shape later without every existing journal suddenly failing to parse.
/// </summary>
internal sealed class DownloadManifest
{
	/// <summary>The journal format version this build reads and writes.</summary>
	public const int CurrentVersion = 2;

	/// <summary>
	/// The format version this file was written by.
	/// </summary>
	public int Version { get; set; } = CurrentVersion;

	/// <summary>
	/// Starts empty, so a journal with no Items property reads back as holding no downloads.
	/// </summary>
	public List<DownloadRecord> Items { get; set; } = [];
}
