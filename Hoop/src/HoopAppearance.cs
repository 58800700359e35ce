/*
 * Supplies the WPF colours, brushes and fonts for the app. It picks one of two sources: a web
 * palette, taken from a site appearance (or its preview) or from the shared web preference
 * resolved for the current hour, or, when there is no palette, native light/dark tokens chosen
 * from the stored theme and mode and the Windows app-theme setting. Static fields hold the shared
 * preference, the site appearance and its preview, the accessibility flags and the cached font
 * families. Most setters call Apply, which clears the font cache, republishes frozen brushes into
 * application resources under "Hoop." keys and raises Changed. Per-origin JSON caching lets the
 * last appearance be restored before live preferences arrive.
 */
using HoopCore;

using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;

namespace Hoop;

/// <summary>Native colour, brush and font tokens that follow the shared web appearance.</summary>
public static class HoopAppearance
{
    /// <summary>
    /// Settings keys for the stored native theme and mode; stored values outside Themes or Modes
    /// are normalised on both read and write.
    /// </summary>
    public const string ThemeKey = "hoop.appearance.theme";
    public const string ModeKey = "hoop.appearance.mode";
    public const string SidebarWidthKey = "hoop.sidebar.width";
    /// <summary>
    /// Allowed native theme names; any other value falls back to "amber".
    /// </summary>
    private static readonly string[] Themes = ["amber", "jade", "iris"];
    /// <summary>
    /// Allowed mode names; any other value falls back to "system".
    /// </summary>
    private static readonly string[] Modes = ["system", "light", "dark"];
    /// <summary>
    /// Cached font families, built lazily by the font accessors and cleared by Apply, so the next
    /// read picks up the current CjkFamily.
    /// </summary>
    private static FontFamily? text, brand, mono;
    /// <summary>
    /// The shared web preference, fed by SharedTheme and RestoreForOrigin; "auto" until one
    /// arrives.
    /// </summary>
    private static string sharedTheme = "auto";
    /// <summary>
    /// Guards FollowSystem so the system event handler is attached at most once.
    /// </summary>
    private static bool watching;
    /// <summary>
    /// sanAppearance is the committed site appearance; sanPreview overrides it while a preview is
    /// shown.
    /// </summary>
    private static SanAppearance? sanAppearance, sanPreview;

    public static void RestoreForOrigin(string origin)
    {
        // An empty origin has no cache entry to read.
        if (origin.Length == 0) return;
        // Malformed JSON or a cached appearance that fails validation is swallowed, and the
        // current appearance stays as it was.
        try
        {
            // The cache lives under "appearance:" plus the origin; deserialising the literal
            // "null" yields null and returns below.
            CachedAppearance? cached = HoopSettings.Text("appearance:" + origin) is { } text
                ? JsonSerializer.Deserialize<CachedAppearance>(text) : null;
            if (cached is null) return;
            // Validation runs before any field is assigned, so if it throws, nothing has been
            // changed yet.
            cached.San?.Validate();
            sharedTheme = cached.Mode;
            // A site appearance is kept only for SanAppearance.Origin; restoring any other origin
            // clears it.
            sanAppearance = origin == SanAppearance.Origin ? cached.San : null;
            ReduceMotion = cached.ReduceMotion;
            ReduceTransparency = cached.ReduceTransparency;
            Apply();
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException) { }
    }

    /// <summary>Values are written only when they change.</summary>
    public static void RememberForOrigin(string origin, HoopUiPreferences preferences, SanAppearance appearance)
    {
        // With read-only settings nothing is cached.
        if (HoopSettings.ReadOnly) return;
        string value = JsonSerializer.Serialize(new CachedAppearance(
            preferences.AppearanceMode, preferences.ReduceMotion,
            preferences.ReduceTransparency, origin == SanAppearance.Origin ? appearance : null));
        // Serialised texts are compared, so identical preferences cause no settings write.
        if (HoopSettings.Text("appearance:" + origin) != value) HoopSettings.SetText("appearance:" + origin, value);
    }

    /// <summary>
    /// A preview, when present, wins over the committed site appearance.
    /// </summary>
    private static SanAppearance? ActiveSanAppearance => sanPreview ?? sanAppearance;
    public static void PreviewSanTheme(SanAppearance value) { sanPreview = value; Apply(); }
    /// <summary>
    /// Does not call Apply, so published resources follow only on the next Apply; clearing the
    /// appearance also drops any preview.
    /// </summary>
    public static void SanTheme(SanAppearance? value) { sanAppearance = value; if (value is null) sanPreview = null; }

