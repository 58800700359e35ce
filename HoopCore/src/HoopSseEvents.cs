/*
 * Folds parsed server-sent frames into immutable chat and code state records, returning modified
 * copies through with-expressions. Chat and Code read the same frame keys in a fixed order: a job
 * marker sets Busy, a snapshot resets the live text, a delta appends to it, an error sets the
 * notice, and done clears Busy and may replace the text. Code also replays each event in a
 * snapshot's events array, or a single ev object, through Event. Event dispatches on the event's
 * type and uses Item, Pending and Without to keep the Approvals list keyed by id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace HoopCore;

/// event.type（Hoop.md §4.1）→ state。纯函数：旧快照与实时帧共用，任何画面不携带旧状态。
public static class HoopSseEvents
{
    public static HoopChatState Chat(HoopChatState state, JsonElement frame)
    {
        // Each check below applies to the same frame independently, so a frame carrying several
        // keys is folded in the order written. For example, a frame with d "x" and done with text
        // "y" ends with LiveText "y".
        var s = state;
        if (HoopJson.Present(frame, "job"))
            s = s with { Busy = true };
        // A snapshot replaces the accumulated text instead of appending, so replaying it after
        // earlier deltas does not duplicate them; a snapshot without text clears it.
        if (HoopJson.Object(frame, "snap") is { } snap)
            s = s with { LiveText = HoopJson.Text(snap, "text") ?? string.Empty };
        if (HoopJson.Text(frame, "d") is { } delta)
            s = s with { LiveText = s.LiveText + delta };
        if (HoopJson.Text(frame, "error") is { } failure)
            s = s with { Notice = "Hoop 报告：" + failure };
        if (HoopJson.Present(frame, "done"))
        {
            s = s with { Busy = false };
            // When the done frame has text, it overrides everything streamed so far.
            if (HoopJson.Text(frame, "text") is { } finalText)
                s = s with { LiveText = finalText };
        }
        return s;
    }

    public static HoopCodeState Code(HoopCodeState state, JsonElement frame)
    {
        var s = state;
        if (HoopJson.Present(frame, "job"))
            s = s with { Busy = true };

        if (HoopJson.Object(frame, "snap") is { } snap)
        {
            // Clearing text and approvals before replaying makes the snapshot authoritative:
            // repeating the same snapshot yields the same state, not doubled text or stale
            // approvals.
            s = s with { LiveText = string.Empty, Approvals = [] };
            foreach (var value in HoopJson.Array(snap, "events"))
                s = Event(s, value);
        }
        // A single live event is applied after any snapshot in the same frame, so it builds on the
        // rebuilt state.
        if (HoopJson.Object(frame, "ev") is { } ev)
            s = Event(s, ev);

        if (HoopJson.Text(frame, "d") is { } delta)
            s = s with { LiveText = s.LiveText + delta };
        if (HoopJson.Text(frame, "error") is { } failure)
            s = s with { Notice = "Hoop 报告：" + failure };
        if (HoopJson.Present(frame, "done"))
        {
            s = s with { Busy = false };
            if (HoopJson.Text(frame, "text") is { } finalText)
                s = s with { LiveText = finalText };
        }
        return s;
    }

    public static HoopCodeState Event(HoopCodeState state, JsonElement value)
    {
        // A missing or unlisted type falls to default and leaves the state unchanged.
        switch (HoopJson.Text(value, "type"))
        {
            case "turn.start":
                // Opens a new transcript block with the prompt and resets TurnHasText, so Item may
                // append message text until a streamed text event arrives.
                return state with
                {
                    TurnHasText = false,
                    LiveText =
                        state.LiveText + "\n\n你：" + HoopJson.Text(value, "prompt") + "\n\nHoop：\n",
                };
            case "text":
                // Setting TurnHasText stops Item from also appending whole assistant message items
                // for this turn, so the same reply is not shown twice.
                return state with
                {
                    TurnHasText = true,
                    LiveText = state.LiveText + (HoopJson.Text(value, "delta") ?? string.Empty),
                };
            case "item":
                return Item(state, value);
            // An approval event without an itemId string matches no later case and reaches default
            // unchanged.
            case "approval" when HoopJson.Text(value, "itemId") is { } approved:
                return state with { Approvals = Without(state.Approvals, approved) };
            case "error":
                return state with
                {
                    Notice = "工作需要处理："
                        + (HoopJson.Text(value, "message") ?? "请在 Hoop Web 查看详情。"),
                };
            case "turn.end":
                return state with { Busy = false };
            case "owner-decision.required":
                // Checking ApprovalIds skips a request whose id is already listed, so a replayed
                // request adds no second entry.
                if (
                    HoopJson.Text(value, "itemId") is { } id
                    && !state.ApprovalIds.Contains(id)
                )
                    return state with { Approvals = [.. state.Approvals, Pending(value, id)] };
                return state;
            case "owner-decision.resolved":
                if (HoopJson.Text(value, "itemId") is { } resolved)
                    return state with { Approvals = Without(state.Approvals, resolved) };
                return state;
            case "turn.finished":
                // Finishing a turn drops every approval. Only a failed status changes the notice,
                // using error, then reason, then a fixed fallback; any other status keeps the
                // previous notice.
                return state with
                {
                    Busy = false,
                    Approvals = [],
                    Notice =
                        HoopJson.Text(value, "status") == "failed"
                            ? "工作没有完成："
                                + (HoopJson.Text(value, "error")
                                    ?? HoopJson.Text(value, "reason")
                                    ?? "Hoop for Terminal 没有说明原因。")
                            : state.Notice,
                };
            default:
                return state;
        }
    }

    /// <summary>
    /// Applies one item event; an event without an item object leaves the state unchanged.
    /// Assistant message text is appended only while no text event has been seen this turn. A
    /// tool_result removes the approval whose id equals its callId. An item with an id is re-added
    /// to Approvals if its state is pending and removed otherwise.
    /// </summary>
    private static HoopCodeState Item(HoopCodeState state, JsonElement value)
    {
        if (HoopJson.Object(value, "item") is not { } item)
            return state;
        var result = state;
        if (
            HoopJson.Text(item, "kind") == "message"
            && HoopJson.Text(item, "role") != "user"
            && !result.TurnHasText
        )
            result = result with { LiveText = result.LiveText + ItemText(item) };
        if (HoopJson.Text(item, "kind") == "tool_result" && HoopJson.Text(item, "callId") is { } call)
            result = result with { Approvals = Without(result.Approvals, call) };
        if (HoopJson.Text(item, "id") is { } itemId)
        {
            if (HoopJson.Text(item, "state") == "pending")
                result = result with { Approvals = [.. Without(result.Approvals, itemId), item] };
            else
                result = result with { Approvals = Without(result.Approvals, itemId) };
        }
        return result;
    }

    /// <summary>
    /// Uses content directly when HoopJson.Text yields a string for it; otherwise joins the text of
    /// content parts whose type is text, skipping parts that have none.
    /// </summary>
    private static string ItemText(JsonElement item) =>
        HoopJson.Text(item, "content")
        ?? string.Concat(
            HoopJson
                .Array(item, "content")
                .Where(piece => HoopJson.Text(piece, "type") == "text")
                .Select(piece => HoopJson.Text(piece, "text"))
                .Where(text => text is not null)
        );

    /// <summary>
    /// Builds a pending tool_call element shaped like an item, so Without and Item can match it by
    /// id. Risk is copied as raw JSON when present. The root is cloned so the result stands apart
    /// from the parsed document.
    /// </summary>
    private static JsonElement Pending(JsonElement asked, string id)
    {
        var json = new JsonObject
        {
            ["id"] = id,
            ["kind"] = "tool_call",
            ["state"] = "pending",
            ["tool"] = HoopJson.Text(asked, "tool"),
            ["reason"] = HoopJson.Text(asked, "reason"),
            ["risk"] =
                asked.TryGetProperty("risk", out var risk)
                    ? JsonNode.Parse(risk.GetRawText())
                    : null,
        }.ToJsonString();
        return JsonDocument.Parse(json).RootElement.Clone();
    }

    private static IReadOnlyList<JsonElement> Without(
        IReadOnlyList<JsonElement> approvals,
        string id
    )
    {
        // Builds a new list, so the caller's approvals list is never changed.
        var list = new List<JsonElement>();
        list.AddRange(approvals.Where(item => HoopJson.Text(item, "id") != id));
        return list;
    }
}
