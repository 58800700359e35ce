/*
 * Supports a terminal host's remote connection and the display of its runs. TerminalWebControl
 * checks whether the host reports a live link to the configured server, and TerminalProtocol
 * builds and reads the single-line JSON messages exchanged with it. TerminalRunEntry and
 * TerminalRun are immutable records holding a run's entries and phase. Static helpers on
 * TerminalRun turn phases, delivery states, durations and token counts into the Chinese labels
 * shown to the user.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>
/// Pure predicates over a host hello and the configured address, plus one step that enables the
/// remote mode through a caller-supplied toggle.
/// </summary>
public static class TerminalWebControl
{
    /// <summary>
    /// Only these four exact strings ask for confirmation; null or any other error, in any other
    /// casing, gives false.
    /// </summary>
    public static bool NeedsConfirmation(string? error) =>
        error is "unauthorized" or "not_logged_in"
            or "err.not_connected" or "err.unauthorized";

    // Same host and the same effective port.
    public static bool SameHoop(string? target, HoopAddress address) =>
        !string.IsNullOrWhiteSpace(target) &&
        HoopAddress.TryParse(target.Contains('.') ? target : target + ".remote.example", out var a) &&
        a is not null && a.Host == address.Host && a.EffectivePort == address.EffectivePort;

    // Both halves of the live fact: on and connected to this very server.
    public static bool ConnectedTo(TerminalHostHello? hello, HoopAddress address) =>
        hello is not null && hello.RemoteEnabled && hello.RemoteConnected &&
        hello.RemoteError is null && SameHoop(hello.RemoteHoop, address);

    // Explicit confirmation of the exact origin.
    public static bool ConfirmedOnline(
        string? confirmedOrigin, TerminalHostHello? hello, HoopAddress address) =>
        confirmedOrigin == address.Origin && ConnectedTo(hello, address);

    /// <summary>
    /// The change delegate receives the desired on/off state. With a confirmed device it turns the
    /// mode off and then on again, stopping with false if turning off fails. Otherwise an already
    /// enabled mode returns true without calling change at all. For example, (true, true) calls
    /// change(false) and then change(true), while (false, true) makes no call.
    /// </summary>
    public static async Task<bool> EnableAsync(
        bool deviceConfirmed, bool remoteEnabled, Func<bool, Task<bool>> change)
    {
        if (deviceConfirmed && !await change(false)) return false;
        if (!deviceConfirmed && remoteEnabled) return true;
        return await change(true);
    }
}

/// <summary>
/// Every writer emits one compact JSON object, so each message fits on a single line.
/// </summary>
public static class TerminalProtocol
{
    public const int NotConnected = 78;

    public static string Prompt(string text) =>
        Line(new JsonObject { ["type"] = "prompt", ["text"] = text });

    /// <summary>
    /// Answers are matched case-sensitively: "allow" and "yes" both become "yes" and "session" is
    /// kept. Everything else, such as "Allow" or "", is sent as "no".
    /// </summary>
    public static string Decision(string itemId, string answer) =>
        Line(new JsonObject {
            ["type"] = "decision", ["itemId"] = itemId,
            ["answer"] = answer switch
            { "allow" or "yes" => "yes", "session" => "session", _ => "no" }
        });

    public static string Cancel() => Line(new JsonObject { ["type"] = "cancel" });

    public static string Exit() => Line(new JsonObject { ["type"] = "exit" });

    // Tolerant reader: anything but a JSON object reads as null.
    public static JsonElement? Read(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            // Clone is needed because the root element belongs to the document, which is disposed
            // when this block exits.
            using var document = JsonDocument.Parse(line);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    // The host's device-authorization event, validated against the exact
    // configured address.
    public static (Uri Url, string Code)? Login(string? line, HoopAddress hoop)
    {
        // A null line reaches Read, whose whitespace check returns null, so Login also returns
        // null.
        if (Read(line!) is not { } e) return null;
        var text = HoopJson.Text(e, "url");
        var code = HoopJson.Text(e, "code") ?? "";
        // Only an absolute https URL whose host equals the configured host, ignoring case, is
        // accepted. The port is not compared, and a missing code becomes an empty string.
        return Uri.TryCreate(text, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
               && string.Equals(url.Host, hoop.Host, StringComparison.OrdinalIgnoreCase)
            ? (url, code) : null;
    }

    private static string Line(JsonObject value) => value.ToJsonString();
}

/// <summary>
/// One shape serves every entry kind. Fields that belong to other kinds keep their defaults.
/// </summary>
public sealed record TerminalRunEntry
{
    public required TerminalRunEntryKind Kind { get; init; }
    public string Id { get; init; } = "";
    public string Text { get; init; } = "";
    public HoopPromptState Delivery { get; init; } = HoopPromptState.Delivered;
    public bool Matched { get; init; }

    // Thinking
    public double? StartedAt { get; init; }
    public double? EndedAt { get; init; }
    public long? Tokens { get; init; }

    // Tool
    public string Tool { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Input { get; init; } = "";
    public string Output { get; init; } = "";
    public string State { get; init; } = "";

    // Approval and question
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public IReadOnlyList<string> Options { get; init; } = [];

    // Null while open.
    public string? Resolution { get; init; }

    /// <summary>
    /// An entry is open until it has a Resolution.
    /// </summary>
    public bool Open => Resolution is null;
}

public sealed record TerminalRun
{
    public static TerminalRun Empty { get; } = new();

    public TerminalRunPhase Phase { get; init; }
    public IReadOnlyList<TerminalRunEntry> Entries { get; init; } = [];
    public long LastSeq { get; init; }
    public string Notice { get; init; } = "";
    public bool StopRequested { get; init; }
    public bool TurnHasText { get; init; }

    // Index of the Thinking entry currently carrying tokens, -1 when none.
    public int MeteredOwner { get; init; } = -1;
    public bool PendingMeansDecision { get; init; }
    public TerminalRunPhase BeforeOffline { get; init; } = TerminalRunPhase.Thinking;

    /// <summary>
    /// Starting and Connecting count as neither Working nor Active.
    /// </summary>
    public bool Working => Phase is TerminalRunPhase.Thinking or TerminalRunPhase.Running
        or TerminalRunPhase.WaitingApproval or TerminalRunPhase.WaitingAnswer
        or TerminalRunPhase.Stopping;

    /// <summary>
    /// Active adds the Stopped, Failed and Offline phases. Done and Disconnected make a run
    /// inactive, which also hides LiveTurn.
    /// </summary>
    public bool Active => Working || Phase is TerminalRunPhase.Stopped or TerminalRunPhase.Failed
        or TerminalRunPhase.Offline;

    public IEnumerable<TerminalRunEntry> OpenApprovals =>
        Entries.Where(entry => entry.Kind == TerminalRunEntryKind.Approval && entry.Open);
    public IEnumerable<TerminalRunEntry> OpenQuestions =>
        Entries.Where(entry => entry.Kind == TerminalRunEntryKind.Question && entry.Open);

    // Live only while the owning turn hasn't ended.
    public TerminalRunEntry? LiveTurn => Active && MeteredOwner >= 0 &&
        MeteredOwner < Entries.Count && Entries[MeteredOwner].EndedAt is null
        ? Entries[MeteredOwner] : null;

    /// <summary>
    /// A phase without a label maps to an empty string.
    /// </summary>
    public static string Label(TerminalRunPhase phase) => phase switch
    {
        TerminalRunPhase.Connecting => "正在连接",
        TerminalRunPhase.Starting => "正在启动",
        TerminalRunPhase.Thinking => "思考中",
        TerminalRunPhase.Running => "正在执行",
        TerminalRunPhase.WaitingApproval => "等待授权",
        TerminalRunPhase.WaitingAnswer => "等待你回答",
        TerminalRunPhase.Stopping => "正在停止",
        TerminalRunPhase.Stopped => "已停止",
        TerminalRunPhase.Done => "完成",
        TerminalRunPhase.Failed => "失败",
        TerminalRunPhase.Disconnected => "连接中断",
        TerminalRunPhase.Offline => "设备离线，等待中",
        _ => "",
    };

    // The disclosure row of a thinking entry: duration first, then the token
    // count once there is any. A live owner counts up to now; an ended one
    // stops at its end.
    public static string? TurnLine(TerminalRunEntry owner, bool live, double nowMs)
        => owner.StartedAt is not { } started ||
           (owner.EndedAt ?? (live ? nowMs : (double?)null)) is not { } end
            ? null
            : MetaLine(end - started, owner.Tokens, live && owner.EndedAt is null);

    /// <summary>
    /// A live line starts with "思考中 " and an ended one with "思考 ". Tokens are appended only when
    /// above zero. For example, 65000 ms with 9450 tokens gives "思考 1m 5s · 9.4k tokens".
    /// </summary>
    public static string MetaLine(double ms, long? tokens, bool live)
    {
        var line = (live ? "思考中 " : "思考 ") + Seconds(ms);
        return tokens is > 0 and var total ? line + " · " + TokenCount(total) : line;
    }

    public static string Seconds(double ms)
    {
        // Partial seconds are dropped and negative spans clamp to zero. For example, 125999 ms is
        // 125 s, which gives "2m 5s". Minutes are never rolled up into hours.
        var seconds = Math.Max(0, (long)Math.Floor(ms / 1000));
        if (seconds >= 60) return (seconds / 60) + "m " + (seconds % 60) + "s";
        return seconds + "s";
    }

    /// <summary>
    /// A state without a label maps to an empty string.
    /// </summary>
    public static string DeliveryLabel(HoopPromptState state) => state switch
    {
        HoopPromptState.Sending => "发送中",
        HoopPromptState.Queued => "已排队 · 这一轮结束后处理",
        HoopPromptState.Delivered => "已送达",
        HoopPromptState.Failed => "未送达 · 草稿已保留",
        HoopPromptState.Uncertain => "是否送达尚不确定",
        _ => "",
    };

    // Truncated, not rounded: 9450 is 9.4k tokens.
    public static string TokenCount(long count)
    {
        // The invariant culture always writes the decimal separator as a period.
        static string One(double value) =>
            value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        // Only the thousands branch floors to one decimal: 9450 gives floor(94.5) = 94, then 9.4,
        // so "9.4k tokens". 1000 gives "1k tokens" because "0.#" drops a trailing zero, and 999
        // stays "999 tokens". The millions branch passes count / 1e6 straight to the format.
        return count >= 1_000_000 ? One(count / 1e6) + "M tokens"
             : count >= 1_000 ? One(Math.Floor(count / 100d) / 10) + "k tokens"
             : count + " tokens";
    }
}
