/*
 * Holds fixed palettes for three named themes, each made of seventeen six-digit hex colour strings
 * without a leading # and passed positionally to HoopWebTheme.
 */
namespace HoopCore;

/// <summary>Maps a theme name to its colours; an unknown name falls back to white.</summary>
static class HoopThemeProjection
{
    /// <summary>
    /// Matching is case-sensitive, so "Black" gets the white palette, and the fallback recurses
    /// only once, into the white arm.
    /// </summary>
    internal static HoopWebTheme Get(string name) => name switch
    {
        "white" => new("F3F0E8", "FAF8F5", "E7E4DC", "24211D", "67645E", "2D5478",
            "2D5F8A", "42682B", "934A3F", "815608",
            "7B7872", "2D5478", "2D5478", "2D5F8A", "CED6DB", "E4E7E8", "FAF8F5"),
        "yellow" => new("F3D27A", "FBECC1", "E8C875", "2A261A", "6C5E3A", "315AA8",
            "0047A8", "005A12", "9B1115", "813700",
            "7F6F44", "315AA8", "315AA8", "0047A8", "CFB469", "E5DDC1", "FBECC1"),
        "black" => new("0C0D10", "191B1F", "121417", "D9D6CE", "878582", "F0A35E",
            "7AB4F0", "7CC88A", "F0857D", "E6C170",
            "71706E", "F0A35E", "F0A35E", "7AB4F0", "3E332D", "2B2726", "191B1F"),
        _ => Get("white"),
    };
}
