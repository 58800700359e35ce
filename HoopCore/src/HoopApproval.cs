/*
 * Turns a pending approval JSON item into a Chinese prompt title and a detail text. The action
 * name falls back through the tool, name and title fields. The detail joins one clipped input
 * value with the risk labels.
 */
using System.Text.Json;

namespace HoopCore;

public static class HoopApproval
{
    static readonly string[] Inputs = ["command", "cmd", "path", "file", "url", "target", "query"];

    public static (string title, string detail) Describe(JsonElement item)
    {
        var action = HoopJson.Text(item, "tool") ?? HoopJson.Text(item, "name") ?? HoopJson.Text(item, "title") ?? "一个操作";
        var lines = new List<string>();
        if (HoopJson.Object(item, "input") is { } input) {
            // Inputs is scanned in order and only the first non-blank value is kept, so a command
            // wins over a path or URL.
            foreach (var key in Inputs) {
                var value = HoopJson.Text(input, key);
                if (value is not null && value.Trim().Length > 0) {
                    lines.Add(Clip(value.Trim(), 600));
                    break;
                }
            }
        }
        var risk = HoopJson.Strings(item, "risk").ToList();
        if (risk.Count == 0 && HoopJson.Text(item, "risk") is { } text) {
            risk.Add(text);
        }
        if (risk.Count == 0 && HoopJson.Text(item, "reason") is { } reason) {
            risk.Add(reason);
        }
        if (risk.Count > 0) {
            lines.Add("类型：" + string.Join("、", risk));
        }
        return ("允许 Hoop for Terminal 使用 " + action + " 吗？", string.Join("\n", lines));
    }

    static string Clip(string value, int limit) => value.Length <= limit ? value : value[..limit] + "…";
}
