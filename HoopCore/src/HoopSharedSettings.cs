/*
 * Holds the whitelists for shared settings and permission levels, reads values from a settings
 * JsonObject by dotted path, and builds permission patches that contain only changed, whitelisted
 * choices.
 */
using System.Text.Json.Nodes;

namespace HoopCore;

public static class HoopSharedSettings
{
    /// <summary>选项路径的合法值。</summary>
    private static readonly Dictionary<string, string[]> Choices = new(StringComparer.Ordinal)
    {
        ["lang"] = ["zh-CN", "en", "ar"],
        ["theme"] = ["system", "light", "dark", "auto", "white", "yellow", "black"],
        ["home.mode"] = ["classic", "chat"],
        ["desktop.trayOnLogout"] = ["keep", "clear"],
        ["desktop.wallpaper"] = ["amber", "plain", "ink", "custom"],
        ["notify.quiet"] = ["", "22-07", "23-08", "00-08"]
    };

    /// <summary>
    /// Dotted setting paths whose values are booleans.
    /// </summary>
    private static readonly HashSet<string> Booleans =
    [
        "privacy.localBrainForPrivate", "memory.auto", "appearance.reduceMotion", "appearance.reduceTransparency",
        "notify.routine", "notify.calendar", "notify.backup", "notify.update", "desktop.multiWindow"
    ];

    /// <summary>按点分路径取值；路径不存在返回 null，不抛异常。</summary>
    public static JsonNode? Get(JsonObject config, string path)
    {
        JsonNode? node = config;
        // A path such as "notify.quiet" is split at dots; once a segment is missing or its parent
        // is not an object the node becomes null and stays null.
        foreach (var key in path.Split('.')) node = (node as JsonObject)?[key];
        return node;
    }

    /// <summary>
    /// 各权限分组可选的档位。
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> Permissions { get; } = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["mail"] = ["read", "draft", "send"],
        ["sms"] = ["off", "receive", "send"],
        ["money"] = ["off", "view", "ask", "auto"],
        ["trade"] = ["off", "view", "suggest", "auto"],
        ["files"] = ["read", "write"],
        ["contacts"] = ["read", "write"],
        ["browser"] = ["off", "read", "act"],
        ["desktop"] = ["off", "ask", "auto"],
        ["code"] = ["off", "ask", "auto"]
    };

    /// <summary>
    /// 只收录与当前值不同的选择；分组或档位不在白名单内时抛出异常。
    /// </summary>
    public static JsonObject PermissionPatch(JsonObject current, IReadOnlyDictionary<string, string> selections)
    {
        var patch = new JsonObject();
        foreach (var (group, mode) in selections)
        {
            // An unknown group throws before any comparison, so one bad entry aborts the whole
            // patch.
            if (!Permissions.TryGetValue(group, out var allowed)) throw new ArgumentException("权限项不受支持。");
            // A choice equal to the current value is skipped, e.g. current mail "read" with
            // selection "read" adds nothing to the patch.
            if (HoopWorkspaceApi.Text(current, group, "") == mode) continue;
            if (!allowed.Contains(mode)) throw new ArgumentException("权限项不受支持。");
            patch[group] = mode;
        }
        return patch;
    }
}
