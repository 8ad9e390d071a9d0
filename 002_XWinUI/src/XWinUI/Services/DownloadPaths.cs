using System;
using System.Security.Cryptography;
using System.Text;

namespace XWinUI.Services;

/// <summary>
/// Derives a download's on-disk paths. Several jobs can share one destination, so the partial
/// file carries a hash of the resume key to keep them from clobbering each other.
/// </summary>
internal static class DownloadPaths
{
    public const string PartExtension = ".part";

    // Fixed-length, hex-only suffix.
    private const int HashBytes = 8;
    /// <summary>
    /// 8 bytes give 16 hex characters.
    /// </summary>
    private const int HashHexLength = HashBytes * 2;

    /// <summary>
    /// Example: "C:\d\a.zip" with any key becomes "C:\d\a.zip.&lt;16 hex&gt;.part".
    /// </summary>
    public static string PartPathFor(string destinationPath, string resumeKey) =>
        destinationPath + "." + ShortHash(resumeKey) + PartExtension;

    // A plain destination ending in ".part" must not match.
    public static bool IsPartFile(string fileName)
    {
        if (!fileName.EndsWith(PartExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        ReadOnlySpan<char> stem = fileName.AsSpan(0, fileName.Length - PartExtension.Length);
        // Needs at least 17 characters before ".part", with a dot 17 from the end.
        if (stem.Length < HashHexLength + 1 || stem[^(HashHexLength + 1)] != '.')
        {
            return false;
        }

        ReadOnlySpan<char> suffix = stem[^HashHexLength..];
        for (int i = 0; i < suffix.Length; i++)
        {
            char c = suffix[i];
            // Both cases are accepted so renamed or case-changed files still match.
            bool isHex = (c >= '0' && c <= '9')
                      || (c >= 'a' && c <= 'f')
                      || (c >= 'A' && c <= 'F');

            if (!isHex)
            {
                return false;
            }
        }

        return true;
    }

    // The first bytes of the key's SHA-256, as lowercase hex.
    private static string ShortHash(string resumeKey)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(resumeKey));
        // Convert.ToHexString yields uppercase, lowered here to keep paths stable.
        return Convert.ToHexString(hash, 0, HashBytes).ToLowerInvariant();
    }
}
