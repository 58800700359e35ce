using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>
/// The local state file: the bound Hoop address and, per origin, the selected conversation, the
/// drafts, the composer settings and the paths already synced. It lives in the data folder unless
/// a path is given. A file that cannot be read is left as it is: LoadError says why, and every
/// change is refused so that nothing overwrites the original.
/// </summary>
public sealed class HoopLocalState
{
    static readonly JsonSerializerOptions Format =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly string path;
    readonly Dictionary<string, OriginState> origins = new(StringComparer.Ordinal);

    sealed class OriginState
    {
        public string? Selected;
        public readonly Dictionary<string, HoopDraft> Drafts = new(StringComparer.Ordinal);
        public readonly Dictionary<string, HoopComposerSettings> Composer = new(StringComparer.Ordinal);
        public readonly HashSet<string> Synced = new(StringComparer.Ordinal);
    }

    public HoopLocalState() : this(Path.Combine(HoopInstallPaths.Default.DataRoot, "state.json")) { }

    public HoopLocalState(string path)
    {
        this.path = path;
        try { Load(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            Address = null;
            origins.Clear();
            LoadError = error;
        }
    }

    /// <summary>The origin of the bound Hoop, or null before one is bound.</summary>
    public string? Address { get; private set; }
    public Exception? LoadError { get; }

    public void Connect(HoopAddress address) => Change(() => Address = address.Origin);

    public string? Selected(string origin) => Find(origin)?.Selected;
    public void Select(string id, string origin) => Change(() => At(origin).Selected = id);

    /// <summary>The stored draft, or an empty one.</summary>
    public HoopDraft Draft(string origin, string conversation) =>
        Find(origin)?.Drafts.GetValueOrDefault(conversation) ?? HoopDraft.Empty;

    public IReadOnlyList<(string Conversation, HoopDraft Draft)> Drafts(string origin) =>
        [.. (Find(origin)?.Drafts ?? []).Select(pair => (pair.Key, pair.Value))];

    /// <summary>A draft with nothing in it is removed rather than stored.</summary>
    public void SetDraft(HoopDraft draft, string origin, string conversation) => Change(() =>
    {
        if (draft.Text.Length == 0 && draft.Images is not { Count: > 0 } && draft.Delivery == HoopDelivery.Editing
            && draft.PromptId is null && draft.ExecutionText is null)
            At(origin).Drafts.Remove(conversation);
        else At(origin).Drafts[conversation] = draft;
    });

    public void ClearDraft(string origin, string conversation) => Change(() => At(origin).Drafts.Remove(conversation));

    public HoopComposerSettings ComposerSettings(string origin, string conversation) =>
        Find(origin)?.Composer.GetValueOrDefault(conversation) ?? HoopComposerSettings.Default;

    public void SetComposerSettings(HoopComposerSettings settings, string origin, string conversation) =>
        Change(() => At(origin).Composer[conversation] = settings);

    public bool HasComposerSettings(string origin, string conversation) =>
        Find(origin)?.Composer.ContainsKey(conversation) == true;

    public bool IsSynced(string path, string origin) => Find(origin)?.Synced.Contains(path) == true;
    public void MarkSynced(string path, string origin) => Change(() => At(origin).Synced.Add(path));

    OriginState? Find(string origin) => origins.GetValueOrDefault(origin);

    OriginState At(string origin)
    {
        if (!origins.TryGetValue(origin, out var state)) origins[origin] = state = new();
        return state;
    }

    void Change(Action change)
    {
        if (LoadError is not null)
            throw new InvalidOperationException("本机状态文件无法读取，已保留原件。", LoadError);
        change();
        Save();
    }

    void Load()
    {
        if (!File.Exists(path)) return;
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("本机状态文件格式无效");
        Address = HoopJson.Text(root, "address");
        if (HoopJson.Object(root, "origins") is not { } all) return;
        foreach (var origin in all.EnumerateObject())
        {
            var state = At(origin.Name);
            state.Selected = HoopJson.Text(origin.Value, "selected");
            // A draft that does not read back fails the whole file, which is then kept untouched.
            if (HoopJson.Object(origin.Value, "drafts") is { } drafts)
                foreach (var draft in drafts.EnumerateObject()) state.Drafts[draft.Name] = HoopDraft.FromJson(draft.Value);
            // Composer settings of an unknown shape are only discarded.
            if (HoopJson.Object(origin.Value, "composer") is { } composer)
                foreach (var settings in composer.EnumerateObject())
                    try { state.Composer[settings.Name] = HoopComposerSettings.FromJson(settings.Value); }
                    catch (FormatException) { }
            state.Synced.UnionWith(HoopJson.Strings(origin.Value, "synced"));
        }
    }

    void Save()
    {
        var all = new JsonObject();
        foreach (var (origin, state) in origins)
            all[origin] = new JsonObject
            {
                ["selected"] = state.Selected,
                ["drafts"] = new JsonObject(state.Drafts.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value.ToJson()))),
                ["composer"] = new JsonObject(state.Composer.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value.ToJson()))),
                ["synced"] = new JsonArray([.. state.Synced.Select(item => (JsonNode?)item)]),
            };
        var root = new JsonObject { ["version"] = 1, ["address"] = Address, ["origins"] = all };
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Written beside the file and moved over it, so a failed write never leaves half a file.
        File.WriteAllText(full + ".tmp", root.ToJsonString(Format));
        File.Move(full + ".tmp", full, overwrite: true);
    }
}
