using System.Globalization;

namespace HoopConnect.Core;

public static class ConnectionDuration
{
    // Unix epoch seconds mirror the engine wire fields and are converted once
    // at this boundary. Missing and future timestamps remain unknown because
    // no corrected duration is exposed yet.
    public static string Text(double? startedAt)
    {
        return Text(startedAt, DateTimeOffset.UtcNow);
    }

    public static string Text(double? startedAt, DateTimeOffset now)
    {
        // A start time later than now, or no start time, yields the unknown text rather than a
        // negative duration.
        if (!startedAt.HasValue || now.ToUnixTimeMilliseconds() / 1_000d < startedAt.Value)
        {
            return "未知";
        }

        // Fractional seconds are truncated toward zero, so 59.9 seconds shows as 59.
        int seconds = (int)(now.ToUnixTimeMilliseconds() / 1_000d - startedAt.Value);
        // Example: 90061 seconds is 1 day, 1 hour, 1 minute and 1 second, shown as "1 天 1 小时".
        int days = seconds / 86_400;
        seconds -= days * 86_400;
        int hours = seconds / 3_600;
        seconds -= hours * 3_600;
        int minutes = seconds / 60;
        seconds -= minutes * 60;
        static string Format(int value) =>
            value.ToString(CultureInfo.InvariantCulture);
        // Only the two largest nonzero units are shown; smaller units are dropped, not rounded.
        if (days > 0)
        {
            return Format(days) + " 天 " + Format(hours) + " 小时";
        }
        if (hours > 0)
        {
            return Format(hours) + " 小时 " + Format(minutes) + " 分";
        }

        // Under a minute only seconds appear, including "0 秒" at the instant of connection.
        return minutes > 0
            ? Format(minutes) + " 分 " + Format(seconds) + " 秒"
            : Format(seconds) + " 秒";
    }
}
