/*
 * Immutable state of a code session, holding pending approval items as JSON.
 */
using System.Text.Json;

namespace HoopCore;

public sealed record HoopCodeState
{
    public bool Busy { get; init; }
    public string LiveText { get; init; } = string.Empty;
    public string Notice { get; init; } = string.Empty;
    public IReadOnlyList<JsonElement> Approvals { get; init; } = Array.Empty<JsonElement>();
    public bool TurnHasText { get; init; }

    public static HoopCodeState Empty { get; } = new();

    /// <summary>
    /// An approval without a text id maps to an empty string, so the list keeps one entry per
    /// approval.
    /// </summary>
    public IReadOnlyList<string> ApprovalIds =>
        [.. Approvals.Select(item => HoopJson.Text(item, "id") ?? string.Empty)];
}
