using System.Globalization;

namespace HoopConnect.Core;

public readonly record struct ThroughputRate(double UploadBytesPerSecond, double DownloadBytesPerSecond);

public static class ThroughputFormat
{
    // Fixed SI scale and one-decimal presentation. Localization and a bytes/
    // bits preference are product decisions outside this core component.
    public static string Rate(double bytesPerSecond)
    {
        // Negative and NaN-free inputs clamp to zero, so a negative rate prints as "0 B/s".
        double value = Math.Max(0, bytesPerSecond);
        IFormatProvider format = CultureInfo.InvariantCulture;
        if (value < 1_000)
        {
            // Below 1000 the value is whole bytes, rounded half away from zero, so 999.5 would
            // print "1000 B/s" rather than switching to KB.
            return ((int)Math.Round(value, MidpointRounding.AwayFromZero))
                .ToString(format) + " B/s";
        }
        if (value < 1_000_000)
        {
            // Example: 1536 bytes per second prints "1.5 KB/s", always with one decimal and a dot
            // regardless of culture.
            return (value / 1_000).ToString("F1", format) + " KB/s";
        }
        if (value < 1_000_000_000)
        {
            return (value / 1_000_000).ToString("F1", format) + " MB/s";
        }
        return (value / 1_000_000_000).ToString("F1", format) + " GB/s";
    }
}
