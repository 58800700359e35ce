/*
 * Keeps a bounded, whitelisted log of connection events that can be stored as a JSON array and
 * read back. Load parses stored text, passes each item through Sanitize and keeps only the newest
 * Limit entries. Record merges a caller's state snapshot with an event name and time, checks the
 * result with the same Sanitize rules, appends it and trims the oldest entries. Encode writes the
 * current entries back out through each entry's own ToJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HoopConnect.Core;

public sealed class Journal
{
    /// <summary>
    /// Maximum number of entries kept; when exceeded, the oldest are removed first, so loading 40
    /// valid items keeps the last 32.
    /// </summary>
    public const int Limit = 32;
    public static readonly IReadOnlyList<string> Events = new[]
    {
        "boot", "prepared", "engine_started", "health_checked", "stopping",
        "engine_exited", "guard_lost", "resolver_applied", "resolver_restored"
    };
    public static readonly IReadOnlyList<string> Phases =
        new[] { "idle", "prepared", "connecting", "connected", "failed", "disconnected" };

    /// <summary>
    /// Accepts exactly 36 characters drawn from lowercase hex digits and hyphens; hyphen positions
    /// are not checked.
    /// </summary>
    private static readonly Regex AttemptPattern =
        new("^[a-f0-9-]{36}$", RegexOptions.CultureInvariant);

    private readonly List<JournalEntry> _entries = new();
    public IReadOnlyList<JournalEntry> Entries => _entries;

    public static bool IsAttempt(string? value) =>
        value is not null && AttemptPattern.IsMatch(value);

    public static Journal Load(string? json)
    {
        var journal = new Journal();
        // Null or empty input yields an empty journal rather than an error.
        if (string.IsNullOrEmpty(json)) return journal;

        JsonArray? array;
        // Malformed JSON or a root that is not an array also yields an empty journal, while bad
        // items inside a valid array are skipped one by one.
        try { array = JsonNode.Parse(json) as JsonArray; }
        catch (JsonException) { return journal; }
        if (array is null) return journal;

        foreach (var item in array)
        {
            var entry = Sanitize(item);
            if (entry is not null) journal._entries.Add(entry);
        }
        // Trimming happens after filtering, so the newest 32 valid entries survive even when older
        // invalid items were dropped.
        if (journal._entries.Count > Limit)
            journal._entries.RemoveRange(0, journal._entries.Count - Limit);
        return journal;
    }

    public static JournalEntry? Sanitize(JsonNode? value)
    {
        // Event, phase and time are required and must pass the whitelists; optional fields out of
        // range become null instead of rejecting the whole entry.
        if (value is not JsonObject obj) return null;
        var name = Node.Text(obj["event"]);
        var phase = Node.Text(obj["phase"]);
        var time = Node.Int64(obj["time"]);
        if (name is null || phase is null || time is null ||
            !Events.Contains(name) || !Phases.Contains(phase)) return null;

        var attempt = Node.Text(obj["attempt"]);
        var pid = Node.Integer(obj["pid"]);
        var exit = Node.Integer(obj["exit_code"]);
        var signal = Node.Integer(obj["signal"]);
        return new JournalEntry(name, phase, time.Value)
        {
            Attempt = IsAttempt(attempt) ? attempt : null,
            Pid = pid is > 0 ? pid : null,
            ExitCode = exit is >= 0 and <= 255 ? exit : null,
            Signal = signal is >= 1 and <= 64 ? signal : null
        };
    }

    public JournalEntry Record(
        string name,
        JsonObject snapshot,
        long time,
        int? exitCode = null,
        int? signal = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var phase = Node.Text(snapshot["phase"]);
        if (!Events.Contains(name) || phase is null || !Phases.Contains(phase))
            throw new ArgumentException("Event and phase must both be whitelisted.", nameof(name));

        // The snapshot is cloned so the caller's object is not modified; event and time overwrite
        // any keys of the same name from the snapshot.
        var copy = snapshot.DeepClone().AsObject();
        copy["event"] = name;
        copy["time"] = time;
        if (exitCode is not null) copy["exit_code"] = exitCode;
        if (signal is not null) copy["signal"] = signal;

        // Running the merged object through Sanitize makes recorded entries obey the same rules as
        // loaded ones, such as attempt format and pid, exit code and signal ranges.
        var entry = Sanitize(copy) ?? throw new ArgumentException("Unrecordable event.", nameof(name));
        _entries.Add(entry);
        if (_entries.Count > Limit)
            _entries.RemoveRange(0, _entries.Count - Limit);
        return entry;
    }

    public string Encode()
    {
        var array = new JsonArray();
        foreach (var entry in _entries) array.Add(entry.ToJson());
        return array.ToJsonString();
    }
}
