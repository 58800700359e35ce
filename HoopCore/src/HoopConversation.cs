/*
 * Turns one conversation JSON object into an immutable HoopConversation record. Positional fields
 * carry identity, state and model settings, and init-only properties carry host, location, runner
 * and list marks. The host fields come from a nested host object. The pinned, archived and unread
 * marks go through a local rule that accepts either true or a positive number.
 */
using System.Text.Json;

namespace HoopCore;

public sealed record HoopConversation(
    string Id,
    string Title,
    bool Busy,
    IReadOnlyList<string> Modes,
    JsonElement? Task,
    string? Model,
    string? Effort)
{
    /// <summary>
    /// Case-sensitive membership test, so a mode listed as "Code" does not count.
    /// </summary>
    public bool Code => Modes.Contains("code");
    public string? HostId { get; init; }
    public string? HostKind { get; init; }
    public string? HostName { get; init; }
    public string? Cwd { get; init; }
    public string? Session { get; init; }
    public string? Runner { get; init; }
    public bool Empty { get; init; }
    public bool Pinned { get; init; }
    public bool Archived { get; init; }
    /// <summary>Flagged as unread — not yet looked at.</summary>
    public bool Unread { get; init; }
    public JsonElement? RunnerPreferences { get; init; }

    /// <summary>
    /// A missing id or title becomes an empty string, and the three host properties stay null when
    /// no host object is returned.
    /// </summary>
    public static HoopConversation FromJson(JsonElement value)
    {
        var host = HoopJson.Object(value, "host");
        return new HoopConversation(
            HoopJson.Text(value, "id") ?? string.Empty,
            HoopJson.Text(value, "title") ?? string.Empty,
            HoopJson.Flag(value, "busy"),
            HoopJson.Strings(value, "modes"),
            HoopJson.Object(value, "task"),
            HoopJson.Text(value, "model"),
            HoopJson.Text(value, "effort"))
        {
            HostId = host is { } actual ? HoopJson.Text(actual, "id") : null,
            HostKind = host is { } kind ? HoopJson.Text(kind, "kind") : null,
            HostName = host is { } name ? HoopJson.Text(name, "name") : null,
            Cwd = HoopJson.Text(value, "cwd"),
            Session = HoopJson.Text(value, "session"),
            Runner = HoopRunner.Normalize(HoopJson.Text(value, "runner")),
            Empty = HoopJson.Flag(value, "empty"),
            Pinned = Mark(value, "pinned"),
            Archived = Mark(value, "archived"),
            Unread = Mark(value, "unread"),
            RunnerPreferences = HoopJson.Object(value, "runnerPreferences")
        };
    }

    /// <summary>
    /// True only for JSON true or a number above zero: "pinned": 2 gives true, while 0, -1, false,
    /// "yes" or an absent field give false.
    /// </summary>
    private static bool Mark(JsonElement value, string name) =>
        value.TryGetProperty(name, out var field) && (
            field.ValueKind == JsonValueKind.True ||
            (field.ValueKind == JsonValueKind.Number && field.TryGetDouble(out var number) && number > 0));
}
