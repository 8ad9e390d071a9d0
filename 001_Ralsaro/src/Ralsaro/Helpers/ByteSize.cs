/*
 * Turns a byte count into text with one decimal in 1024-based megabytes or gigabytes; zero or
 * negative counts give 0 MB.
 */
namespace Ralsaro.Helpers;

public static class ByteSize
{
    const double Megabyte = 1024.0 * 1024.0;
    const double Gigabyte = 1024.0 * 1024.0 * 1024.0;

    public static string ToDisplayText(long bytes)
    {
        if (bytes <= 0)
            return "0 MB";

        if (bytes >= Gigabyte)
            return $"{bytes / Gigabyte:0.0} GB";

        return $"{bytes / Megabyte:0.0} MB";
    }
}
