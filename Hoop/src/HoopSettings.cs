using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using HoopCore;

namespace Hoop;

/// <summary>
/// This computer's settings: one flat JSON object in settings.json inside the data folder, which
/// uninstalling keeps. The file is read once and rewritten whole on each change. While ReadOnly
/// (previews, self-checks) changes stay in memory and the file is never written.
/// </summary>
public static class HoopSettings
{
    private static readonly object Gate = new();
    private static JsonObject? values;

    public static bool ReadOnly { get; set; }
    public static string Folder => HoopInstallPaths.Default.DataRoot;
    public static string FilePath => Path.Combine(Folder, "settings.json");

    public static string? Text(string key)
    {
        lock (Gate) return Values()[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    }

    public static void SetText(string key, string value) => Set(key, JsonValue.Create(value));

    /// <summary>A stored number, or fallback when the key is missing or holds no number.</summary>
    public static double Number(string key, double fallback)
    {
        lock (Gate) return Values()[key] is JsonValue value && value.TryGetValue(out double number) ? number : fallback;
    }

    public static void SetNumber(string key, double value) => Set(key, JsonValue.Create(value));

    private static void Set(string key, JsonNode value)
    {
        lock (Gate)
        {
            var all = Values();
            all[key] = value;
            if (ReadOnly) return;
            try
            {
                Directory.CreateDirectory(Folder);
                // Written beside the file and moved over it, so a crash never leaves half a file.
                string temporary = FilePath + ".tmp";
                File.WriteAllText(temporary, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporary, FilePath, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>A missing or unreadable file reads as no settings.</summary>
    private static JsonObject Values()
    {
        if (values is not null) return values;
        try { values = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return values ??= [];
    }
}

/// <summary>Folders the app keeps its own files in, all under the data folder except Downloads.</summary>
public static class HoopPaths
{
    /// <summary>Browser profiles and other state the app keeps between runs.</summary>
    public static string State => Path.Combine(HoopSettings.Folder, "State");

    /// <summary>The user's Downloads folder, where saved files go unless a folder was chosen.</summary>
    public static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>A named cache folder; callers create it when they write.</summary>
    public static string Cache(string name) => Path.Combine(HoopSettings.Folder, "Cache", name);
}
