/*
 * Turns the lines of an SSE body into JSON object frames. Frame accepts only lines starting with
 * the exact, case-sensitive data prefix whose payload parses to an object, and returns a clone
 * because the parsed document is disposed. Frames keeps the successful frames in input order.
 */
using System.Text.Json;
namespace HoopCore;

/// 单次 GET 返回的 SSE 正文；只取 data: 行中的 JSON 对象，其他行或无效内容一律忽略。
public static class HoopSseReader
{
    public const string DataPrefix = "data: ";

    public static JsonElement? Frame(string line)
    {
        if (!line.StartsWith(DataPrefix, StringComparison.Ordinal))
            return null;
        try
        {
            using var document = JsonDocument.Parse(line[DataPrefix.Length..]);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IReadOnlyList<JsonElement> Frames(IEnumerable<string> lines)
    {
        var list = new List<JsonElement>();
        foreach (var line in lines)
            if (Frame(line) is { } frame)
                list.Add(frame);
        return list;
    }
}
