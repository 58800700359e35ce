/*
 * Keeps the shared composer settings (agency level, per-machine folders, runner, default runner)
 * as an immutable record. FromConfig and FromJson parse JSON into it, dropping values outside the
 * accepted sets, and ToJson writes it back without unset fields. The static patch builders produce
 * small JsonObjects that With merges into a new record, so changes travel as patches rather than
 * by mutating an instance.
 */
using System.Text.Json.Nodes;

namespace HoopCore;

public sealed record HoopSharedComposer(
    string? Agency,
    IReadOnlyDictionary<string, string> Folders,
    string? Runner,
    string? DefaultRunner = null)
{
    /// <summary>
    /// Name of the built-in runner and also the machine key for the workspace root; RunnerOn falls
    /// back to it and FolderPatch treats it specially.
    /// </summary>
    public const string HoopKey = "hoop";

    public static HoopSharedComposer Empty { get; } = new(null, new Dictionary<string, string>(), null);

    public static HoopSharedComposer FromConfig(System.Text.Json.JsonElement config)
        => HoopJson.Object(config, "composer") is { } configComposer
            ? FromJson(configComposer)
            : Empty;

    /// <summary>
    /// 读取 `composer` 分区；agency 不在白名单上时省略，defaultRunner 不是已知执行器时省略。
    /// </summary>
    public static HoopSharedComposer FromJson(System.Text.Json.JsonElement composer)
    {
        if (composer.ValueKind != System.Text.Json.JsonValueKind.Object) return Empty;
        var agency = HoopJson.Text(composer, "agency");
        // Any agency other than the two exact strings becomes null, so "Full" or "auto" are read
        // as unset.
        var scope = agency is "full" or "ask" ? agency : null;
        var folders = new Dictionary<string, string>(StringComparer.Ordinal);
        if (HoopJson.Object(composer, "folders") is { } rows)
            foreach (var row in rows.EnumerateObject())
                if (row.Value.ValueKind == System.Text.Json.JsonValueKind.String && row.Name.Length > 0) folders[row.Name] = row.Value.GetString()!;
        var runner = HoopRunner.Normalize(HoopJson.Text(composer, "runner"));
        var chosen = runner is { Length: > 0 } ? runner : null;
        var defaultRunner = HoopRunner.Normalize(HoopJson.Text(composer, "defaultRunner"));
        if (!HoopComposerSettings.IsRunner(defaultRunner)) defaultRunner = null;
        return new HoopSharedComposer(scope, folders, chosen, defaultRunner);
    }

    /// <summary>
    /// 值为 null 的字段省略，空 <see cref="Folders"/> 不序列化为 <c>{}</c>。
    /// </summary>
    public JsonObject ToJson()
    {
        var json = new JsonObject();
        if (Agency is not null) json["agency"] = Agency;
        if (Folders.Count > 0)
        {
            var folders = new JsonObject();
            foreach (var (machine, folder) in Folders) folders[machine] = folder;
            json["folders"] = folders;
        }
        if (Runner is not null) json["runner"] = Runner;
        if (DefaultRunner is not null) json["defaultRunner"] = DefaultRunner;
        return json;
    }

    public string? Folder(string machine)
        => machine is not null && Folders.TryGetValue(machine, out var folder) && folder.Length > 0 ? folder : null;

    public string RunnerOn(IEnumerable<string> offered)
    {
        // DefaultRunner takes precedence; e.g. DefaultRunner null and Runner "x" with offered
        // ["x","y"] yields "x", but offered ["y"] yields "hoop".
        var saved = DefaultRunner ?? Runner;
        return saved is { Length: > 0 } && saved != HoopKey && offered.Contains(saved) ? saved : HoopKey;
    }

    /// <summary>
    /// Agency 只有两档；其他值抛出异常。
    /// </summary>
    public static JsonObject AgencyPatch(string agency)
        => agency is "full" or "ask"
            ? new JsonObject { ["agency"] = agency }
            : throw new ArgumentException("agency", nameof(agency));

    public static JsonObject RunnerPatch(string runner)
        => new() { ["runner"] = runner };

    /// <summary>hoop 是工作区根本身，可为空串；其他机器的空文件夹不生成补丁。</summary>
    public static JsonObject? FolderPatch(string machine, string folder)
    {
        if (machine.Length == 0) return null;
        if (machine == HoopKey)
        {
            // For the root, "/docs/" becomes "docs" and "." becomes the empty string; any ".."
            // segment, as in "a/../b", yields no patch.
            folder = folder.Trim('/');
            if (folder == ".") folder = string.Empty;
            if (folder.Split('/').Contains("..")) return null;
        }
        else if (folder.Length == 0) return null;
        return new JsonObject { ["folders"] = new JsonObject { [machine] = folder } };
    }

    /// <summary>patch 中出现的字段覆盖原值，未提及的字段保留原值。</summary>
    public HoopSharedComposer With(JsonObject patch)
    {
        var folders = new Dictionary<string, string>(Folders, StringComparer.Ordinal);
        if (patch["folders"] is JsonObject patchFolders)
            foreach (var (machine, value) in patchFolders)
            {
                // Removing first means a non-string value such as JSON null in the patch deletes
                // the machine's folder instead of keeping the old one.
                folders.Remove(machine);
                if (value is JsonValue text && text.TryGetValue<string>(out var folder)) folders[machine] = folder;
            }
        return new HoopSharedComposer(
            patch["agency"]?.GetValue<string>() ?? Agency,
            folders,
            patch["runner"]?.GetValue<string>() ?? Runner,
            patch["defaultRunner"]?.GetValue<string>() ?? DefaultRunner);
    }
}
