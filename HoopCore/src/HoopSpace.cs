/*
 * Defines a workbench made of note sections and action sections, and converts it to and from JSON
 * with strict validation. Decode parses the bytes, builds sections and actions through their
 * FromJson factories and then calls Validated, so every decoded value has passed the id,
 * uniqueness, length, count and size rules. Encoded validates the space before writing indented
 * UTF-8 and then checks the byte limit again. Candidate pulls a space out of a markdown reply that
 * is exactly one hoop-space fenced block and returns null on any failure. GenerationPrompt builds
 * the request text that asks for such a reply.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>A complete, serializable workbench definition.</summary>
public sealed record HoopSpace(
    string Id,
    string Title,
    string Summary,
    IReadOnlyList<HoopSpaceSection> Sections,
    int SchemaVersion = 1)
{
    /// <summary>
    /// Byte cap of 64 KiB, checked against the raw input in Decode, the compact JSON in Validated
    /// and the indented output in Encoded.
    /// </summary>
    public const int Limit = 65_536;
    public const string Fence = "```hoop-space";

    /// <summary>
    /// Every call makes fresh GUIDs, so two starters never share ids; the actions take Modes[0]
    /// ("chat") and Modes[2] ("auto").
    /// </summary>
    public static HoopSpace Starter() => new(Guid.NewGuid().ToString(), "我的工作室", "把想法变成可以继续的工作。", [
        HoopSpaceSection.NoteSection(Guid.NewGuid().ToString(), "方向", "在这里整理目标、资料和下一步。"),
        HoopSpaceSection.ActionsSection(Guid.NewGuid().ToString(), "开始工作", [
            new HoopSpaceAction(Guid.NewGuid().ToString(), "整理今天的计划", "根据我们的已有工作，整理今天最值得完成的三件事，并说明下一步。", HoopSpaceAction.Modes[0]),
            new HoopSpaceAction(Guid.NewGuid().ToString(), "把想法做成工具", "与我明确要解决的问题，然后创建一个可用的小工具。", HoopSpaceAction.Modes[2])])
    ]);

    /// <summary>
    /// Properties go in by insertion order, so the same record always serializes to the same text.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["schemaVersion"] = SchemaVersion,
        ["sections"] = new JsonArray(Sections.Select(section => section.ToJson()).ToArray()),
        ["summary"] = Summary,
        ["title"] = Title
    };
    /// <summary>
    /// Returns this same instance when every rule passes, otherwise throws on the first broken
    /// rule; lengths count text elements, so an emoji made of two UTF-16 units counts as one.
    /// </summary>
    public HoopSpace Validated()
    {
        if (SchemaVersion != 1) throw new HoopSpaceException("schemaVersion必须为1");
        if (!Identifier(Id)) throw new HoopSpaceException("space id无效");
        Check(Title, "标题", 80);
        Check(Summary, "摘要", 400, nonempty: false);
        if (Sections.Count is < 1 or > 8) throw new HoopSpaceException("section数量必须为1到8");
        // Section ids and action ids use separate sets, so a section may share an id with an
        // action, but no two sections and no two actions anywhere in the space may repeat.
        var sections = new HashSet<string>(StringComparer.Ordinal);
        var actions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in Sections)
        {
            if (!Identifier(section.Id) || !sections.Add(section.Id)) throw new HoopSpaceException("section id重复或无效");
            Check(section.Title, "section标题", 80);
            // Any Kind other than Note takes the actions branch; FromJson only ever produces the
            // two known kinds.
            if (section.Kind == HoopSpaceSection.Note)
            {
                if (section.Text is null || section.Actions is not null) throw new HoopSpaceException("note section字段不匹配");
                Check(section.Text, "note文本", 6_000);
                continue;
            }
            if (section.Text is not null || section.Actions is null || section.Actions.Count is < 1 or > 8)
                throw new HoopSpaceException("actions section字段或数量无效");
            foreach (var action in section.Actions)
            {
                if (!Identifier(action.Id) || !actions.Add(action.Id)) throw new HoopSpaceException("action id重复或无效");
                Check(action.Title, "action标题", 80);
                Check(action.Prompt, "action prompt", 4_000);
            }
        }
        if (Encoding.UTF8.GetByteCount(ToJson().ToJsonString(Compact)) > Limit) throw new HoopSpaceException("JSON超过64KiB");
        return this;
    }
    public static HoopSpace Decode(byte[] data)
    {
        // Rejects oversized input before parsing; Validated later measures the re-serialized form,
        // which can differ in size from this input.
        if (data.Length > Limit) throw new HoopSpaceException("JSON超过64KiB");
        JsonElement root;
        // Clone detaches the root from the document, so it stays usable after the using scope
        // disposes the document.
        try { using var document = JsonDocument.Parse(data); root = document.RootElement.Clone(); }
        catch (JsonException) { throw new HoopSpaceException("不是有效的 JSON"); }
        if (root.ValueKind != JsonValueKind.Object) throw new HoopSpaceException("不是 JSON 对象");
        // A value such as 1.5, or one outside the int range, fails TryGetInt32 here; any other
        // integer passes and Validated rejects it unless it is 1.
        if (!root.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var version))
            throw new HoopSpaceException("schemaVersion必须为1");
        var id = HoopJson.Text(root, "id") ?? throw new HoopSpaceException("space id无效");
        var title = HoopJson.Text(root, "title") ?? throw new HoopSpaceException("标题不能为空");
        var summary = HoopJson.Text(root, "summary") ?? throw new HoopSpaceException("摘要无效");
        // Only the presence and the array type are checked here; the 1 to 8 count is enforced in
        // Validated.
        if (!root.TryGetProperty("sections", out var sections) || sections.ValueKind != JsonValueKind.Array) throw new HoopSpaceException("section数量必须为1到8");
        var space = new HoopSpace(id, title, summary, HoopJson.Array(root, "sections").Select(HoopSpaceSection.FromJson).ToList(), version);
        return space.Validated();
    }
    public static HoopSpace Decode(string json) => Decode(Encoding.UTF8.GetBytes(json));
    public byte[] Encoded()
    {
        // Validated runs first, so an invalid space never gets encoded; indented output is larger
        // than the compact form measured there, which is why the limit is checked again.
        var data = Encoding.UTF8.GetBytes(Validated().ToJson().ToJsonString(Pretty));
        if (data.Length > Limit) throw new HoopSpaceException("JSON超过64KiB");
        return data;
    }
    public static HoopSpace? Candidate(string? markdown)
    {
        // Allows 32 bytes over Limit for the fence lines and the whitespace around the JSON.
        if (markdown is null || Encoding.UTF8.GetByteCount(markdown) > Limit + 32) return null;
        var lines = markdown.Trim().Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        // The trimmed text must be one whole block: "```hoop-space\n{...}\n```" splits into three
        // lines whose first is Fence and last is the closing fence, while any prose before the
        // fence changes lines[0] and yields null.
        if (lines.Count < 3 || lines[0] != Fence || lines[^1] != "```") return null;
        try { return Decode(string.Join("\n", lines[1..^1])); }
        catch (HoopSpaceException) { return null; }
    }
    public static string GenerationPrompt(string request, HoopSpace? existing = null)
    {
        // When an existing space is given, its indented JSON is appended so the reply can keep the
        // same id.
        var context = existing is null ? string.Empty : "\nExisting Space JSON (保留这个 id，仅修改需要的字段)：\n" + existing.ToJson().ToJsonString(Pretty);
        return "为主人创建一个 Hoop Space。请求：" + request + context + "\n只输出一个完整的 hoop-space fenced JSON 区块，不要输出解释或 HTML。schemaVersion 必须是 1；顶层字段是 schemaVersion、id、title、summary、sections。所有 id 必须是有效 UUID。sections 只能是 kind=note（text）或 kind=actions（actions 数组）；action 只有 id、title、prompt、mode，mode 只能 chat、code、auto。界面定义不包含 HTML 或可执行脚本字段。actions.prompt 可以描述主人要求的实际工作，由现有对话或代码能力执行；定义界面本身不触发这些操作。新 Space 使用 UUID id；编辑 Existing Space 时必须保留原 id。示例：\n```hoop-space\n{\"schemaVersion\":1,\"id\":\"00000000-0000-0000-0000-000000000001\",\"title\":\"今日工作\",\"summary\":\"\",\"sections\":[{\"id\":\"00000000-0000-0000-0000-000000000002\",\"title\":\"开始\",\"kind\":\"actions\",\"text\":null,\"actions\":[{\"id\":\"00000000-0000-0000-0000-000000000003\",\"title\":\"继续工作\",\"prompt\":\"继续我的工作\",\"mode\":\"auto\"}]}]}\n```";
    }
    /// <summary>
    /// Format "D" accepts only 32 hex digits split by hyphens, with no braces or parentheses.
    /// </summary>
    static bool Identifier(string? value) => Guid.TryParseExact(value, "D", out _);
    static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// With nonempty false, an empty or whitespace-only value passes and only the length limit
    /// applies.
    /// </summary>
    static void Check(string value, string name, int max, bool nonempty = true)
    {
        if (nonempty && value.Trim().Length == 0) throw new HoopSpaceException(name + "不能为空");
        if (new StringInfo(value).LengthInTextElements > max) throw new HoopSpaceException(name + "过长");
    }
}

public sealed record HoopSpaceAction(string Id, string Title, string Prompt, string Mode = "auto")
{
    /// <summary>
    /// Starter picks modes by index, so the order of this array matters.
    /// </summary>
    public static readonly string[] Modes = { "chat", "code", "auto" };
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["mode"] = Mode,
        ["prompt"] = Prompt,
        ["title"] = Title
    };
    /// <summary>
    /// Mode must match one of Modes exactly, with the same case; any field for which HoopJson.Text
    /// yields null throws with that field named.
    /// </summary>
    public static HoopSpaceAction FromJson(JsonElement value) =>
        new(HoopJson.Text(value, "id") ?? throw new HoopSpaceException("action 缺少 id"),
            HoopJson.Text(value, "title") ?? throw new HoopSpaceException("action 缺少 title"),
            HoopJson.Text(value, "prompt") ?? throw new HoopSpaceException("action 缺少 prompt"),
            HoopJson.Text(value, "mode") is { } mode && Modes.Contains(mode) ? mode : throw new HoopSpaceException("action mode 无效"));
}

public sealed record HoopSpaceSection(string Id, string Title, string Kind, string? Text = null, IReadOnlyList<HoopSpaceAction>? Actions = null)
{
    public const string Note = "note";
    public const string ActionsKind = "actions";
    public static HoopSpaceSection NoteSection(string id, string title, string text) => new(id, title, Note, text, null);
    public static HoopSpaceSection ActionsSection(string id, string title, IReadOnlyList<HoopSpaceAction> actions) => new(id, title, ActionsKind, null, actions);
    public JsonObject ToJson()
    {
        var value = new JsonObject();
        // The text key is written only when Text is non-null, so an actions section omits "text"
        // instead of writing null.
        if (Actions is not null) value[ActionsKind] = new JsonArray(Actions.Select(action => action.ToJson()).ToArray());
        value["id"] = Id;
        value["kind"] = Kind;
        if (Text is not null) value["text"] = Text;
        value["title"] = Title;
        return value;
    }
    public static HoopSpaceSection FromJson(JsonElement value)
    {
        var id = HoopJson.Text(value, "id") ?? throw new HoopSpaceException("section 缺少 id");
        var title = HoopJson.Text(value, "title") ?? throw new HoopSpaceException("section 缺少 title");
        var kind = HoopJson.Text(value, "kind");
        if (kind is null || kind is not (Note or ActionsKind)) throw new HoopSpaceException("section kind 无效");
        var text = HoopJson.Text(value, "text");
        IReadOnlyList<HoopSpaceAction>? actions = null;
        // A missing or non-array actions value leaves actions null, which Validated accepts for a
        // note section and rejects for an actions section.
        if (value.TryGetProperty(ActionsKind, out var values) && values.ValueKind == JsonValueKind.Array)
            actions = [.. HoopJson.Array(value, ActionsKind).Select(HoopSpaceAction.FromJson)];
        // Whether kind, text and actions match is not checked here; Validated enforces that
        // pairing.
        return new HoopSpaceSection(id, title, kind, text, actions);
    }
}

/// <summary>
/// Detail carries the same message so callers can show the reason directly.
/// </summary>
public sealed class HoopSpaceException(string detail) : Exception(detail) { public string Detail { get; } = detail; }
