/*
 * Parses a status JSON document into an immutable record and maps its phase string to display text
 * and flags. FromJson returns null when the JSON is invalid or lacks ok or phase. Optional parts
 * with the wrong shape are dropped or defaulted.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopConnect.Core;

public sealed record ConnectionProblem(string Code, string Message);
public sealed record NetworkVerification(double CheckedAt, bool Domestic, bool Overseas)
{
    /// <summary>
    /// Passes only when both the domestic and overseas checks are true.
    /// </summary>
    public bool Passed => Domestic && Overseas;
}

public sealed record ConnectionStatus
{
    public required bool Ok { get; init; }
    public required string Phase { get; init; }
    public string? Detail { get; init; }
    public bool? ResolverActive { get; init; }
    public double? ConnectionStartedAt { get; init; }
    public NetworkVerification? Verification { get; init; }
    public IReadOnlyList<ConnectionProblem> Problems { get; init; } = [];

    public static ConnectionStatus? FromJson(string json)
    {
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
        // The root must be an object with ok and phase, otherwise the result is null.
        if (parsed is not JsonObject root || Node.Boolean(root["ok"]) is not { } ok ||
            Node.Text(root["phase"]) is not { } phase) return null;
        NetworkVerification? verification = null;
        // Verification is kept only when checked_at is a number. A missing domestic or overseas
        // value defaults to false, which makes Passed false.
        if (root["verification"] is JsonObject item && item["checked_at"] is JsonValue value &&
            value.TryGetValue<double>(out var at))
            verification = new(at, Node.Boolean(item["domestic"]) ?? false,
                Node.Boolean(item["overseas"]) ?? false);
        var problems = new List<ConnectionProblem>();
        // Skips non-object entries and entries without both code and message.
        if (root["problems"] is JsonArray list) foreach (var entry in list.OfType<JsonObject>())
        {
            if (Node.Text(entry["code"]) is not { } code ||
                Node.Text(entry["message"]) is not { } message)
                continue;
            problems.Add(new(code, message));
        }
        double? startedAt = null;
        // A missing or non-numeric connection_started_at leaves the value null.
        if (root["connection_started_at"] is JsonValue began && began.TryGetValue<double>(out var beganAt))
            startedAt = beganAt;
        return new()
        {
            Ok = ok, Phase = phase, Detail = Node.Text(root["detail"]),
            ResolverActive = Node.Boolean(root["resolver_active"]),
            ConnectionStartedAt = startedAt, Verification = verification, Problems = problems,
        };
    }

    /// <summary>
    /// Any unlisted phase, including idle and disconnected, falls through to the default title.
    /// </summary>
    public string Title => Phase switch
    {
        "blocked" => "整机连接暂不可用",
        "setup" => "准备连接",
        "prepared" or "connecting" => "正在连接…",
        "connected" => "Hoop Connect 已连接",
        "recovering" => "正在恢复原来的网络…",
        "recovered" => "已回到原来的网络",
        "recovery-failed" => "请检查原来的网络连接",
        "error" or "failed" => "连接未完成",
        _ => "Hoop Connect 未连接",
    };
    /// <summary>
    /// Busy and CanConnect never overlap. The error and blocked phases are in neither set.
    /// </summary>
    public bool Busy => Phase is "prepared" or "connecting" or "recovering";
    public bool CanConnect => Phase is "setup" or "idle" or "disconnected" or "recovered" or "failed";
    /// <summary>
    /// Outside the connected phase ResolverActive is ignored. When connected, both null and false
    /// give the unconfirmed text.
    /// </summary>
    public string ResolverSummary => Phase != "connected" ? "连接后启用" : (ResolverActive == true ? "已接管" : "尚未确认");
}
