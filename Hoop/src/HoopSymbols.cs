namespace Hoop;

/// <summary>
/// Maps the symbol names the shell and HoopRail use to code points of the system icon font
/// (Segoe Fluent Icons, falling back to Segoe MDL2 Assets, which share these points).
/// </summary>
public static class HoopSymbols
{
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        // Rail.
        ["house"] = "\uE80F", ["bubble.left"] = "\uE8BD", ["doc"] = "\uE8A5", ["brain"] = "\uEA80",
        ["calendar"] = "\uE787", ["checklist"] = "\uE9D5", ["folder"] = "\uE8B7",
        ["square.grid.2x2"] = "\uE71D", ["globe"] = "\uE774", ["slider.horizontal.3"] = "\uE9E9",
        // Pages and rows.
        ["arrow.clockwise"] = "\uE72C", ["arrow.triangle.2.circlepath"] = "\uE895", ["network"] = "\uE968",
        ["lock.shield"] = "\uEA18", ["checkmark.shield"] = "\uE83D", ["hand.raised"] = "\uE8D7",
        ["desktopcomputer"] = "\uE7F4", ["app"] = "\uECAA", ["doc.text"] = "\uE7C3",
        ["chevron.left.forwardslash.chevron.right"] = "\uE943", ["square.and.arrow.down"] = "\uE896",
        ["square.and.arrow.up"] = "\uE72D", ["chevron.left"] = "\uE76B", ["chevron.right"] = "\uE76C",
        ["chevron.down"] = "\uE70D", ["checkmark"] = "\uE73E", ["checkmark.circle"] = "\uE930",
        ["circle"] = "\uEA3A", ["pause"] = "\uE769", ["play"] = "\uE768", ["plus"] = "\uE710",
        ["textformat"] = "\uE8D2", ["pencil"] = "\uE70F", ["trash"] = "\uE74D", ["macwindow"] = "\uE78B",
        ["keyboard"] = "\uE765", ["circle.lefthalf.filled"] = "\uE790", ["person.crop.circle"] = "\uE77B",
        ["bubble.left.and.text.bubble.right"] = "\uE8F2", ["info.circle"] = "\uE946",
        ["tray.full"] = "\uE8F1", ["gearshape.2"] = "\uE713",
        // Window caption.
        ["minus"] = "\uE921", ["square"] = "\uE922", ["square.on.square"] = "\uE923", ["xmark"] = "\uE8BB",
    };

    public static IEnumerable<string> All => Glyphs.Keys;

    /// <summary>The glyph text for name, or an empty string for an unknown name.</summary>
    public static string Glyph(string name) => Glyphs.GetValueOrDefault(name, string.Empty);

    public static bool Known(string name) => Glyphs.ContainsKey(name);
}
