/*
 * Holds the navigation rail's sizes, its ordered items (nine top entries plus a settings foot) and
 * small layout and label helpers.
 */
namespace HoopCore;

public readonly record struct HoopRailItem(
    HoopRailSection Section,
    string Symbol,
    string Label
);

public static class HoopRail
{
    /// <summary>
    /// These share units with the sheet and column widths passed to HistoryDocked.
    /// </summary>
    public const double Width = 56, Avatar = 34, IconSize = 18, Cell = 40,
        HistoryWidth = 232, MinimumConversation = 400;
    public static IReadOnlyList<HoopRailItem> Top { get; } =
    [
        new HoopRailItem(HoopRailSection.Overview, "house", "主页"),
        new HoopRailItem(HoopRailSection.Chat, "bubble.left", "对话"),
        new HoopRailItem(HoopRailSection.Files, "doc", "文件"),
        new HoopRailItem(HoopRailSection.Memory, "brain", "记忆"),
        new HoopRailItem(HoopRailSection.Calendar, "calendar", "日历"),
        new HoopRailItem(HoopRailSection.Tasks, "checklist", "任务"),
        new HoopRailItem(HoopRailSection.Spaces, "folder", "空间"),
        new HoopRailItem(HoopRailSection.Apps, "square.grid.2x2", "apps"),
        new HoopRailItem(HoopRailSection.Network, "globe", "网络")
    ];

    public static HoopRailItem Foot { get; } =
        new(HoopRailSection.Settings, "slider.horizontal.3", "设置");

    public static IEnumerable<HoopRailItem> All =>
        Top.Append(Foot);

    /// <summary>
    /// With the default rail of 56 and a column of 232, a sheet of 700 leaves 412 and docks the
    /// history, while a sheet of 680 leaves 392 and does not.
    /// </summary>
    public static bool HistoryDocked(double sheet, double column, double rail = Width) =>
        sheet - rail - column >= MinimumConversation;

    public static bool ShowsHistory(HoopRailSection? section) =>
        section == HoopRailSection.Chat;

    /// <summary>
    /// Null, empty or whitespace gives "H". Otherwise it takes the first UTF-16 unit, or a whole
    /// surrogate pair, and upper-cases it, so "  alice" gives "A".
    /// </summary>
    public static string Initial(string? identity)
    {
        var value = (identity ?? string.Empty).Trim();
        if (value.Length == 0) return "H";
        var length = char.IsHighSurrogate(value[0]) && value.Length > 1 ? 2 : 1;
        return value[..length].ToUpperInvariant();
    }
}
