/*
 * Turns a free-form preview name into a page target, a viewport size, a dark flag and a theme, all
 * by matching substrings of the lowercased name.
 */
namespace HoopCore;

public sealed record HoopPreviewPage(
    HoopPreviewTarget Target,
    int Width,
    int Height,
    bool Dark,
    string Theme)
{
    public const int MinimumWidth = 600;
    public const int MinimumHeight = 420;
    /// <summary>
    /// Null becomes empty and gives Home at 1280×840, light, "amber". For size, minimum beats
    /// compact, which beats wide. "overview-wide-dark-jade" gives Overview at 1440×900, dark,
    /// "jade", while "files-compact-minimum" gives 600×420. Themes are tried in the order yellow,
    /// white, jade, iris.
    /// </summary>
    public static HoopPreviewPage Decode(string name)
    {
        var text = (name ?? string.Empty).ToLowerInvariant();
        var minimum = text.Contains("minimum", StringComparison.Ordinal);
        var narrow = text.Contains("compact", StringComparison.Ordinal);
        var wide = text.Contains("wide", StringComparison.Ordinal);
        return new(
            Page(text),
            minimum ? HoopPreviewPage.MinimumWidth : narrow ? 720 : wide ? 1440 : 1280,
            minimum ? HoopPreviewPage.MinimumHeight : narrow ? 480 : wide ? 900 : 840,
            text.Contains("dark", StringComparison.Ordinal),
            text.Contains("yellow", StringComparison.Ordinal) ? "yellow" :
            text.Contains("white", StringComparison.Ordinal) ? "white" :
            text.Contains("jade", StringComparison.Ordinal) ? "jade" :
            text.Contains("iris", StringComparison.Ordinal) ? "iris" : "amber");
    }

    /// <summary>
    /// Prefix checks run first, then substring checks, and the first match wins. "shared-settings"
    /// is therefore caught by its prefix before the settings test, and "home-network-settings"
    /// gives Network because network is tested before settings. A name that matches nothing gives
    /// Home.
    /// </summary>
    private static HoopPreviewTarget Page(string name) =>
        name.StartsWith("workbench", StringComparison.Ordinal) ? HoopPreviewTarget.Desk :
        name.StartsWith("overview", StringComparison.Ordinal) ? HoopPreviewTarget.Overview :
        name.StartsWith("desktop", StringComparison.Ordinal) ? HoopPreviewTarget.Desktop :
        name.StartsWith("file-preview", StringComparison.Ordinal) ? HoopPreviewTarget.FilePreview :
        name.StartsWith("previews", StringComparison.Ordinal) ? HoopPreviewTarget.Previews :
        name.StartsWith("trade", StringComparison.Ordinal) ? HoopPreviewTarget.Trade :
        name.StartsWith("files", StringComparison.Ordinal) ? HoopPreviewTarget.Files :
        name.StartsWith("memory", StringComparison.Ordinal) ? HoopPreviewTarget.Memory :
        name.StartsWith("calendar", StringComparison.Ordinal) ? HoopPreviewTarget.Calendar :
        name.StartsWith("tasks", StringComparison.Ordinal) ? HoopPreviewTarget.Tasks :
        name.StartsWith("mail", StringComparison.Ordinal) ? HoopPreviewTarget.Mail :
        name.StartsWith("talk", StringComparison.Ordinal) ? HoopPreviewTarget.Talk :
        name.StartsWith("contacts", StringComparison.Ordinal) ? HoopPreviewTarget.Contacts :
        name.StartsWith("study", StringComparison.Ordinal) ? HoopPreviewTarget.Study :
        name.StartsWith("reader", StringComparison.Ordinal) ? HoopPreviewTarget.Reader :
        name.StartsWith("phone", StringComparison.Ordinal) ? HoopPreviewTarget.Phone :
        name.StartsWith("finance", StringComparison.Ordinal) ? HoopPreviewTarget.Finance :
        name.StartsWith("browser", StringComparison.Ordinal) ? HoopPreviewTarget.Browser :
        name.StartsWith("shared-settings", StringComparison.Ordinal) ? HoopPreviewTarget.SharedSettings :
        name.Contains("network", StringComparison.Ordinal) ? HoopPreviewTarget.Network :
        name.Contains("door", StringComparison.Ordinal) || name.Contains("signed-out", StringComparison.Ordinal) ? HoopPreviewTarget.Door :
        name.Contains("settings", StringComparison.Ordinal) ? HoopPreviewTarget.Settings :
        name.Contains("drafts", StringComparison.Ordinal) ? HoopPreviewTarget.Drafts :
        name.Contains("spaces", StringComparison.Ordinal) ? HoopPreviewTarget.Spaces :
        name.Contains("apps", StringComparison.Ordinal) ? HoopPreviewTarget.Apps :
        HoopPreviewTarget.Home;
}