    /// <summary>
    /// Precedence: PreviewDark forces "black" or "white", then PreviewTheme, then the shared
    /// preference, then "auto".
    /// </summary>
    private static string WebPreference => PreviewDark is { } dark ? (dark ? "black" : "white")
        : PreviewTheme ?? sharedTheme ?? "auto";
    /// <summary>
    /// Recomputed on every read from the current hour; null means the native tokens apply.
    /// </summary>
    private static HoopWebTheme? Palette => ActiveSanAppearance?.Palette(DateTime.Now.Hour)
        ?? HoopWebTheme.For(WebPreference, DateTime.Now.Hour);

    /// <summary>
    /// A null preference resets to "auto".
    /// </summary>
    public static void SharedTheme(string? preference)
    {
        sharedTheme = preference ?? "auto";
        Apply();
    }

    public static bool ReduceMotion { get; private set; }
    public static bool ReduceTransparency { get; private set; }
    public static bool Animations => SystemParameters.ClientAreaAnimation && !ReduceMotion;

    public static void SharedAccessibility(bool reduceMotion, bool reduceTransparency)
    {
        // Unchanged flags return early, so no resources are republished and Changed is not raised.
        if (ReduceMotion == reduceMotion && ReduceTransparency == reduceTransparency) return;
        ReduceMotion = reduceMotion;
        ReduceTransparency = reduceTransparency;
        Apply();
    }

    public static event EventHandler? Changed;
    /// <summary>
    /// Neither preview setter calls Apply; callers must apply afterwards for resources to follow.
    /// </summary>
    public static string? PreviewTheme { get; set; }
    public static bool? PreviewDark { get; set; }

    /// <summary>
    /// The getter prefers PreviewTheme and is case-insensitive: "JADE" reads as "jade", "teal" as
    /// "amber"; the setter writes only the stored value, never the preview.
    /// </summary>
    public static string Theme
    {
        get
        {
            string value = (PreviewTheme ?? HoopSettings.Text(ThemeKey) ?? "amber").ToLowerInvariant();
            return Themes.Contains(value) ? value : "amber";
        }
        set
        {
            string normalised = (value ?? "amber").ToLowerInvariant();
            HoopSettings.SetText(ThemeKey, Themes.Contains(normalised) ? normalised : "amber");
            Apply();
        }
    }

    /// <summary>
    /// Same normalisation as Theme, with "system" as the fallback and no preview override.
    /// </summary>
    public static string Mode
    {
        get
        {
            string value = (HoopSettings.Text(ModeKey) ?? "system").ToLowerInvariant();
            return Modes.Contains(value) ? value : "system";
        }
        set
        {
            string normalised = (value ?? "system").ToLowerInvariant();
            HoopSettings.SetText(ModeKey, Modes.Contains(normalised) ? normalised : "system");
            Apply();
        }
    }

    /// <summary>
    /// PreviewDark decides first. With a palette: without a site appearance, dark means the web
    /// preference resolves to "black"; a site theme outside SanAppearance.Original uses its own
    /// Dark flag; otherwise its theme is resolved by the hour. Without a palette: "light" is false,
    /// "dark" true, and "system" reads the registry.
    /// </summary>
    public static bool Dark => PreviewDark is { } dark ? dark : Palette is not null
        ? ActiveSanAppearance is not { } san ? HoopWebTheme.Resolve(WebPreference, DateTime.Now.Hour) == "black"
        : !SanAppearance.Original.Contains(san.Theme)
            ? san.Dark : HoopWebTheme.Resolve(san.Theme, DateTime.Now.Hour) == "black"
        : (Mode == "light" ? false : Mode == "dark" || SystemIsDark());

    /// <summary>
    /// Identifies the look for callers that key on it. A palette look is keyed by the site
    /// appearance text or the resolved web preference, a native look by light/dark. The hour enters
    /// only through the resolved theme.
    /// </summary>
    public static string Key => Theme + "|" + (Palette is not null
        ? ActiveSanAppearance?.ToString() ?? HoopWebTheme.Resolve(WebPreference, DateTime.Now.Hour)
        : (Dark ? "dark" : "light"));

