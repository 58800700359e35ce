using System.Text.Json;

namespace HoopCore;

/// <summary>A validated shortcut row from the remote's home screen.</summary>
/// <param name="Label">Trimmed visible text of 1 to 100 characters.</param>
/// <param name="Host">Computer identifier of up to 64 letters, digits, dots, underscores or hyphens.</param>
/// <param name="Cwd">Empty or a working folder the target accepts; control characters are rejected.</param>
/// <param name="Runner"><c>hoop</c> or <c>codex</c>. A missing value defaults to <c>hoop</c>.</param>
/// <param name="Desktop">Whether the link asked for the desktop surface.</param>
/// <param name="Workspace">Codex-only continuation surface preference.</param>
public sealed record HoopHomeShortcut(
    string Label, string Host, string Cwd, string Runner, bool Desktop, bool Workspace) {
    /// <summary>Decodes Hoop's convenience URL while preserving its silent invalid-link rule.</summary>
    public static HoopHomeShortcut? Read(string origin, System.Text.Json.Nodes.JsonObject item) {
        // The label is trimmed before the length check, so whitespace-only labels fail as empty.
        string label = HoopWorkspaceApi.Text(item, "label", "").Trim();
        string entry = HoopWorkspaceApi.Text(item, "entry", "");
        // The entry is resolved against the origin and must keep the same scheme, host and port
        // and point at /chat with no user info; any failure drops the row silently as null.
        if (label.Length is < 1 or > 100 || entry.Length > 4096 ||
            !System.Uri.TryCreate(origin, System.UriKind.Absolute, out System.Uri? baseUri) ||
            !System.Uri.TryCreate(baseUri, entry, out System.Uri? uri) ||
            uri.GetLeftPart(System.UriPartial.Authority) != baseUri.GetLeftPart(System.UriPartial.Authority) ||
            uri.AbsolutePath != "/chat" || uri.UserInfo.Length > 0) return null;
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        // A repeated key such as "runner=hoop&runner=codex" is ambiguous, so the whole link is
        // rejected rather than picking one value.
        if (new[] { "computer", "cwd", "runner", "desktop", "workspace" }
            .Any(key => (query.GetValues(key)?.Length ?? 0) > 1)) return null;
        // Missing computer and cwd become empty, and an empty computer then fails the pattern
        // below.
        string host = query["computer"] ?? "", cwd = query["cwd"] ?? "", runner = query["runner"] ?? "hoop";
        if (!System.Text.RegularExpressions.Regex.IsMatch(host, "^[A-Za-z0-9._-]{1,64}$") ||
            runner is not ("hoop" or "codex") || cwd.Length > 4096 ||
            cwd.Any(c => c < 32) || cwd.Length > 0 && !HoopTarget.CwdAcceptable(HoopTarget.Device(host), cwd)) return null;
        // Workspace is honoured only for codex; desktop must be exactly "1".
        return new(label, host, cwd, runner, query["desktop"] == "1", runner == "codex" && query["workspace"] == "1");
    }
}
