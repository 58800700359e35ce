using System.Text.Json;

namespace HoopCore;

/// <summary>One selected computer's conversation page. <c>More</c> means another older page exists.</summary>
public sealed record HoopHistory(
    string Conv, IReadOnlyList<HoopMessage> Messages, bool More, bool Busy) {
    /// <summary>Parses retained history without excluding newer protocol fields.</summary>
    public static HoopHistory FromJson(JsonElement value) => new(
        HoopJson.Text(value, "conv") ?? string.Empty,
        [.. HoopJson.Array(value, "messages").Select(HoopMessage.FromJson)],
        HoopJson.Flag(value, "more"), HoopJson.Flag(value, "busy"));
}
