/*
 * Wraps a HoopApi client for workspace endpoints under a path prefix, which defaults to /api/mind.
 * ReadAsync and WriteAsync send each request and turn a refused reply into a rejection with status
 * 409. They also keep any version the reply names and return the reply as a JsonObject node tree.
 * The save and control methods build request bodies and send them through WriteAsync, and the
 * static helpers read reply fields leniently.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

public sealed class HoopWorkspaceApi
{
    private readonly HoopApi client;
    private readonly string prefix;
    public HoopWorkspaceApi(HoopApi api, string prefix = "/api/mind") { client = api; this.prefix = prefix; }

    /// <summary>The service version named by the latest reply through this API; null until one names it.</summary>
    public string? Version { get; private set; }

    public async Task<JsonObject> ReadAsync(string path, CancellationToken cancellation = default)
    {
        JsonElement reply = await client.JsonAsync(prefix + path, "GET", null, cancellation).ConfigureAwait(false);
        // Only an OptionalFlag result of exactly false counts as a refusal, and a null result does
        // not, so a reply is refused only when ok is false or it carries error text.
        if (HoopJson.OptionalFlag(reply, "ok") == false || HoopJson.Text(reply, "error") != null) { throw HoopConnectionException.Rejected(409, HoopJson.Text(reply, "error")); }
        // A reply that names no version keeps the value seen before instead of clearing it.
        Version = HoopJson.Text(reply, "version") ?? Version;
        // Parsing the raw text again gives callers a mutable node tree that they can edit and send
        // back.
        return JsonNode.Parse(reply.GetRawText())!.AsObject();
    }

    public async Task<JsonObject> WriteAsync(
        string path, string method, JsonObject? body = null, CancellationToken cancellation = default)
    {
        JsonElement reply = await client.JsonAsync(prefix + path, method, body, cancellation).ConfigureAwait(false);
        if (HoopJson.OptionalFlag(reply, "ok") == false || HoopJson.Text(reply, "error") != null) { throw HoopConnectionException.Rejected(409, HoopJson.Text(reply, "error")); }
        Version = HoopJson.Text(reply, "version") ?? Version;
        return JsonNode.Parse(reply.GetRawText())!.AsObject();
    }

    /// <summary>
    /// The name is normalised first, so an invalid name throws before any request is sent.
    /// </summary>
    public Task<JsonObject> SaveMemoryAsync(string name, string content, CancellationToken cancellation = default)
        => WriteAsync("/memory/" + HoopApi.Query(MemoryName(name)), "PUT",
            new JsonObject { ["content"] = content }, cancellation);

    /// <summary>
    /// Normalises and rejects a name before it can reach the wire.
    /// </summary>
    public static string MemoryName(string name)
    {
        // Trimming comes before the suffix check, so " notes " becomes "notes.md", while "Plan.MD"
        // keeps its own suffix.
        string text = name.Trim();
        if (!text.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) { text += ".md"; }
        // The checks run on the name after the suffix is added. A blank name becomes ".md" and is
        // refused, and the 160-character limit counts the added suffix. Slashes, NUL and any ".."
        // are refused, so the name stays a single file name.
        if (text == ".md" || text.Length > 160 || text.Contains('/') || text.Contains('\\')
            || text.Contains('\0') || text.Contains("..", StringComparison.Ordinal))
        { throw new ArgumentException("记忆名称不能为空或包含路径。", nameof(name)); }
        return text;
    }

    /// <summary>
    /// Events are deep-cloned because a node that already has a parent cannot be attached to the
    /// new body. The snapshot's revision is sent back, or an empty string when the snapshot has
    /// none.
    /// </summary>
    public Task<JsonObject> SaveCalendarAsync(
        JsonObject snapshot, JsonArray events, CancellationToken cancellation = default)
        => WriteAsync("/calendar", "PUT", new JsonObject
        {
            ["events"] = events.DeepClone(),
            ["revision"] = snapshot["revision"]?.DeepClone() ?? JsonValue.Create("")
        }, cancellation);

    public Task<JsonObject> SaveRoutinesAsync(JsonArray routines, CancellationToken cancellation = default)
        => WriteAsync("/routines", "PUT",
            new JsonObject { ["routines"] = routines.DeepClone() }, cancellation);

    public Task<JsonObject> ControlTaskAsync(
        string id, string action, bool rerun = false, CancellationToken cancellation = default)
    {
        // Only these two actions are accepted, because the action becomes part of the endpoint
        // path.
        if (action is not "stop" and not "takeover") { throw new ArgumentException("Unknown task action", nameof(action)); }
        var body = new JsonObject { ["id"] = id };
        // rerun is sent only when it is true, and otherwise the body carries just the id.
        if (rerun) { body["rerun"] = true; }
        return WriteAsync("/tasks/" + action, "POST", body, cancellation);
    }

    /// <summary>
    /// A missing key or a value that is not an array gives a new empty array, which is not attached
    /// to value.
    /// </summary>
    public static JsonArray Rows(JsonObject value, string key) => value[key] as JsonArray ?? [];

    /// <summary>
    /// Only string values are returned, and a number, a boolean, a missing key or a null node gives
    /// the fallback.
    /// </summary>
    public static string Text(JsonNode? value, string key, string fallback = "") =>
        value?[key] is JsonValue text && text.TryGetValue<string>(out string? result)
            ? result : fallback;

    /// <summary>
    /// The result is null when the key is missing or the value cannot be read as an unsigned 64-bit
    /// number, such as a negative number.
    /// </summary>
    public static ulong? UInt(JsonNode? value, string key) =>
        value?[key] is JsonValue number && number.TryGetValue(out ulong result) ? result : null;

    /// <summary>
    /// The result is true only for a boolean true, and any other value or a missing key gives
    /// false.
    /// </summary>
    public static bool Flag(JsonNode? value, string key) =>
        value?[key] is JsonValue flag && flag.TryGetValue(out bool result) && result;
}
