using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HoopCore;

/// <summary>A validated live-view feed with a cursor, bounded history and gap notice.</summary>
public sealed class HoopSessionFeed(string session)
{
    public const int MaximumEvents = 200;
    private readonly Queue<JsonObject> events = new();

    public long Cursor { get; private set; }

    public bool HasGap { get; private set; }

    public IReadOnlyList<JsonObject> Events => events.ToArray();

    /// <summary>
    /// Applies one event: it must belong to this session and carry a cursor
    /// beyond the last; only the most recent events are kept.
    /// </summary>
    public bool Accept(JsonObject item)
    {
        // Events from another session, with no numeric seq, or with seq not above the cursor are
        // ignored, so duplicates and replays are dropped.
        if (HoopWorkspaceApi.Text(item, "sessionId") != session
            || item["seq"] is not JsonValue value || !value.TryGetValue<long>(out var cursor)
            || cursor <= Cursor) return false;
        // A skipped seq, e.g. cursor 5 then 8, sets HasGap; it is never cleared here.
        if (cursor > Cursor + 1) HasGap = true;
        Cursor = cursor;
        // A deep clone is stored so later changes to the caller's object do not alter history.
        events.Enqueue(item.DeepClone().AsObject());
        while (events.Count > MaximumEvents) events.Dequeue();
        return true;
    }

    /// <summary>The read-model route for a session and optional cursor.</summary>
    public static string Route(string id, long? cursor = null)
    {
        // The id is limited to 1 to 64 of these characters before it is placed in the route path.
        if (!Regex.IsMatch(id, @"^[A-Za-z0-9._-]{1,64}$")) throw new ArgumentException("会话标识无效。");
        if (cursor < 0) throw new ArgumentOutOfRangeException(nameof(cursor));
        // Without a cursor this is the snapshot route; with one it is the stream route from that
        // cursor.
        return "/api/mind/session-view/" + HoopApi.Query(id) + (cursor is null ? "" :
            "/stream?cursor=" + cursor.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
