/*
 * Models the san appearance choice: a version, a theme name and two #RRGGBB colours. ReadAsync
 * loads the stored JSON file through the workspace file endpoints and validates it. SaveAsync
 * validates, archives the outgoing and incoming custom colours into the SanAppearancePreset
 * library, then writes the file as base64. Both methods require api.Origin to equal Origin.
 * Palette turns the choice into a HoopWebTheme: built-in themes go to HoopWebTheme.For, and the
 * others get text, link and status colours that reach a contrast ratio of 4.5 against the
 * background.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace HoopCore;

/// <summary>One san appearance.</summary>
public sealed record SanAppearance(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("theme")] string Theme,
    [property: JsonPropertyName("background")] string Background,
    [property: JsonPropertyName("accent")] string Accent)
{
    public const string Origin = "https://san.workspace.example";
    public const string FilePath = "Documents/HoopAppearance.json";

    /// <summary>
    /// Named presets, each holding a theme value, a display name, a background and an accent. When
    /// Theme matches a Value, Palette uses these colours in place of the stored ones.
    /// </summary>
    public static readonly (string Value, string Name, string Background, string Accent)[] Choices =
    [
        ("mocha", "摩卡棕", "#F2E8DF", "#795548"),
        ("espresso", "深咖棕", "#241D1A", "#D6B89A"),
        ("sand", "奶油沙色", "#F5F0E6", "#84653D"),
        ("sage", "鼠尾草绿", "#EAF0E8", "#3F674C"),
        ("olive", "橄榄绿", "#EDEFE2", "#667132"),
        ("slate", "蓝灰", "#E8EDF2", "#3F6280"),
        ("ocean", "雾海蓝", "#E5F0F2", "#246A78"),
        ("lavender", "雾紫", "#EEEAF5", "#70558F"),
        ("rose", "灰粉", "#F5E9E8", "#985C64"),
        ("terracotta", "陶土橙", "#F4E7DE", "#A04F35"),
        ("gruvbox-light", "Gruvbox 浅棕", "#FBF1C7", "#AF3A03"),
        ("gruvbox-dark", "Gruvbox 深棕", "#282828", "#D79921"),
        ("nord", "Nord 北欧蓝灰", "#2E3440", "#88C0D0"),
        ("dracula", "Dracula 暗紫", "#282A36", "#BD93F9")
    ];
    /// <summary>
    /// These themes take their palette from HoopWebTheme.For, not from the colours.
    /// </summary>
    public static readonly string[] Original = ["auto", "white", "yellow", "yellow-soft", "yellow-cream", "yellow-glass", "black"];
    public static bool HexValid(string? text) => text is not null && Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$");

    public SanAppearance Validate()
    {
        if (Version != 1 || (!Original.Contains(Theme) && Theme != "custom" &&
            !Choices.Any(p => p.Value == Theme))) { throw new ArgumentException("请选择有效配色。"); }
        // Colours are checked for every theme, not only custom, so a stored file always needs both
        // fields in #RRGGBB form.
        if (!HexValid(Background) || !HexValid(Accent)) { throw new ArgumentException("颜色格式应为 #RRGGBB。"); }
        // Returns an upper-cased copy, so "#f2e8df" becomes "#F2E8DF", and the record itself is
        // left as it was.
        return this with { Background = Background.ToUpperInvariant(), Accent = Accent.ToUpperInvariant() };
    }
    public static async Task<SanAppearance> ReadAsync(HoopApi api, CancellationToken cancellation = default)
    {
        if (api.Origin != Origin) { throw new ArgumentException("这项配色只用于 san。"); }
        ReadOnlyMemory<byte> data = await api.DataAsync(
             "/api/mind/files/get?path=" + Uri.EscapeDataString(FilePath), "GET", null, cancellation);
        using JsonDocument document = JsonDocument.Parse(data);
        JsonElement root = document.RootElement;
        // GetProperty throws when a field is missing, and the result passes through Validate, so a
        // file that reads successfully is always normalised.
        return new SanAppearance(root.GetProperty("version").GetInt32(), root.GetProperty("theme").GetString()!,
            root.GetProperty("background").GetString()!, root.GetProperty("accent").GetString()!).Validate();
    }
    public async Task SaveAsync(HoopApi api, string? name = null)
    {
        if (api.Origin != Origin) { throw new ArgumentException("这项配色只用于 san。"); }
        SanAppearance value = Validate();
        SanAppearance? previous = null;
        // A 404 means no file has been saved yet, and any other failure stops the save before
        // anything is written.
        try { previous = await ReadAsync(api); }
        catch (HoopConnectionException error) when (error.Status == 404) { }
        IReadOnlyList<SanAppearancePreset> library = await SanAppearancePreset.ReadAllAsync(api);
        var nextLibrary = library.ToList();
        // A stored custom appearance is archived before it is replaced. The returned preset is
        // added to nextLibrary so that the next archive call sees it.
        SanAppearancePreset? backup = previous?.Theme == "custom"
            ? await SanAppearancePreset.ArchiveAsync(api, previous, nextLibrary) : null;
        if (backup is not null) { nextLibrary.Add(backup); }
        if (value.Theme == "custom") {
            // The new custom colours are archived under the optional name, and the returned preset
            // is not used here.
            await SanAppearancePreset.ArchiveAsync(api, value, nextLibrary, name); }
        // The body is built from the validated copy, so the colours are written upper-cased.
        var body = new JsonObject
        {
            ["version"] = value.Version, ["theme"] = value.Theme,
            ["background"] = value.Background, ["accent"] = value.Accent
        };
        using JsonDocument document = JsonDocument.Parse(await api.DataAsync("/api/mind/files/put", "POST",
            new JsonObject
            {
                ["dir"] = "Documents", ["name"] = "HoopAppearance.json",
                ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(body.ToJsonString()))
            }));
        if (!HoopJson.Flag(document.RootElement, "ok")) { throw new InvalidOperationException("配色未保存，请重试。"); }
    }
    /// <summary>
    /// Reads two hex digits per channel after the leading '#', so "#795548" gives 121, 85 and 72.
    /// </summary>
    private static int[] Rgb(string hex)
        => [Convert.ToInt32(hex[1..3], 16), Convert.ToInt32(hex[3..5], 16), Convert.ToInt32(hex[5..7], 16)];
    private static string Mix(string a, string b, double t)
    {
        int[] x = Rgb(a), y = Rgb(b);
        // Each channel is interpolated linearly and rounded half up. Mixing #000000 with #FFFFFF
        // at t = .5 gives 127.5, which rounds to 128, so the result is #808080.
        return "#" + string.Concat(x.Select((v, i) => ((int)Math.Floor(v * (1 - t) + y[i] * t + .5)).ToString("X2")));
    }
    /// <summary>
    /// Relative luminance: each channel is linearised from sRGB and weighted, which gives 0 for
    /// black and 1 for white.
    /// </summary>
    private static double Lum(string hex)
    {
        double[] weights = [.2126, .7152, .0722];
        return Rgb(hex).Select((v, i) => { double c = v / 255.0;
            return (c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4)) * weights[i]; }).Sum();
    }
    /// <summary>
    /// The ratio of the lighter to the darker luminance, with 0.05 added to each. It runs from 1
    /// for equal colours to 21 for black against white.
    /// </summary>
    public static double Contrast(string a, string b)
        => (Math.Max(Lum(a), Lum(b)) + 0.05) / (Math.Min(Lum(a), Lum(b)) + 0.05);
    private static string Readable(string c, string bg, string fg)
    {
        // Steps from c toward fg in 1% increments and returns the first mix that reaches 4.5, and
        // at i = 0 c is returned unchanged if it already passes. At i = 100 the mix is fg itself,
        // so the final return only handles an fg that still fails.
        for (int i = 0; i <= 100; i++) {
            string candidate = Mix(c, fg, i / 100.0);
            if (Contrast(candidate, bg) >= 4.5) { return candidate; } }
        return fg;
    }
    /// <summary>
    /// Palette returns colours without '#', so the prefix is restored before measuring, and noon is
    /// passed as the hour.
    /// </summary>
    public bool Dark => Lum(Palette(12).Background.Insert(0, "#")) < .18;
    public HoopWebTheme Palette(int hour)
    {
        // The returned copy is discarded, and the call is made only so that an invalid appearance
        // throws.
        Validate();
        if (Original.Contains(Theme)) { return HoopWebTheme.For(Theme, hour); }
        (string Value, string Name, string Background, string Accent) preset =
            Choices.FirstOrDefault(p => p.Value == Theme);
        string Raw(string color) => color[1..];
        string bg = preset.Value is null ? Background : preset.Background;
        string accent = preset.Value is null ? Accent : preset.Accent;
        // Picks whichever of the two neutral text colours contrasts more with the background. If
        // that still misses 4.5, it falls back to pure black or white.
        string text = Contrast("#24211D", bg) >= Contrast("#FAF8F5", bg) ? "#24211D" : "#FAF8F5";
        if (Contrast(text, bg) < 4.5) {
            text = Contrast("#000000", bg) >= Contrast("#FFFFFF", bg) ? "#000000" : "#FFFFFF"; }
        // This uses the same .18 luminance cut as Dark. On dark backgrounds it selects the lighter
        // status tints and a smaller blend toward white.
        bool dark = Lum(bg) < .18;
        string link = Readable(accent, bg, text);
        // Surface colours are small blends of the background. The muted text, link and status
        // colours go through Readable, so each reaches 4.5 against the background. Every colour is
        // handed over without its '#'.
        return new(Raw(bg), Raw(Mix(bg, "#FFFFFF", dark ? .06 : .35)), Raw(Mix(bg, text, .06)), Raw(text),
            Raw(Readable(Mix(bg, text, .65), bg, text)), Raw(link), Raw(link),
            Raw(Readable(dark ? "#8BC79D" : "#39734C", bg, text)),
            Raw(Readable(dark ? "#EF9B91" : "#A63C3C", bg, text)),
            Raw(Readable(dark ? "#E4BF7E" : "#895C20", bg, text)));
    }
}
