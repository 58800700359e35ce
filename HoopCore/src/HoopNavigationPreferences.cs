/*
 * Holds a user's sidebar settings (label display, hidden entries, custom labels called notes, and
 * entry order) and moves them to and from a versioned JSON file through the API. Read and
 * ReadAsync parse JSON into the record and pass it through Validate, which drops unknown keys,
 * trims notes and fills in a full order. ToJson validates again before writing. SaveAsync uploads
 * the file, reads it back and compares the JSON, so a save only returns when the stored content
 * matches. The "settings" key can never be hidden and is always placed last.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

public sealed record HoopNavigationPreferences(
    bool ShowLabels,
    IReadOnlyList<string> Hidden,
    IReadOnlyDictionary<string, string> Notes,
    IReadOnlyList<string>? Order = null)
{
    public const string FilePath = "Documents/HoopNavigation.json";
    /// <summary>
    /// Each get builds a new instance with labels shown and nothing hidden. Order is null, so
    /// OrderedKeys falls back to Entries followed by AdditionalEntries.
    /// </summary>
    public static HoopNavigationPreferences Default
    {
        get
        {
            return new HoopNavigationPreferences(
                true,
                Array.Empty<string>(),
                new Dictionary<string, string>(),
                null);
        }
    }
    /// <summary>
    /// Label(section) and Visible(section) look sections up with Single, so each section must
    /// appear here exactly once or those calls throw.
    /// </summary>
    public static readonly (string Key, HoopRailSection Section, string Label)[] Entries =
    [
        ("home", HoopRailSection.Overview, "主页"),
        ("chat", HoopRailSection.Chat, "对话"),
        ("files", HoopRailSection.Files, "文件"),
        ("memory", HoopRailSection.Memory, "记忆"),
        ("calendar", HoopRailSection.Calendar, "日历"),
        ("tasks", HoopRailSection.Tasks, "任务"),
        ("spaces", HoopRailSection.Spaces, "空间"),
        ("apps", HoopRailSection.Apps, "应用"),
        ("network", HoopRailSection.Network, "网络"),
        ("settings", HoopRailSection.Settings, "设置"),
    ];

    public static readonly (string Key, string Label)[] AdditionalEntries =
    [
        ("terminal", "终端"),
        ("browser", "浏览器"),
        ("search", "搜索"),
    ];

    public static IEnumerable<(string Key, string Label)> AllEntries =>
        Entries.Select(e => (e.Key, e.Label)).Concat(AdditionalEntries);

    /// <summary>
    /// A non-empty note overrides the built-in label. An unknown key with no note makes Single
    /// throw.
    /// </summary>
    public string Label(string key) =>
        Notes.TryGetValue(key, out var note) && note.Length > 0
            ? note
            : AllEntries.Single(e => e.Key == key).Label;

    public bool Visible(string key) => key == "settings" || !Hidden.Contains(key);

    /// <summary>
    /// Saved keys come first, then every known key, with unknown keys and duplicates dropped and
    /// settings moved to the end. For example, Order ["files","settings","bogus","home"] yields
    /// files, home, chat, memory, calendar, tasks, spaces, apps, network, terminal, browser,
    /// search, settings.
    /// </summary>
    public IReadOnlyList<string> OrderedKeys => (Order ?? Array.Empty<string>())
        .Concat(AllEntries.Select(e => e.Key))
        .Where(k => k != "settings" && AllEntries.Any(e => e.Key == k))
        .Distinct()
        .Append("settings")
        .ToArray();

    /// <summary>
    /// Additional keys have no match in Entries, so FirstOrDefault returns a tuple with a null Key,
    /// and the Where removes it. Single then requires exactly one matching item in HoopRail.Top.
    /// </summary>
    public IEnumerable<HoopRailItem> OrderedRail => OrderedKeys
        .Select(k => Entries.FirstOrDefault(e => e.Key == k))
        .Where(e => e.Key is not null && e.Section != HoopRailSection.Settings)
        .Select(e => HoopRail.Top.Single(i => i.Section == e.Section));

    public string Label(HoopRailSection section)
    {
        var entry = Entries.Single(e => e.Section == section);
        return Label(entry.Key);
    }

    public bool Visible(HoopRailSection section) =>
        section == HoopRailSection.Settings || !Hidden.Contains(Entries.Single(e => e.Section == section).Key);

    public HoopNavigationPreferences Validate()
    {
        var keys = AllEntries.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
        // Sorting makes equal sets of hidden keys produce the same list, which the read-back
        // comparison in SaveAsync depends on.
        var hidden = Hidden.Where(k => keys.Contains(k) && k != "settings").Distinct().Order().ToArray();
        var notes = new Dictionary<string, string>();
        foreach (var (key, value) in Notes)
        {
            if (!keys.Contains(key)) continue;
            var note = value.Trim();
            // A note that is too long or spans several lines rejects the whole object rather than
            // being dropped. A note that is empty after trimming is simply left out.
            if (note.Length > 24 || note.Any(char.IsControl))
                throw new ArgumentException("备注请使用 24 个字以内的单行文字。");
            if (note.Length > 0) notes[key] = note;
        }
        // OrderedKeys is computed from the current Order, so the result always stores a complete
        // order.
        return this with { Hidden = hidden, Notes = notes, Order = OrderedKeys };
    }

    public JsonObject ToJson()
    {
        // Validating first means ToJson can throw on a bad note. Notes are sorted by key so that
        // repeated output stays identical.
        var value = Validate();
        return new JsonObject
        {
            ["version"] = 1,
            ["showLabels"] = value.ShowLabels,
            ["order"] = new JsonArray(value.OrderedKeys.Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()),
            ["hidden"] = new JsonArray(value.Hidden.Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()),
            ["notes"] = new JsonObject(value.Notes.OrderBy(p => p.Key).Select(p =>
                new KeyValuePair<string, JsonNode?>(p.Key, JsonValue.Create(p.Value))).ToArray()),
        };
    }

    public static HoopNavigationPreferences Read(JsonObject data)
    {
        // A missing version reads as null, which is not 1, so it is rejected as well.
        if (data["version"]?.GetValue<int>() != 1)
            throw new ArgumentException("侧栏设置格式暂不支持，请保留原文件。");
        var notesObject = data["notes"] as JsonObject ?? [];
        // Null note values become empty strings, which Validate then discards.
        var notes = notesObject.ToDictionary(p => p.Key, p => p.Value?.GetValue<string>() ?? "");
        var showLabels = data["showLabels"]?.GetValue<bool>() ?? true;
        var hidden = (data["hidden"] as JsonArray ?? []).Select(v => v?.GetValue<string>() ?? "").ToArray();
        // A missing order stays null, so the default ordering applies.
        var order = (data["order"] as JsonArray)?.Select(v => v?.GetValue<string>() ?? "").ToArray();
        return new HoopNavigationPreferences(showLabels, hidden, notes, order).Validate();
    }

    public static async Task<HoopNavigationPreferences> ReadAsync(HoopApi api, CancellationToken cancellation = default)
    {
        try
        {
            // An empty body or a JSON null throws here instead of falling back to defaults.
            var data = (JsonNode.Parse(
                    await api.DataAsync("/api/mind/files/get?path=" + Uri.EscapeDataString(FilePath), "GET", null, cancellation))
                ?.AsObject()) ?? throw new ArgumentException("侧栏设置为空。");
            return Read(data);
        }
        catch (HoopConnectionException error) when (error.Status == 404)
        {
            // A 404 means nothing has been saved yet. Any other connection status still
            // propagates.
            return Default;
        }
    }

    public async Task SaveAsync(HoopApi api)
    {
        var value = ToJson();
        // The directory and name together match FilePath, and the content is sent as base64 of the
        // UTF-8 JSON.
        var reply = JsonNode.Parse(await api.DataAsync("/api/mind/files/put", "POST", new JsonObject
        {
            ["dir"] = "Documents",
            ["name"] = "HoopNavigation.json",
            ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(value.ToJsonString())),
        }));
        if (reply?["ok"]?.GetValue<bool>() != true)
            throw new InvalidOperationException("侧栏设置未保存，请重试。");
        // Reading back the file and validating it must reproduce exactly the JSON that was sent.
        var refreshed = await ReadAsync(api);
        if (!JsonNode.DeepEquals(value, refreshed.ToJson()))
        {
            throw new InvalidOperationException("侧栏设置回读不一致，请刷新核对。");
        }
    }
};
