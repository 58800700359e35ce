/*
 * Trims a link target and accepts it only when it parses as an absolute http, https or mailto URI
 * shorter than MaximumLength with no space or control character. SafeLink returns the trimmed
 * text, Resolve the parsed Uri, and IsSafe a bool, all by the same test.
 */
namespace HoopCore.Markdown;

/// <summary>Allow-list for link targets: absolute http, https and mailto addresses.</summary>
public static class HoopSafeUri
{
    public const int MaximumLength = 2048;

    public static string SafeLink(string text)
    {
        var trimmed = Trim(text);
        return Resolve(trimmed) is null ? null : trimmed;
    }

    public static bool IsSafe(string text) => Resolve(Trim(text)) is not null;

    public static System.Uri Resolve(string text)
    {
        var value = Trim(text);
        // A length equal to MaximumLength is rejected, so at most 2047 characters pass.
        if (value.Length == 0 || value.Length >= MaximumLength) return null;
        foreach (var character in value)
            if (character == ' ' || character < '\x20' || character == '\x7F') return null;
        if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri)) return null;
        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme != "http" && scheme != "https" && scheme != "mailto") return null;
        if (scheme == "mailto") return uri;
        // http and https links also need a non-empty host; a mailto link returned a line earlier
        // without this check.
        return string.IsNullOrEmpty(uri.Host) ? null : uri;
    }

    static string Trim(string text)
    {
        // Null becomes empty, which Resolve then rejects.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var start = 0;
        var end = text.Length;
        while (start < end && HoopText.IsSpace(text[start])) start++;
        while (end > start && HoopText.IsSpace(text[end - 1])) end--;
        return text.Substring(start, end - start);
    }
}
