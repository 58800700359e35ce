/*
 * Builds each request the client sends to the terminal host as a compact JSON string tagged with
 * an op field. Every builder creates a JsonObject and passes it through Line. Optional values are
 * added only when supplied, so an absent option is left out of the message rather than sent as
 * null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>
/// Holds the fields of a start request; every field after Cwd is optional.
/// </summary>
public sealed record TerminalHostStart(string Req, string Cwd, string? Agency = null, string? Prompt = null, string? PromptId = null, string? Resume = null, string? Conv = null, string? Runner = null, string? Model = null, string? Effort = null)
{
    /// <summary>
    /// Any value other than "fast" or "standard", including an unknown label, maps to "high".
    /// </summary>
    public static string TerminalEffort(string effort) => effort switch
    {
        "fast" => "low", "standard" => "medium", _ => "high",
    };
}

public static class TerminalHostProtocol
{
    public static string Hello(string token, string client) =>
        Line(new JsonObject { ["op"] = "hello", ["token"] = token, ["client"] = client });

    public static string Sessions() => Line(new JsonObject { ["op"] = "sessions" });

    public static string Runners(bool refresh = false) =>
        Line(new JsonObject { ["op"] = "runners", ["refresh"] = refresh });

    public static string Workspace(string path) =>
        Line(new JsonObject { ["op"] = "workspace", ["path"] = path });

    public static string Start(TerminalHostStart start)
    {
        var value = new JsonObject { ["op"] = "start", ["req"] = start.Req, ["cwd"] = start.Cwd };
        if (start.Agency is { } agency) value["agency"] = agency;
        if (start.Prompt is { } prompt) value["prompt"] = prompt;
        if (start.PromptId is { } promptId) value["promptId"] = promptId;
        if (start.Resume is { } resume) value["resume"] = resume;
        if (start.Conv is { } conv) value["conv"] = conv;
        // A runner named "hoop" is sent as "direct"; other runner names pass through unchanged.
        if (start.Runner is { } runner) value["runner"] = runner == "hoop" ? "direct" : runner;
        // Model and effort are skipped when empty as well as when null, whereas the fields above
        // are sent even when empty.
        if (start.Model is { Length: > 0 } model) value["model"] = model;
        if (start.Effort is { Length: > 0 } effort) value["effort"] = effort;
        return Line(value);
    }

    public static string Attach(string session, long? after = null)
    {
        var value = new JsonObject { ["op"] = "attach", ["session"] = session };
        // The cursor is sent only when given, so Attach("s1", 42) adds "after":42 and Attach("s1")
        // has no after field.
        if (after is { } cursor) value["after"] = cursor;
        return Line(value);
    }

    public static string Detach(string session) => Line(new JsonObject { ["op"] = "detach", ["session"] = session });

    public static string Prompt(string session, string id, string text) =>
        Line(new JsonObject { ["op"] = "prompt", ["session"] = session, ["id"] = id, ["text"] = text });

    /// <summary>
    /// Answers are normalized: "allow" and "yes" send "yes", "session" and "always" send "session",
    /// and any other word sends "no".
    /// </summary>
    public static string Decision(string session, string itemId, string answer) =>
        Line(new JsonObject { ["op"] = "decision", ["session"] = session, ["itemId"] = itemId, ["answer"] = answer switch
        {
            "allow" or "yes" => "yes", "session" or "always" => "session", _ => "no",
        } });

    public static string Answer(string session, string itemId, string text) =>
        Line(new JsonObject { ["op"] = "answer", ["session"] = session, ["itemId"] = itemId, ["text"] = text });

    public static string Cancel(string session) => Line(new JsonObject { ["op"] = "cancel", ["session"] = session });

    public static string Stop(string session) => Line(new JsonObject { ["op"] = "stop", ["session"] = session });

    public static string Remote(bool enabled) => Line(new JsonObject { ["op"] = "remote", ["enabled"] = enabled });

    public static string Settings(bool? approvals = null, IReadOnlyList<string>? roots = null)
    {
        var value = new JsonObject { ["op"] = "settings" };
        // Approvals is tested against null rather than truth, so false is still sent. A non-null
        // roots list is always sent, and an empty list becomes an empty array.
        if (approvals is bool requireApprovals) value["approvals"] = requireApprovals;
        if (roots is not null) value["roots"] = new JsonArray(roots.Select(root => JsonValue.Create(root)!).ToArray());
        return Line(value);
    }

    public static string Shutdown() => Line(new JsonObject { ["op"] = "shutdown" });

    /// <summary>
    /// ToJsonString with default options gives compact JSON with no trailing newline.
    /// </summary>
    private static string Line(JsonObject value) => value.ToJsonString();
}
