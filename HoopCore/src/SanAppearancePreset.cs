/*
 * Describes a saved custom colour scheme and how it is stored as one JSON file per preset in a
 * fixed remote directory. ReadAllAsync lists that directory and turns every matching file into a
 * validated preset, newest first. ArchiveAsync turns a custom SanAppearance into a new preset and
 * uploads it, unless the given library already holds those colours. Both methods refuse an api
 * whose Origin differs from SanAppearance.Origin. Validate is the shared gate that every preset
 * read or created passes through.
 */
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace HoopCore;

public sealed record SanAppearancePreset(
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("createdAt")] string CreatedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("background")] string Background,
    [property: System.Text.Json.Serialization.JsonPropertyName("accent")] string Accent)
{
    public const string Directory = "Documents/HoopAppearancePresets";

    public SanAppearance Appearance => new SanAppearance(1, "custom", Background, Accent).Validate();

    /// <summary>
    /// Throws on any version other than 1, an Id outside 1–80 letters, digits and hyphens, a blank
    /// Name, a Name over 40 characters, or a CreatedAt that does not parse. It returns a copy whose
    /// colours have been passed through SanAppearance validation.
    /// </summary>
    public SanAppearancePreset Validate()
    {
        if (Version != 1 || !Regex.IsMatch(Id, "^[a-zA-Z0-9-]{1,80}$")
            || string.IsNullOrWhiteSpace(Name) || Name.Length > 40
            || !DateTimeOffset.TryParse(CreatedAt, out _))
            throw new ArgumentException("配色备份格式无效。");
        var appearance = Appearance;
        return this with { Background = appearance.Background, Accent = appearance.Accent };
    }

    public static async Task<IReadOnlyList<SanAppearancePreset>> ReadAllAsync(HoopApi api)
    {
        if (api.Origin != SanAppearance.Origin) throw new ArgumentException("这项配色只用于 san。");
        IReadOnlyList<HoopFileEntry> entries;
        try { entries = await api.ListFilesAsync(Directory); }
        catch (HoopConnectionException error) when (error.Status == 404) { return Array.Empty<SanAppearancePreset>(); }

        var presets = new List<SanAppearancePreset>();
        // Subdirectories and any file whose name is not a valid Id plus ".json" are skipped
        // silently.
        foreach (var entry in entries.Where(e => !e.Dir && Regex.IsMatch(e.Name, @"^[a-zA-Z0-9-]{1,80}\.json$")))
        {
            // A file that fails to parse, lacks a property or fails Validate throws, which aborts
            // the whole read rather than skipping that file.
            using var document = JsonDocument.Parse(await api.GetFileAsync($"{Directory}/{entry.Name}"));
            var root = document.RootElement;
            var preset = new SanAppearancePreset(
                root.GetProperty("version").GetInt32(),
                root.GetProperty("id").GetString()!,
                root.GetProperty("name").GetString()!,
                root.GetProperty("createdAt").GetString()!,
                root.GetProperty("background").GetString()!,
                root.GetProperty("accent").GetString()!).Validate();
            // The file name must match the Id stored inside it, so a copied or renamed file is
            // rejected.
            if (preset.Id + ".json" != entry.Name) throw new ArgumentException("配色备份名称无效。");
            presets.Add(preset);
        }
        // Sorting is by ordinal string comparison. For UTC round-trip timestamps written by
        // ArchiveAsync, this puts the newest first.
        return presets.OrderByDescending(p => p.CreatedAt, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Returns null for non-custom themes. Returns the existing library entry when one already has
    /// the same colours, so repeated archiving does not create duplicates. The caller's library is
    /// not updated with the new preset.
    /// </summary>
    public static async Task<SanAppearancePreset?> ArchiveAsync(
        HoopApi api,
        SanAppearance value,
        IReadOnlyList<SanAppearancePreset> library,
        string? name = null)
    {
        if (api.Origin != SanAppearance.Origin) throw new ArgumentException("这项配色只用于 san。");
        value = value.Validate();
        if (value.Theme != "custom") return null;
        // Matching uses the colours after value.Validate(), so they are compared in the same form
        // that stored presets hold.
        var saved = library.FirstOrDefault(p => p.Background == value.Background && p.Accent == value.Accent);
        if (saved is not null) return saved;
        var now = DateTimeOffset.UtcNow;
        name = string.IsNullOrWhiteSpace(name) ? "自定义 " + now.ToLocalTime().ToString("MM-dd HH:mm") : name.Trim();
        var preset = new SanAppearancePreset(
            1,
            now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N"),
            name,
            now.ToString("O"),
            value.Background,
            value.Accent).Validate();
        var document = new System.Text.Json.Nodes.JsonObject
        {
            ["version"] = preset.Version, ["id"] = preset.Id, ["name"] = preset.Name,
            ["createdAt"] = preset.CreatedAt, ["background"] = preset.Background, ["accent"] = preset.Accent
        };
        var response = await api.DataAsync("/api/mind/files/put", "POST", new System.Text.Json.Nodes.JsonObject
        {
            ["dir"] = Directory,
            ["name"] = preset.Id + ".json",
            ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(document.ToJsonString()))
        });
        using var parsed = JsonDocument.Parse(response);
        // Without a truthy "ok" in the reply, the preset is treated as not saved, and the method
        // throws instead of returning it.
        if (!HoopJson.Flag(parsed.RootElement, "ok")) throw new InvalidOperationException("配色备份未保存，请重试。");
        return preset;
    }
}
