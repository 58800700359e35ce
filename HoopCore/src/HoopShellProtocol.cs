/*
 * Checks one host-shell request line before use: TryParse caps its UTF-8 size, deserializes it
 * through the source-generated context into HoopShellRequest, then requires Valid id, capability
 * and method and an args that is absent or an object.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HoopCore;

public sealed class HoopShellRequest
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("capability")] public string? Capability { get; set; }
    [JsonPropertyName("method")] public string? Method { get; set; }
    [JsonPropertyName("args")] public JsonElement? Args { get; set; }
}

/// <summary>
/// 宿主壳请求行的校验：UTF-8 长度不超过 32 KB，args 若存在必须是对象，
/// id、能力与方法名只许字母、数字与 . : _ -，且不超过 80 个字符。
/// </summary>
public static class HoopShellProtocol
{
    public static bool TryParse(string json, out HoopShellRequest? request)
    {
        request = null;
        // Byte count, not char count, bounds the line: 32768 bytes may be far fewer characters
        // when non-ASCII text is used.
        if (Encoding.UTF8.GetByteCount(json) > 32768) return false;
        try
        {
            request = JsonSerializer.Deserialize(json, HoopShellJsonContext.Default.HoopShellRequest);
        }
        catch (JsonException)
        {
            return false;
        }
        // On a false result here, request stays set to the parsed object, so callers should rely
        // on the return value rather than on request being null.
        return request is not null
               && Valid(request.Id) && Valid(request.Capability) && Valid(request.Method)
               && request.Args is not { ValueKind: not JsonValueKind.Object };
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters such as "é", while whitespace-only or
    /// 81-character values fail.
    /// </summary>
    public static bool Valid(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && value.Length <= 80
           && value.All(ch => char.IsLetterOrDigit(ch) || ch is '.' or ':' or '_' or '-');
}

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[System.Text.Json.Serialization.JsonSerializable(typeof(HoopShellRequest))]
internal partial class HoopShellJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
