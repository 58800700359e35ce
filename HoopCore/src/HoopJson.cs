using System.Text.Json;

namespace HoopCore;

/// <summary>
/// Tolerant readers for one member of a JSON object. A value that is not an object, a missing
/// member or a member of another kind reads as absent (null, false or empty), never as an error.
/// </summary>
public static class HoopJson
{
    static bool Member(JsonElement value, string name, out JsonElement item)
    {
        item = default;
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out item);
    }

    public static string? Text(JsonElement value, string name) =>
        Member(value, name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    /// <summary>True only for a literal true.</summary>
    public static bool Flag(JsonElement value, string name) =>
        Member(value, name, out var item) && item.ValueKind == JsonValueKind.True;

    /// <summary>Null unless the member is a literal true or false.</summary>
    public static bool? OptionalFlag(JsonElement value, string name) =>
        Member(value, name, out var item) && item.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? item.ValueKind == JsonValueKind.True : null;

    public static double? Number(JsonElement value, string name) =>
        Member(value, name, out var item) && item.ValueKind == JsonValueKind.Number ? item.GetDouble() : null;

    public static JsonElement? Object(JsonElement value, string name) =>
        Member(value, name, out var item) && item.ValueKind == JsonValueKind.Object ? item : null;

    /// <summary>The items of an array member; empty when it is missing or not an array.</summary>
    public static IReadOnlyList<JsonElement> Array(JsonElement value, string name) =>
        Member(value, name, out var item) && item.ValueKind == JsonValueKind.Array ? [.. item.EnumerateArray()] : [];

    /// <summary>Whether the member exists with any value other than null.</summary>
    public static bool Present(JsonElement value, string name) =>
        Member(value, name, out var item) && item.ValueKind != JsonValueKind.Null;

    /// <summary>The string items of an array member; other items are skipped.</summary>
    public static IReadOnlyList<string> Strings(JsonElement value, string name) =>
        [.. Array(value, name).Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!)];
}

/// <summary>Crossings between the mutable node model and the read-only element model.</summary>
public static class HoopJsonIO
{
    /// <summary>A detached read-only copy of an object, for the HoopJson readers.</summary>
    public static JsonElement Object(System.Text.Json.Nodes.JsonObject value)
    {
        using var document = JsonDocument.Parse(value.ToJsonString());
        return document.RootElement.Clone();
    }
}
