/*
 * Implements the JSON control protocol. Requests arrive as UTF-8 JSON bytes and are parsed into a
 * ControlRequest, reading only id, name and content. Results are built as ControlResponse records
 * and written back as one JSON object per line. Failures are signalled by ControlException, whose
 * kind picks a fixed user-facing message. ExitCode turns a response's Ok flag into a process exit
 * status.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopConnect.Core;

/// <summary>
/// Null properties are left out of the encoded JSON, so only Ok is always written.
/// </summary>
public sealed record ControlResponse
{
    public required bool Ok { get; init; }
    public string? Error { get; init; }
    public string? Phase { get; init; }
    public bool? CanConnect { get; init; }
    public IReadOnlyList<ControlProfile>? Profiles { get; init; }
    public string? SelectedId { get; init; }
    public bool? NeedsAccess { get; init; }
    public string? Detail { get; init; }
    public bool? VerificationPassed { get; init; }
    public string? SuggestedName { get; init; }
    public string? Name { get; init; }
    public string? ProtocolName { get; init; }
    public string? Server { get; init; }
    public int? ServerPort { get; init; }
    public bool? AutoStart { get; init; }
    public string? ProblemCode { get; init; }
    public double? ConnectionStartedAt { get; init; }
    public ulong? Received { get; init; }
    public ulong? Sent { get; init; }
}

public sealed class ControlException : Exception
{
    public ControlErrorKind Kind { get; }

    /// <summary>
    /// The message is chosen from the kind. Any kind not listed, such as InvalidRequest, gets the
    /// generic invalid-request message.
    /// </summary>
    public ControlException(ControlErrorKind kind) : base(kind switch
    {
        ControlErrorKind.NoProfile => "还没有可用的连接配置。请先导入配置。",
        ControlErrorKind.SelectionChanged => "所选配置已变化。请重新选择后再连接。",
        ControlErrorKind.UnsupportedImport => "只支持 hy2:// 或 hysteria2:// 链接和 JSON 配置。",
        ControlErrorKind.ServiceUnavailable => "Hoop Connect 服务不可用。请重新检查状态。",
        ControlErrorKind.InstallFailed => "Hoop Connect 服务安装失败。原网络设置没有改动。",
        ControlErrorKind.ResourcesMissing => "Hoop Connect 缺少运行所需的文件。请重新安装 Hoop。",
        ControlErrorKind.RuntimeFailed => "Hoop Connect 运行失败。请重新检查状态。",
        ControlErrorKind.AutoStartUnavailable => "这台电脑不支持开机自动连接。",
        ControlErrorKind.AutoStartFailed => "开机自动连接设置失败。",
        _ => "请求无效。请重新打开 Hoop 后再试。"
    })
    {
        Kind = kind;
    }
}

public static class ControlProtocol
{
    /// <summary>
    /// A request longer than this many bytes is rejected with InvalidRequest before any parsing is
    /// attempted.
    /// </summary>
    public const int MaxRequestBytes = 2_000_000;

    public static readonly IReadOnlyList<string> Commands =
        [
        "inspect", "diagnose", "auto-start", "set-auto-start", "auto-connect", "profiles",
        "authorize", "preview-import", "select", "import", "edit", "rename", "remove",
        "connect", "disconnect", "verify", "throughput"
        ];

    private static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static ControlRequest ParseRequest(byte[] input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (input.Length > MaxRequestBytes) throw new ControlException(ControlErrorKind.InvalidRequest);
        // An empty body is not an error. It yields a request with every field unset.
        if (input.Length == 0) return new ControlRequest();

        JsonNode? node;
        try { node = JsonNode.Parse(input); } catch (JsonException) { throw new ControlException(ControlErrorKind.InvalidRequest); }
        if (node is not JsonObject root) throw new ControlException(ControlErrorKind.InvalidRequest);
        // Only id, name and content are checked, and other keys are ignored. An explicit JSON null
        // for a known key is accepted and reads as null. Any other value for a known key must give
        // non-null text from Node.Text, or the request is rejected.
        foreach (var pair in root)
        {
            var known = pair.Key is "id" or "name" or "content";
            if (known && pair.Value is not null && Node.Text(pair.Value) is null)
                throw new ControlException(ControlErrorKind.InvalidRequest);
        }
        return new ControlRequest { Id = Node.Text(root["id"]), Name = Node.Text(root["name"]), Content = Node.Text(root["content"]) };
    }

    public static string Encode(ControlResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        var root = new JsonObject { ["ok"] = response.Ok };
        Put(root, "error", response.Error);
        Put(root, "phase", response.Phase);
        Put(root, "canConnect", response.CanConnect);
        if (response.Profiles is not null)
        {
            var profiles = new JsonArray();
            foreach (var profile in response.Profiles)
                profiles.Add(new JsonObject { ["id"] = profile.Id, ["name"] = profile.Name });
            root["profiles"] = profiles;
        }
        // The wire key is selectedID with a capital ID, which differs from the casing of the
        // property name.
        Put(root, "selectedID", response.SelectedId);
        Put(root, "needsAccess", response.NeedsAccess);
        Put(root, "detail", response.Detail);
        Put(root, "verificationPassed", response.VerificationPassed);
        Put(root, "suggestedName", response.SuggestedName);
        Put(root, "name", response.Name);
        Put(root, "protocolName", response.ProtocolName);
        Put(root, "server", response.Server);
        Put(root, "serverPort", response.ServerPort);
        Put(root, "autoStart", response.AutoStart);
        Put(root, "problemCode", response.ProblemCode);
        // Doubles and unsigned longs have no Put overload, so they are added directly and only
        // when present.
        if (response.ConnectionStartedAt is { } start) root["connectionStartedAt"] = start;
        if (response.Received is { } rx) root["received"] = rx;
        if (response.Sent is { } tx) root["sent"] = tx;
        return root.ToJsonString(WriteOptions);
    }

    public static int ExitCode(ControlResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // An Ok response gives exit code 0, and any failure gives 1.
        return response.Ok ? 0 : 1;
    }

    /// <summary>
    /// This is a fixed JSON literal, so producing it needs no serialization.
    /// </summary>
    public static string EncodingFailure => """{"ok":false,"error":"结果编码失败"}""";
    /// <summary>
    /// Each response becomes one UTF-8 line, for example {"ok":true} followed by a newline.
    /// </summary>
    public static byte[] Line(ControlResponse response) => System.Text.Encoding.UTF8.GetBytes(Encode(response) + "\n");
    /// <summary>
    /// Each Put overload skips null, so an absent value leaves no key in the output at all.
    /// </summary>
    private static void Put(JsonObject root, string key, string? value) { if (value is not null) root[key] = value; }
    private static void Put(JsonObject root, string key, bool? value) { if (value is not null) root[key] = value.Value; }
    private static void Put(JsonObject root, string key, int? value) { if (value is not null) root[key] = value.Value; }
}
