using System.Text;

namespace HoopConnect.Core;

public static class ImportRequest
{
    // A subscription locator is an ordinary HTTPS URL rather than a credential.
    // The compact UTF-8 bound lets the shell decode a Windows command line
    // without a process-spawning URL parser.
    public const int MaxUrlBytes = 8192;

    public static string ProfileUrl(string? url)
    {
        // Scheme and host compare case-sensitively here, and the query must hold exactly one
        // parameter named url.
        if (SmallUri.TryParse(url ?? string.Empty, out SmallUri uri)
            && uri.Scheme.Equals("hoop-connect", StringComparison.Ordinal)
            && uri.Host.Equals("import", StringComparison.Ordinal)
            && uri.UserInfo.Length == 0
            && uri.Port is null
            && uri.Fragment is null
            && uri.Path.Length == 0
            && uri.QueryCount == 1
            && uri.Query("url") is { } remote
            && ValidRemoteUrl(remote))
        {
            return remote;
        }
        // Every rejection throws the same invalid error, without saying which check failed.
        throw new NodeException(NodeErrorKind.Invalid);
    }

    public static bool ValidRemoteUrl(string? url)
    {
        string value = url ?? string.Empty;
        // The https scheme matches case-insensitively, and the byte limit counts UTF-8 bytes of
        // the whole string rather than characters.
        return SmallUri.TryParse(value, out SmallUri uri)
            && uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            && uri.Host.Length > 0
            && uri.UserInfo.Length == 0
            && uri.Fragment is null
            && Encoding.UTF8.GetByteCount(value) <= MaxUrlBytes;
    }

    public static string EmbeddedHostUrl(string? url)
    {
        // ProfileUrl validates first, so an invalid link throws before any embedded URL is built.
        string remote = ProfileUrl(url);
        // The remote URL is percent-escaped so its own query characters stay inside the single url
        // parameter.
        return "hoop://network/import?url="
            + Uri.EscapeDataString(remote);
    }
}
