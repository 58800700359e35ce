/*
 * Turns model output into one checked network action. Candidate finds the first hoop-network
 * fence, and Decode builds the record from its JSON body. Candidate then rejects the action unless
 * the request id matches, the command is listed, the payload keys exactly match Required, no value
 * is empty, and identifier commands carry a GUID. Instructions emits the prompt, and its example
 * block must keep this fence and JSON shape.
 */
using System.Text.Json;

namespace HoopCore;

/// <summary>模型只能提议可分类、可确认的 Hoop 网络工具动作。</summary>
public sealed record HoopNetworkAgentAction(string RequestId, string Command, IReadOnlyDictionary<string, string> Payload)
{
    /// <summary>
    /// The fence ends with a newline, so nothing may follow the language tag on the opening line.
    /// </summary>
    public const string Fence = "```hoop-network\n";
    public static readonly IReadOnlySet<string> Commands = new HashSet<string>(["inspect", "profiles", "diagnose", "verify",
        "select", "rename", "remove", "edit", "connect", "disconnect", "import-hoop", "import"], StringComparer.Ordinal);
    private static readonly string[] PayloadKeys = ["id", "name", "content"];
    private static readonly string[] NeedIdentifier = ["select", "rename", "remove", "edit", "connect"];

    /// <summary>只解析第一个完整且格式严格的围栏；网络/本机动作已去掉所有 shell/file/url 访问能力。</summary>
    public static HoopNetworkAgentAction? Candidate(string text, string requestId)
    {
        // The limit counts UTF-8 bytes, not chars, so non-ASCII text reaches it sooner.
        if (text == null || System.Text.Encoding.UTF8.GetByteCount(text) > 128_000) return null;
        // Normalizing first lets CRLF output match the newline inside Fence.
        text = text.ReplaceLineEndings("\n");
        var start = text.IndexOf(Fence, StringComparison.Ordinal);
        if (start < 0) return null;
        start += Fence.Length;
        // The body ends at the first closing triple backtick, and an unclosed fence is rejected.
        var end = text.IndexOf("```", start, StringComparison.Ordinal);
        if (end < 0) return null;
        if (Decode(text[start..end]) is not { } action) return null;
        if (action.RequestId != requestId || !Commands.Contains(action.Command)) return null;
        if (action.Payload.Keys.Any(key => !PayloadKeys.Contains(key))) return null;
        var required = Required(action.Command);
        // The keys must equal the required set exactly, not just include it. For rename, {id,name}
        // passes while {id} fails, and inspect needs an empty payload.
        if (!action.Payload.Keys.Order(StringComparer.Ordinal).SequenceEqual(required.Order(StringComparer.Ordinal))) return null;
        if (action.Payload.Values.Any(String.IsNullOrEmpty)) return null;
        // Format D is 32 hex digits in hyphenated 8-4-4-4-12 groups, so braces or bare digits
        // fail.
        if (NeedIdentifier.Contains(action.Command)
            && (!action.Payload.TryGetValue("id", out var raw)
                || !Guid.TryParseExact(raw, "D", out _)))
            return null;
        return action;
    }

    public static IReadOnlyList<string> Required(string command) => command switch
    {
        "select" or "remove" or "connect" => ["id"],
        "rename" => ["id", "name"],
        "edit" => ["id", "content"],
        "import" => ["content"],
        _ => [],
    };

    /// <summary>
    /// In this triple-dollar raw string only the triple-brace holes interpolate, so the single
    /// braces in the JSON example stay literal.
    /// </summary>
    public static string Instructions(string requestId, string profiles) => $$$"""
[本机 Hoop 网络工具：你可以提出一个具体操作，由本机确认执行。不要声称已执行。
当前配置列表（仅名称与ID，无密码）：{{{profiles}}}
可用command：inspect状态、profiles列表、diagnose诊断、verify联网检查、select选择、rename改名、remove删除、edit替换配置、connect连接、disconnect断开、import-hoop读取已登录Hoop的配置、import导入用户提供的内容。
修改现有配置或连接必须使用列表里的id。rename用name；edit/import用content，只接受用户提供的HY2链接或JSON，不能编造密码。首次配置优先import-hoop，不请求用户泄露订阅令牌。诊断后的修复必须说明具体改动，不执行笼统的optimize或任意shell。
输出简短说明和一个完整代码块：
```hoop-network
{"requestID":"{{{requestId}}}","command":"inspect","payload":{}}
```
]
""".ReplaceLineEndings("\n");

    private static HoopNetworkAgentAction? Decode(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || HoopJson.Text(root, "requestID") is not { } request
                || HoopJson.Text(root, "command") is not { } name
                || HoopJson.Object(root, "payload") is not { } fields) return null;
            var payload = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in fields.EnumerateObject())
            {
                if (pair.Value.ValueKind != JsonValueKind.String) return null;
                // A repeated key overwrites the earlier value, so the last occurrence wins.
                payload[pair.Name] = pair.Value.GetString()!;
            }
            return new HoopNetworkAgentAction(request, name, payload);
        }
        catch (JsonException) { return null; }
    }
}
