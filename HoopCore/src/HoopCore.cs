/*
 * Holds the app's shared data shapes and stateless helpers. They read a conversation list from
 * JSON and turn a prompt into a short title by passing it from FromPrompt to Compact. They pick
 * and order cookies for a request, where Source calls Eligible on each URL and Header joins the
 * chosen pairs. They also read, write and rearrange a desk layout of up to four panes and build a
 * desktop preferences patch. Invalid layouts, moves and preferences throw ArgumentException with a
 * message meant for the user.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HoopCore;

public sealed record HoopConversationList(
    IReadOnlyList<HoopConversation> Conversations,
    string ActiveId)
{
    /// <summary>
    /// Conversations come from the "conversations" array, each parsed by HoopConversation.FromJson,
    /// and ActiveId comes from the "activeId" field.
    /// </summary>
    public static HoopConversationList FromJson(JsonElement value) => new(
        [.. HoopJson.Array(value, "conversations").Select(HoopConversation.FromJson)],
        HoopJson.Text(value, "activeId"));
}

public static class HoopConversationTitle
{
    /// <summary>
    /// Width budget in display cells, where a wide element counts as two, so 28 cells hold 14 wide
    /// elements or 28 narrow ones.
    /// </summary>
    public const int MaximumCells = 28;

    public static string FromPrompt(string text)
    {
        // Takes the first non-blank trimmed line that does not start with one of the prefixes in
        // the pattern, matched case-insensitively; if every line is blank or skipped, the fallback
        // title is used.
        var line = text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).FirstOrDefault(value =>
            !Regex.IsMatch(value, @"^(工作目录|当前目录|Working directory|cwd\s*[:=]|不要读取|只做这[一1]件)", RegexOptions.IgnoreCase)) ?? "新对话";
        line = Regex.Replace(line, @"^[#>*\s]+", "");
        // Removes up to five leading phrases from the pattern, one per pass, so stacked openings
        // are peeled off; the loop stops early once a pass changes nothing.
        for (var index = 0; index < 5; index++)
        {
            var next = Regex.Replace(line, @"^(你好[，,！! ]*|麻烦你?|请你?|帮我|帮助我|我想要?|我希望|可以帮我|能不能帮我|然后)(\s*)", "");
            if (next == line) break;
            line = next;
        }
        // Keeps only the first non-blank piece before a sentence-ending mark; if there is none,
        // the whole line stays.
        var sentence = Regex.Split(line, @"[。！？!?；;\n]").FirstOrDefault(part => part.Trim().Length > 0) ?? line;
        sentence = sentence.Trim(' ', '，', ',', '：', ':', '"', '“', '”', '`');
        return Compact(sentence);
    }

    public static string Compact(string title, int maximumCells = MaximumCells)
    {
        // Collapses whitespace runs to single spaces, so an all-blank title yields the fallback
        // title.
        var normalized = Regex.Replace(title, @"\s+", " ").Trim();
        if (normalized.Length == 0) return "新对话";
        var result = new StringBuilder();
        var cells = 0;
        // Walks text elements rather than chars, so surrogate pairs and combining sequences are
        // never split at the cut.
        var enumerator = StringInfo.GetTextElementEnumerator(normalized);
        while (enumerator.MoveNext())
        {
            var value = enumerator.GetTextElement();
            // An element takes two cells if any of its runes is at or above U+2E80, otherwise one.
            // Example: with 28 cells, 13 wide elements use 26, a fourteenth fits exactly at 28,
            // and the next element stops the loop.
            var width = value.EnumerateRunes().Any(rune => rune.Value >= 0x2E80) ? 2 : 1;
            if (cells + width > maximumCells) break;
            result.Append(value);
            cells += width;
        }
        var output = result.ToString().TrimEnd(' ', '，', ',', '：', ':', '-', '—');
        // When the text was cut, the output is shortened to its last space if that space lies in
        // the final third. Example: 27 chars with a space at index 20, which is at least 27*2/3 =
        // 18, leaves 20 chars and drops the partial word.
        if (output.Length < normalized.Length)
        {
            var boundary = output.LastIndexOf(' ');
            if (boundary >= output.Length * 2 / 3) output = output[..boundary];
        }
        return output.Length == 0 ? "新对话" : output;
    }
}

public sealed record HoopCookie(
    string Name,
    string Value,
    string Domain,
    string Path = "/",
    DateTimeOffset? Expires = null,
    bool HttpOnly = false,
    bool Secure = false);

public static class HoopCookieJar
{
    public static IReadOnlyList<(string Name, string Value)> Eligible(
        IEnumerable<HoopCookie> cookies,
        Uri url,
        DateTimeOffset now)
    {
        var host = url.Host.ToLowerInvariant();
        var path = url.AbsolutePath.Length == 0 ? "/" : url.AbsolutePath;
        var selected = new List<(string, string)>();
        foreach (var cookie in cookies)
        {
            // Domain match is exact against the lowercased host after trimming dots, so a cookie
            // for a parent domain is not sent to a subdomain.
            if (cookie.Domain.Trim('.').ToLowerInvariant() != host) continue;
            // A cookie expiring exactly at now is already treated as expired.
            if (cookie.Expires.HasValue && cookie.Expires <= now) continue;
            // A secure-only cookie goes over HTTPS alone.
            if (cookie.Secure && url.Scheme != Uri.UriSchemeHttps) continue;
            var cookiePath = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path;
            // Path match is a plain ordinal prefix test, so a cookie path "/a" also matches "/ab".
            if (!path.StartsWith(cookiePath, StringComparison.Ordinal)) continue;
            selected.Add((cookie.Name, cookie.Value));
        }
        return selected;
    }

    /// <summary>
    /// The callback re-reads the cookie collection and the current UTC time for every URL, so
    /// changes made after Source is called are still seen.
    /// </summary>
    public static Func<Uri, IEnumerable<(string Name, string Value)>> Source(
        Func<IEnumerable<HoopCookie>> cookies)
        => url => Eligible(cookies(), url, DateTimeOffset.UtcNow);

    public static string Header(IEnumerable<(string Name, string Value)> cookies)
        => string.Join("; ", cookies.Select(cookie => $"{cookie.Name}={cookie.Value}"));

    /// <summary>The session cookie names: their values are the owner's sign-in and never shown.</summary>
    public static readonly IReadOnlyList<string> Masked = ["gram_session", "hoop_session"];

    /// <summary>
    /// The cookies the jar keeps, as HoopLogin accepts a sign-in: only names in the family, not yet
    /// expired and with a value; session cookies first, then the other family cookies.
    /// </summary>
    public static IReadOnlyList<HoopCookie> Accepted(
        IEnumerable<HoopCookie> cookies,
        IReadOnlyList<string> sessions,
        IReadOnlyList<string> family,
        DateTimeOffset? at = null)
    {
        var now = at ?? DateTimeOffset.UtcNow;
        var kept = cookies.Where(cookie => family.Contains(cookie.Name)
            && !(cookie.Expires is { } expires && expires <= now) && cookie.Value.Length > 0).ToList();
        // Within each group the input order is kept, and cookies sharing a name are all kept.
        return [.. kept.Where(cookie => sessions.Contains(cookie.Name)), .. kept.Where(cookie => !sessions.Contains(cookie.Name))];
    }
}

public sealed record HoopDeskPane(string Id, string Conversation);

public sealed record HoopDeskLayout(
    string Mode,
    double Ratio,
    string? Focus,
    IReadOnlyList<HoopDeskPane> Panes)
{
    /// <summary>
    /// Fallback layout with no panes and no focus; its mode and ratio are values that Read accepts.
    /// </summary>
    public static HoopDeskLayout Empty { get; } = new("columns", 0.5, null, Array.Empty<HoopDeskPane>());

    public static HoopDeskLayout Read(JsonObject value)
    {
        var mode = HoopWorkspaceApi.Text(value, "mode", "");
        var ratio = value["ratio"]?.GetValue<double>() ?? 0.5;
        var source = value["panes"] as JsonArray ?? new JsonArray();
        // Entries in "panes" that are not objects are skipped silently instead of failing the
        // read.
        var panes = source.OfType<JsonObject>()
            .Select(p => new HoopDeskPane(
                HoopWorkspaceApi.Text(p, "id", ""),
                HoopWorkspaceApi.Text(p, "conversation", "")))
            .ToArray();
        // The whole layout is rejected rather than repaired. Mode must be one of three values, so
        // a missing mode fails, while a missing ratio defaults to 0.5. Ratio must be finite within
        // 0.15 to 0.85, there can be at most four panes, and pane ids and conversations must each
        // be unique and match their patterns.
        if ((mode is not ("columns" or "rows" or "grid") || !double.IsFinite(ratio) || ratio is < 0.15 or > 0.85) ||
            panes.Length > 4 ||
            panes.Select(p => p.Id).Distinct().Count() != panes.Length ||
            panes.Select(p => p.Conversation).Distinct().Count() != panes.Length ||
            panes.Any(p => !Regex.IsMatch(p.Id, @"^[a-z0-9-]{1,40}$") ||
                           !Regex.IsMatch(p.Conversation, @"^[A-Za-z0-9_-]{1,160}$")))
        {
            throw new ArgumentException("工作台布局无法识别，原文件已保留。");
        }
        // Focus is kept only if it names an existing pane; otherwise it becomes the first pane's
        // id, or null when there are no panes.
        var focus = HoopWorkspaceApi.Text(value, "focus", "");
        return new HoopDeskLayout(
            mode,
            ratio,
            panes.Any(p => p.Id == focus) ? focus : panes.FirstOrDefault()?.Id,
            panes);
    }

    /// <summary>
    /// Writes the same keys that Read reads, so a layout built by Read round-trips.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["mode"] = Mode,
        ["ratio"] = Ratio,
        ["focus"] = Focus,
        ["panes"] = new JsonArray(Panes.Select(p => (JsonNode)new JsonObject
        {
            ["id"] = p.Id,
            ["conversation"] = p.Conversation
        }).ToArray())
    };

    /// <summary>
    /// Swaps the two panes rather than inserting one before the other; moving a pane onto itself
    /// changes nothing. Mode, Ratio and Focus carry over into the new layout.
    /// </summary>
    public HoopDeskLayout Move(string pane, string target)
    {
        var panes = Panes.ToArray();
        var from = Array.FindIndex(panes, p => p.Id == pane);
        var to = Array.FindIndex(panes, p => p.Id == target);
        if (from < 0 || to < 0) throw new ArgumentException("窗格已关闭，请刷新布局。");
        (panes[from], panes[to]) = (panes[to], panes[from]);
        return this with { Panes = panes };
    }
}

public static class HoopDeskPreferences
{
    public const string WallpaperFile = "Pictures/wallpaper/custom.webp";

    public static JsonObject Patch(string wallpaper, bool multiWindow, string tray, bool imageAvailable)
    {
        // All inputs are checked before anything is built, and the custom wallpaper is allowed
        // only when an uploaded image exists.
        if (wallpaper is not ("amber" or "plain" or "ink" or "custom") ||
            tray is not ("keep" or "clear") ||
            (wallpaper == "custom" && !imageAvailable))
        {
            throw new ArgumentException("请选择有效背景；自定义背景需先上传图片。");
        }
        // The patch holds only the desktop section; wallpaperFile is the fixed custom path for
        // custom and empty for the built-in choices.
        return new JsonObject
        {
            ["desktop"] = new JsonObject
            {
                ["wallpaper"] = wallpaper,
                ["wallpaperFile"] = wallpaper == "custom" ? WallpaperFile : "",
                ["multiWindow"] = multiWindow,
                ["trayOnLogout"] = tray
            }
        };
    }
}