    /// <summary>The theme accent, or the palette's owner colour when a web palette is active.</summary>
    public static Color Accent => Palette is { } palette ? Hex(palette.Owner) : Theme switch
    {
        "jade" => Dark ? Color.FromRgb(46, 199, 148) : Color.FromRgb(5, 117, 92),
        "iris" => Dark ? Color.FromRgb(163, 122, 250) : Color.FromRgb(112, 69, 209),
        _ => Dark ? Color.FromRgb(245, 179, 1) : Hex("9C7500")
    };
    /// <summary>
    /// Native tokens are hex strings from NativeDesignTokens; a palette supplies its own hex
    /// values.
    /// </summary>
    public static Color Owner => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkOwner : NativeDesignTokens.LightOwner) : Hex(Palette.Owner);
    public static Color Agent => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkAgent : NativeDesignTokens.LightAgent) : Hex(Palette.Agent);
    /// <summary>
    /// Gate has no colour of its own and always matches Warning.
    /// </summary>
    public static Color Gate => Warning;
    public static Color Success => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkSuccess : NativeDesignTokens.LightSuccess) : Hex(Palette.Success);

    public static Color Background => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkBackground : NativeDesignTokens.LightBackground)
        : Hex(Palette.Background);

    public static Color Sidebar => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkSidebar : NativeDesignTokens.LightSidebar)
        : Hex(Palette.Sidebar);

    /// <summary>
    /// Under a palette the rail ink uses the palette's dim text colour.
    /// </summary>
    public static Color RailInk => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkRailInk : NativeDesignTokens.LightRailInk)
        : Hex(Palette.Dim);

    /// <summary>Ink at 10% in light mode, 12% in dark.</summary>
    public static Color Border => InkAt(Dark ? 0.12 : 0.1);
    /// <summary>Floating chrome (dropdowns, popups); opaque when transparency is reduced.</summary>
    public static Color Glass => Palette is null
        ? (Dark ? Argb(ReduceTransparency ? (byte)255 : (byte)148, 28, 27, 21)
            : Argb(ReduceTransparency ? (byte)255 : (byte)163, 255, 255, 255))
        : WithAlpha(Hex(Palette.Surface), ReduceTransparency ? 1 : .62);
    /// <summary>A toolbar ground whose alpha belongs to the glass material, not to each caller.</summary>
    public static Color GlassOver => Palette is null
        ? (Dark ? Argb(ReduceTransparency ? (byte)255 : (byte)245, 28, 27, 21)
            : Argb(ReduceTransparency ? (byte)255 : (byte)247, 253, 252, 249))
        : WithAlpha(Hex(Palette.Surface), ReduceTransparency ? 1 : .97);
    /// <summary>
    /// 6% ink: round(0.06 × 255) gives alpha 15 over the current ink colour.
    /// </summary>
    public static Color Hairline => InkAt(.06);
    /// <summary>
    /// Native dark uses 8% white ink (alpha 20), native light a white at alpha 224; a palette
    /// surface takes .88 (alpha 224) unless transparency is reduced.
    /// </summary>
    public static Color Chip => Palette is null
        ? (Dark ? InkAt(.08) : Argb(224, 255, 255, 255))
        : WithAlpha(Hex(Palette.Surface), ReduceTransparency ? 1 : .88);
    /// <summary>The accent-coloured button fill, the same in both modes.</summary>
    public static Color AccentFill => Palette is null
        ? Theme switch
        {
            "jade" => Color.FromRgb(46, 199, 148),
            "iris" => Color.FromRgb(163, 122, 250),
            _ => Hex("F5B301")
        } : Hex(Palette.Owner);
    /// <summary>Ink that reads on the accent fill.</summary>
    public static Color OnAccent => Palette is null ? Hex("1C1A14") : Hex(Palette.Background);
    /// <summary>Elevation shadow: ink-tinted in light mode, plain black in dark.</summary>
    public static Color Shadow => Dark ? Argb(255, 0, 0, 0) : Argb(255, 58, 48, 16);
    /// <summary>
    /// The Shadow colour is opaque; this separate value carries the strength, so callers combine
    /// the two.
    /// </summary>
    public static double ShadowOpacity => Dark ? 0.32 : 0.07;

    /// <summary>
    /// alpha is a 0–1 fraction rounded to a byte: .62 gives 158 and .97 gives 247.
    /// </summary>
    private static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), color.R, color.G, color.B);

    /// <summary>
    /// Native dark ink is white, native light ink is (28, 26, 20), and a palette uses its text
    /// colour, all at the given alpha; Border in dark mode gives round(.12 × 255) = 31.
    /// </summary>
    private static Color InkAt(double alpha) => Palette is null
        ? (Dark ? Argb((byte)Math.Round(alpha * 255), 255, 255, 255)
            : Argb((byte)Math.Round(alpha * 255), 28, 26, 20))
        : WithAlpha(Hex(Palette.Text), alpha);

    /// <summary>Whisper-thin spot tint: an amber spot in the window's top-leading corner,
    /// a blue spot in the bottom-trailing corner. A web palette never tints.</summary>
    public static Brush GlowAmber => Palette is null ? Glow(Argb(18, 245, 179, 1), new Point(0, 0)) : Brushes.Transparent;
    /// <summary>
    /// Spot alphas are 18 and 13 out of 255; a palette gets transparent brushes instead.
    /// </summary>
    public static Brush GlowBlue => Palette is null ? Glow(Argb(13, 42, 120, 214), new Point(1, 1)) : Brushes.Transparent;

    /// <summary>
    /// Center and GradientOrigin use relative bounds, so (0, 0) is the top-left and (1, 1) the
    /// bottom-right corner; the outer stop keeps the same RGB at zero alpha so the fade carries no
    /// grey.
    /// </summary>
    private static Brush Glow(Color colour, Point corner)
    {
        var brush = new RadialGradientBrush
        {
            Center = corner, GradientOrigin = corner, RadiusX = .75, RadiusY = .9
        };
        brush.GradientStops.Add(new GradientStop(colour, 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, colour.R, colour.G, colour.B), 1));
        // Freezing makes the brush immutable and usable from any thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Without a palette selection colour, amber is used at round(.26 × 255) = 66 in dark or
    /// round(.18 × 255) = 46 in light.
    /// </summary>
    public static Color Selection => Palette is { } palette && palette.Selection is { } color
        ? Hex(color) : Argb((byte)Math.Round((Dark ? .26 : .18) * 255), 245, 179, 1);

    // Label hierarchy.
    public static Color Label => Palette is null ? (Dark ? Argb(230, 255, 255, 255) : Argb(224, 0, 0, 0))
        : Hex(Palette.Text);
    /// <summary>
    /// Native alphas are 153 (dark) and 138 (light); a palette uses its dim colour.
    /// </summary>
    public static Color Secondary => Palette is null ? (Dark ? Argb(153, 255, 255, 255) : Argb(138, 0, 0, 0))
        : Hex(Palette.Dim);
    /// <summary>
    /// Palette?.Faint is null both with no palette and with a palette lacking a faint colour;
    /// either case falls back to the native greys.
    /// </summary>
    public static Color Tertiary => Palette?.Faint is { } color ? Hex(color)
        : (Dark ? Argb(97, 255, 255, 255) : Argb(92, 0, 0, 0));
    public static Color Placeholder => Tertiary;
    /// <summary>
    /// Disabled ignores any palette and uses native greys in both modes.
    /// </summary>
    public static Color Disabled => Dark ? Argb(64, 255, 255, 255) : Argb(61, 0, 0, 0);

    // Status colours.
    public static Color Warning => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkWarning : NativeDesignTokens.LightWarning) : Hex(Palette.Warning);
    public static Color Failure => Palette is null ? Hex(Dark ? NativeDesignTokens.DarkFailure : NativeDesignTokens.LightFailure) : Hex(Palette.Failure);

    /// <summary>
    /// Each read builds a new frozen brush from the current colours; nothing is cached, so reads
    /// after Apply see the new look.
    /// </summary>
    public static Brush AccentBrush => Frozen(Accent);
    public static Brush OwnerBrush => Frozen(Owner);
    public static Brush AgentBrush => Frozen(Agent);
    public static Brush GateBrush => Frozen(Gate);
    public static Brush SuccessBrush => Frozen(Success);
    public static Brush BackgroundBrush => Frozen(Background);
    public static Brush SidebarBrush => Frozen(Sidebar);
    public static Brush BorderBrush => Frozen(Border);
    public static Brush GlassBrush => Frozen(Glass);
    public static Brush HairlineBrush => Frozen(Hairline);
    public static Brush ChipBrush => Frozen(Chip);
    /// <summary>
    /// Palettes without an owner surface, and the native look, fall back to the chip brush; the
    /// next two follow the same pattern.
    /// </summary>
    public static Brush OwnerSurfaceBrush => Palette?.OwnerSurface is { } value ? Frozen(Hex(value)) : ChipBrush;
    public static Brush CodeSurfaceBrush => Palette?.CodeSurface is { } value ? Frozen(Hex(value)) : ChipBrush;
    public static Brush LinkBrush => Palette?.Link is { } value ? Frozen(Hex(value)) : AccentBrush;
    public static Brush AccentFillBrush => Frozen(AccentFill);
    public static Brush OnAccentBrush => Frozen(OnAccent);
    public static Brush SelectionBrush => Frozen(Selection);
    public static Brush LabelBrush => Frozen(Label);
    public static Brush SecondaryBrush => Frozen(Secondary);
    public static Brush TertiaryBrush => Frozen(Tertiary);
    public static Brush PlaceholderBrush => Frozen(Placeholder);
    public static Brush DisabledBrush => Frozen(Disabled);

    /// <summary>Label ink at a specific opacity beyond the canned Secondary/Tertiary tokens.</summary>
    public static Brush LabelAt(double alpha)
    {
        Color label = Label;
        // The alpha is clamped, so values outside 0–1 saturate; 0.5 gives round(127.5) = 128.
        return Frozen(Color.FromArgb((byte)Math.Clamp(Math.Round(alpha * 255), 0, 255), label.R, label.G, label.B));
    }

    /// <summary>Accent with an alpha, for quiet accented wells and choice-tile gradients.</summary>
    public static Brush AccentAt(double alpha)
    {
        Color accent = Accent;
        return Frozen(Color.FromArgb((byte)Math.Clamp(Math.Round(alpha * 255), 0, 255), accent.R, accent.G, accent.B));
    }

    public static void Apply()
    {
        // Fonts resolve on the next request: a preview must be able to change the active face.
        mono = null; brand = null; text = null;
        // Publish replacement brushes; controls that need more can subscribe to Changed.
        if (Application.Current is { } application)
        {
            // Assigning an existing key replaces that entry, so consumers bound to these keys with
            // dynamic lookups pick up the new brush.
            var resources = application.Resources;
            resources["Hoop.Accent"] = Frozen(Accent);
            resources["Hoop.Owner"] = Frozen(Owner);
            resources["Hoop.Agent"] = Frozen(Agent);
            resources["Hoop.Gate"] = Frozen(Gate);
            resources["Hoop.Success"] = Frozen(Success);
            resources["Hoop.Background"] = Frozen(Background);
            resources["Hoop.Sidebar"] = Frozen(Sidebar);
            // These four grounds are fixed greys chosen only by Dark; they do not follow a
            // palette.
            resources["Hoop.Chrome"] = Frozen(Hex(Dark ? "141414" : "F5F5F5"));
            resources["Hoop.History"] = Frozen(Hex(Dark ? "191919" : "FAFAFA"));
            resources["Hoop.Canvas"] = Frozen(Hex(Dark ? "1C1C1C" : "FFFFFF"));
            resources["Hoop.Composer"] = Frozen(Hex(Dark ? "242424" : "FFFFFF"));
            resources["Hoop.Border"] = Frozen(Border);
            resources["Hoop.Glass"] = Frozen(Glass);
            resources["Hoop.GlassOver"] = Frozen(GlassOver);
            resources["Hoop.Hairline"] = Frozen(Hairline);
            resources["Hoop.Chip"] = Frozen(Chip);
            resources["Hoop.AccentFill"] = Frozen(AccentFill);
            resources["Hoop.OnAccent"] = Frozen(OnAccent);
            // The glow brushes are already frozen by Glow.
            resources["Hoop.GlowAmber"] = GlowAmber;
            resources["Hoop.GlowBlue"] = GlowBlue;
            // Stored as a Color rather than a brush.
            resources["Hoop.Shadow"] = Shadow;
            resources["Hoop.Selection"] = Frozen(Selection);
            resources["Hoop.Label"] = Frozen(Label);
            resources["Hoop.Secondary"] = Frozen(Secondary);
            resources["Hoop.RailInk"] = Frozen(RailInk);
            resources["Hoop.Tertiary"] = Frozen(Tertiary);
            resources["Hoop.Placeholder"] = Frozen(Placeholder);
            resources["Hoop.Disabled"] = Frozen(Disabled);
            resources["Hoop.Warning"] = Frozen(Warning);
            resources["Hoop.Failure"] = Frozen(Failure);
        }
        // Raised even when there is no running Application; the sender is always null.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void FollowSystem()
    {
        if (watching) return;
        watching = true;
        // Only meaningful in system mode, but the handler is cheap and keeps the two paths
        // identical; an explicit Light/Dark setting simply ignores the notification.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            // The system event is raised off the UI thread, so Apply, which writes application
            // resources, is queued on the dispatcher; without an application it runs at once.
            if (Application.Current is { } application) application.Dispatcher.BeginInvoke(new Action(Apply));
            else Apply();
        };
    }

    /// <summary>Controls ask for tokens at construction. Reading through these accessors,
    /// rather than into a field, lets a theme preview obtain a fresh object.</summary>
    public static FontFamily Text => text ??= Family("Inter Text", "Segoe UI Variable Text, Segoe UI", "Microsoft YaHei UI");
    public static FontFamily Brand => brand ??= Family("Source Serif 4 Variable", "Georgia");
    /// <summary>
    /// Mono and Brand pass no CJK face, so their family lists take CjkFamily as it resolves when
    /// first read after Apply.
    /// </summary>
    public static FontFamily Mono => mono ??= Family("JetBrains Mono", "Cascadia Mono, Consolas");
    /// <summary>The CJK face follows the same preference the web theme resolver applies.</summary>
    public static string CjkFamily => HoopWebTheme.Resolve(WebPreference, DateTime.Now.Hour) == "black"
        ? "./#Sarasa Mono SC, Microsoft YaHei UI" : "./#LXGW WenKai Mono GB Screen, Microsoft YaHei UI";
    /// <summary>
    /// Maps numeric weights to the nearest lower band: 650 is SemiBold, 450 Normal, 399 Light.
    /// </summary>
    public static FontWeight Weight(double value) => value switch
    {
        >= 700 => FontWeights.Bold,
        >= 600 => FontWeights.SemiBold,
        >= 500 => FontWeights.Medium,
        < 400 => FontWeights.Light,
        _ => FontWeights.Normal
    };
    public static Typeface Typeface(double weight) => new(Text, FontStyles.Normal, Weight(weight), FontStretches.Normal);
    public static Typeface MonoTypeface() => new(Mono, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// The trailing separator is trimmed before combining so the path has no doubled separator.
    /// </summary>
    public static string FontFolder => Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "Fonts");

    /// <summary>
    /// Builds a family list resolved against the Fonts folder: bundled face, then a CJK face, then
    /// system fallbacks. Mono in a black-resolved theme becomes "./#JetBrains Mono, ./#Sarasa Mono
    /// SC, Microsoft YaHei UI, Cascadia Mono, Consolas".
    /// </summary>
    private static FontFamily Family(string name, string fallback, string? cjk = null)
    {
        string folder = FontFolder.Replace('\\', '/');
        // The trailing slash makes "./#" resolve inside the folder rather than beside it.
        if (!folder.EndsWith('/')) folder += "/";
        try
        {
            // If the folder path cannot form a URI, only the system fallback faces are used.
            var uri = new Uri("file:///" + folder);
            return new(uri, $"./#{name}, {cjk ?? CjkFamily}, {fallback}");
        }
        catch (Exception ex) when (ex is ArgumentException or UriFormatException)
        { return new(fallback); }
    }

    /// <summary>AppsUseLightTheme is 0 when the system is dark.</summary>
    private static bool SystemIsDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a non-integer value counts as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        { return false; }
    }

    private static Brush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }

    private static Color Hex(string value)
    {
        // Parses six hex digits; "9C7500" gives R 156, G 117, B 0, and bits above the low 24 are
        // dropped. Text that is not hex makes Convert throw.
        uint rgb = Convert.ToUInt32(value, 16);
        return Color.FromRgb((byte)(rgb >> 16 & 0xFF), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF));
    }

    private static Color FromUnit(double red, double green, double blue) => Color.FromRgb(
        (byte)Math.Round(red * 255), (byte)Math.Round(green * 255), (byte)Math.Round(blue * 255));

    private static Color Argb(byte alpha, byte red, byte green, byte blue) => Color.FromArgb(alpha, red, green, blue);

    /// <summary>
    /// The cached JSON shape; San is null for every origin other than SanAppearance.Origin.
    /// </summary>
    private sealed record CachedAppearance(string Mode, bool ReduceMotion, bool ReduceTransparency, SanAppearance? San);
}
