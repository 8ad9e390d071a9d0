namespace XWinUI.Services;

/// <summary>
/// What a half-finished download already knows about the URL it started downloading from.
/// </summary>
/// <param name="Validator">The value of the URL's last-modified header or entity tag at the time the
/// partial file was written, which a server can check with an If-Range header to make sure the part
/// already written is still from the same resource.</param>
/// <param name="TotalBytes">The size of the resource in bytes according to the server, which is
/// checked against a fresh one before resuming (a resource is expected to keep its size).</param>
public sealed record DownloadResumeState(string? Validator, long? TotalBytes);
