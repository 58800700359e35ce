/*
 * Identifies a terminal host process and works out where to find and reach it. TerminalHostInfo
 * pulls the host's description from protocol lines in command output, keeping the last valid one.
 * TerminalHostEndpoint derives a per-user pipe name, checks that an endpoint is a local pipe, and
 * lists the home directories to search. Home then picks the first listed directory that already
 * holds host.json or auth.json.
 */
using System.Security.Cryptography;
using System.Text;

namespace HoopCore;

public sealed record TerminalHostInfo(int Pid, string Version, string Endpoint, string HostId, string? Token)
{
    public static TerminalHostInfo? Parse(string text)
    {
        // The line is trimmed first, so a trailing '\r' left by splitting on '\n' does not stop
        // parsing.
        if (TerminalProtocol.Read(text.Trim()) is not { } value) return null;
        var endpoint = HoopJson.Text(value, "endpoint");
        var hostId = HoopJson.Text(value, "hostId");
        if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(hostId)) return null;
        var token = HoopJson.Text(value, "token");
        // Only endpoint and hostId are required. A missing pid becomes 0, a missing version
        // becomes empty, and a blank token becomes null.
        return new TerminalHostInfo((int)(HoopJson.Number(value, "pid") ?? 0), HoopJson.Text(value, "version") ?? string.Empty,
            endpoint, hostId, string.IsNullOrWhiteSpace(token) ? null : token);
    }

    public static TerminalHostInfo? FromOutput(string output) =>
        output.Split('\n').Reverse().Select(Parse).FirstOrDefault(info => info is not null);
}

public static class TerminalHostEndpoint
{
    public const string PipePrefix = @"\\.\pipe\";

    public static string PipeName(string userName)
    {
        // The user name is lowercased before hashing, so user names that differ only in case share
        // one pipe. The result is "hoop-host-" plus 12 lowercase hex digits, 22 characters in all.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(userName.ToLowerInvariant()));
        return "hoop-host-" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    public static string? LocalPipe(string endpoint)
    {
        // Accepts only a name directly under \\.\pipe\ (prefix matched case-insensitively). For
        // example, \\.\pipe\hoop-host-abc gives "hoop-host-abc", while an empty name or one
        // containing a further '\' or '/' gives null.
        if (!endpoint.StartsWith(PipePrefix, StringComparison.OrdinalIgnoreCase) ||
            endpoint.Length <= PipePrefix.Length ||
            endpoint.IndexOfAny(['\\', '/'], PipePrefix.Length) >= 0) return null;
        return endpoint[PipePrefix.Length..];
    }

    public static IReadOnlyList<string> Homes(Func<string, string?> environment, bool windows,
        string userProfile, string localAppData)
    {
        var homes = new List<string>(2);
        // An environment variable is used only when it is non-empty. Otherwise the platform
        // default is taken: localAppData on Windows, the user profile elsewhere.
        if (environment("HOOP_HOME") is { Length: > 0 } home) homes.Add(home);
        else homes.Add(windows
            ? Path.Combine(localAppData, "hoop-terminal")
            : Path.Combine(userProfile, ".hoop"));
        if (environment("HCODE_HOME") is { Length: > 0 } legacy) homes.Add(legacy);
        else homes.Add(windows
            ? Path.Combine(localAppData, "hcode")
            : Path.Combine(userProfile, ".hcode"));
        if (windows)
        {
            // Paths are compared after turning '\' into '/' and dropping trailing slashes,
            // ignoring case. So a setting pointing at localAppData\Hoop\ matches
            // localAppData/Hoop.
            var own = Same(Path.Combine(localAppData, "Hoop"));
            bool Own(string value) => string.Equals(Same(value), own, StringComparison.OrdinalIgnoreCase);
            // A primary home equal to localAppData/Hoop is swapped for the default. A secondary
            // home equal to it is dropped, which leaves one entry.
            if (Own(homes[0])) homes[0] = Path.Combine(localAppData, "hoop-terminal");
            if (Own(homes[1])) homes.RemoveAt(1);
        }
        return homes;
    }

    static string Same(string path) => path.Replace('\\', '/').TrimEnd('/');

    public static string Home(Func<string, string?> environment, bool windows,
        string userProfile, string localAppData, Func<string, bool>? exists = null)
    {
        // The existence check can be injected for tests. By default it is File.Exists.
        exists ??= File.Exists;
        var homes = Homes(environment, windows, userProfile, localAppData);
        foreach (var candidate in homes)
            if (exists(Path.Combine(candidate, "host.json")) || exists(Path.Combine(candidate, "auth.json"))) return candidate;
        // When no candidate has either file, the primary home is returned, and it may not exist
        // yet.
        return homes[0];
    }
}
