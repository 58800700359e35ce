namespace HoopCore;

public static class HoopWebNavigation
{
    /// <summary>HTTPS page on the owner's host and effective port, without user info.</summary>
    public static bool IsOwnerPage(HoopAddress address, string candidate)
        => Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && uri.UserInfo.Length == 0
           && string.Equals(uri.IdnHost, address.Url.IdnHost, StringComparison.OrdinalIgnoreCase)
           && uri.Port == address.EffectivePort;

    /// <summary>External protocols that can plausibly be opened by the host.</summary>
    public static bool IsExternalLink(string candidate)
        => Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
           && (uri.Scheme == "mailto" || (uri.UserInfo.Length == 0 && uri.Scheme is "https" or "http"));

    /// <summary>The canonical web application document.</summary>
    public static string StartPage(HoopAddress address) => $"{address.Origin}/";

    /// <summary>
    /// Native handoff link shape.
    /// Pure string shape only; hosts must still pass this URL to the native retrieve flow.
    /// </summary>
    public static bool IsNetworkImport(string candidate)
        => Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
           && HoopNetworkHandoff.TrySource(uri, out _);
}

/// <summary>Visual projection of the official browser-theme tokens.</summary>
public sealed record HoopWebTheme(string Background, string Surface, string Sidebar, string Text, string Dim,
    string Owner, string Agent, string Success, string Failure, string Warning,
    string? Faint = null, string? Voice = null, string? Tool = null, string? Link = null, string? Selection = null,
    string? OwnerSurface = null, string? CodeSurface = null)
{
    /// <summary>
    /// Unknown or null preferences fall back to time of day: 6–11 white, 12–17 yellow, and all
    /// other hours, including out-of-range values, black.
    /// </summary>
    public static string Resolve(string? preference, int hour)
        => preference is "white" or "yellow" or "yellow-soft" or "yellow-cream" or "yellow-glass" or "black"
            ? preference : hour >= 6 && hour < 12 ? "white" : hour >= 12 && hour < 18 ? "yellow" : "black";

    /// <summary>
    /// The three yellow variants are built inline with the optional tokens left null, while the
    /// base themes come from HoopThemeProjection.
    /// </summary>
    public static HoopWebTheme For(string? preference, int hour) => Resolve(preference, hour) switch
    {
        "white" => HoopThemeProjection.Get("white"),
        "yellow" => HoopThemeProjection.Get("yellow"),
        "yellow-soft" => new("F5DFA0", "FCF4DB", "EAD599", "2A261A", "6C6246", "315A9C", "0047A8", "005A12", "9B1115", "813700"),
        "yellow-cream" => new("F6E9C5", "FDF9F0", "EBDEBB", "2A261A", "6C6551", "315E91", "0047A8", "005A12", "9B1115", "813700"),
        "yellow-glass" => new("EBCB79", "F7E5B5", "E0C274", "2A261A", "695C3A", "294FA2", "0047A8", "005A12", "9B1115", "813700"),
        _ => HoopThemeProjection.Get("black")
    };
}
