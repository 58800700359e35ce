/*
 * Exercises the parts of HoopCore that run without a live server: folding streamed JSON frames
 * into chat and code states, conversation and desk layouts, file previews, home shortcuts, reading
 * positions and EPUB checks, receipts, the transcript render cache, navigation preferences,
 * appearance presets, step names and device info. Most tests build their inputs inline, pass them
 * through one public entry point, and assert either the shaped result or the exception type. The
 * tests that save or read files go through HoopApi with the in-process Responder as its handler.
 * Responder keeps every request in Seen, so a test can check what was sent and how many calls were
 * made.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using HoopCore;
using HoopCore.Markdown;

namespace Hoop.Tests;

public class HoopSseEventsTests
{
    [Fact]
    public void ChatFramesBuildTheLiveReply()
    {
        // Aggregate folds the frames left to right, and each call receives the state returned by
        // the previous one. The snapshot text "Hel" is therefore in place before the delta "lo" is
        // appended, giving "Hello". The job frame makes the state busy, and the error frame fills
        // Notice without clearing busy.
        var state = new[] { """{"job":"j1"}""", """{"snap":{"text":"Hel"}}""", """{"d":"lo"}""", """{"error":"slow"}""" }
            .Aggregate(HoopChatState.Empty, (current, frame) => HoopSseEvents.Chat(current, Json.Parse(frame)));
        Assert.Equal((true, "Hello", "Hoop 报告：slow"), (state.Busy, state.LiveText, state.Notice));
        // A done frame clears busy and replaces the accumulated live text with its own text field.
        // That is why the "!" delta never shows up in LiveText.
        var done = HoopSseEvents.Chat(state, Json.Parse("""{"d":"!","done":true,"text":"Final"}"""));
        Assert.Equal((false, "Final"), (done.Busy, done.LiveText));
    }

    [Fact]
    public void CodeFramesTrackTextAndApprovals()
    {
        // Applies each raw JSON frame to HoopSseEvents.Code in order, starting from the given
        // state. This lets later checks continue from an intermediate state instead of replaying
        // every frame.
        static HoopCodeState Fold(HoopCodeState state, params string[] frames) =>
            frames.Aggregate(state, (current, frame) => HoopSseEvents.Code(current, Json.Parse(frame)));
        // Trace of these frames: the turn.start prompt is written into LiveText, and the message
        // item keeps only its text parts ("A", then "B"; the image part adds nothing). The pending
        // tool_call opens approval t1. The second owner-decision.required for t2 adds no
        // duplicate, leaving exactly two ids.
        var state = Fold(HoopCodeState.Empty,
            """{"job":"j1","ev":{"type":"turn.start","prompt":"ls"}}""",
            """{"ev":{"type":"item","item":{"kind":"message","role":"assistant","content":[{"type":"text","text":"A"},{"type":"image"},{"type":"text","text":"B"}]}}}""",
            """{"ev":{"type":"item","item":{"kind":"tool_call","id":"t1","tool":"bash","state":"pending"}}}""",
            """{"ev":{"type":"owner-decision.required","itemId":"t2","tool":"web_fetch","risk":["network"]}}""",
            """{"ev":{"type":"owner-decision.required","itemId":"t2","tool":"other"}}""");
        Assert.Equal((true, "\n\n你：ls\n\nHoop：\nAB"), (state.Busy, state.LiveText));
        Assert.Equal(["t1", "t2"], state.ApprovalIds);
        // The approval at index 1 still describes web_fetch with its network risk. So the later t2
        // frame naming another tool did not replace the first one.
        Assert.Equal(("允许 Hoop for Terminal 使用 web_fetch 吗？", "类型：network"), HoopApproval.Describe(state.Approvals[1]));
        // A tool_result whose callId matches t1 closes that approval, and owner-decision.resolved
        // closes t2, leaving none open.
        var resolved = Fold(state,
            """{"ev":{"type":"item","item":{"kind":"tool_result","callId":"t1"}}}""",
            """{"ev":{"type":"owner-decision.resolved","itemId":"t2"}}""");
        Assert.Empty(resolved.Approvals);

        // The snapshot replaces the earlier live text and approvals instead of adding to them, so
        // "ls" and "AB" are gone. The text delta and the message item both carry "y", yet LiveText
        // holds a single "y". The repeated required event for t3 yields one approval.
        var replayed = Fold(state, """{"snap":{"events":[{"type":"turn.start","prompt":"x"},{"type":"text","delta":"y"},{"type":"item","item":{"kind":"message","content":"y"}},{"type":"owner-decision.required","itemId":"t3"},{"type":"owner-decision.required","itemId":"t3"}]}}""");
        Assert.Equal("\n\n你：x\n\nHoop：\ny", replayed.LiveText);
        Assert.Equal(["t3"], replayed.ApprovalIds);
        // A failed turn.finished clears busy, drops every open approval and puts the reason into
        // Notice.
        var failed = Fold(replayed, """{"ev":{"type":"turn.finished","status":"failed","reason":"quota"}}""");
        Assert.Equal((false, 0, "工作没有完成：quota"), (failed.Busy, failed.Approvals.Count, failed.Notice));
    }
}

public class HoopConversationLayoutTests
{
    /// <summary>
    /// Only the id and title vary; the other constructor arguments are the same fixed values for
    /// every conversation built here.
    /// </summary>
    private static HoopConversation Conversation(string id, string title) => new(id, title, false, [], null, null, null);

    [Fact]
    public void GroupsAndOrderSurviveSaveAndReload()
    {
        // WithKnownOrder seeds the manual order a, b, c. AddGroup trims " Work " to "Work"
        // (checked after reload) and gives each group a generated id, which is read back from
        // Groups.
        var layout = HoopConversationLayout.Empty.WithKnownOrder(["a", "b", "c"]).AddGroup(" Work ").AddGroup("Later");
        var (work, later) = (layout.Groups[0].Id, layout.Groups[1].Id);
        // Trace: Move("c", "a", work) places c before a inside Work, giving c, a, b. Move("a",
        // null, "") sends a to the end with no group, giving c, b, a. MoveGroup puts Later ahead
        // of Work, and Toggle collapses Later.
        layout = (layout with { Sort = HoopConversationSort.Recent }).Move("c", "a", work).Move("a", null, "").MoveGroup(later, work).Toggle(later);
        // Moving into a group id that does not exist throws rather than creating the group.
        Assert.Throws<ArgumentException>(() => layout.Move("a", null, "gone"));

        // After the JSON round trip, WithKnownOrder keeps the saved order c, b, a and appends only
        // the unseen id d.
        var again = HoopConversationLayout.FromJson(layout.ToJson()).WithKnownOrder(["d", "a"]);
        Assert.Equal(["c", "b", "a", "d"], again.Order);
        // The Recent sort set before the moves is not what comes back; the reloaded layout reports
        // "manual".
        Assert.Equal("manual", again.Sort);
        Assert.Equal([("Later", later), ("Work", work)], again.Groups.Select(group => (group.Name, group.Id)));
        // Membership survives the reload: c stays in Work, a has the empty group, and Later is the
        // only collapsed group.
        Assert.Equal((work, "", later), (again.GroupOf("c"), again.GroupOf("a"), Assert.Single(again.Collapsed)));
        HoopConversation[] list = [Conversation("a", "beta"), Conversation("x", "Alpha"), Conversation("c", "gamma")];
        // Ordered follows the saved order and places x, which is absent from Order, after the
        // known ids. With Sort set to "title", the same list is ordered by title instead.
        Assert.Equal(["c", "a", "x"], again.Ordered(list).Select(item => item.Id));
        Assert.Equal(["x", "a", "c"], (again with { Sort = "title" }).Ordered(list).Select(item => item.Id));
        // Removing both groups leaves c ungrouped and empties Collapsed, so nothing still points
        // at a removed group.
        var removed = again.RemoveGroup(later).RemoveGroup(work);
        Assert.Equal(("", 0), (removed.GroupOf("c"), removed.Collapsed.Count));
    }

    [Fact]
    public void ReloadCleansForgedEntries()
    {
        // Forged input: blank and repeated order ids, a repeated group id, a group with id
        // "pinned", a name containing a control character, membership for a conversation z that is
        // not in the order, and an unknown sort.
        var layout = HoopConversationLayout.FromJson("""
            {"order":["a"," ","a","b"],"groups":[{"id":"g","name":" G "},{"id":"g","name":"dup"},{"id":"pinned","name":"P"},{"id":"h","name":"a\u0001b"}],
             "membership":{"a":"g","b":"h","z":"g"},"collapsed":["g","h","g"],"sort":"weird"}
            """);
        // Reading drops the blank and repeated ids. It keeps only the first group g, with its name
        // trimmed, and turns the unknown sort into "manual". It then drops membership and
        // collapsed entries that point at removed groups (h) or unknown conversations (z), leaving
        // a→g and a single collapsed g.
        Assert.Equal(["a", "b"], layout.Order);
        Assert.Equal("manual", layout.Sort);
        Assert.Equal([("g", "G")], layout.Groups.Select(group => (group.Id, group.Name)));
        Assert.Equal(("a", "g"), (Assert.Single(layout.Membership.Keys), Assert.Single(layout.Collapsed)));
        // Malformed JSON yields an empty layout instead of an exception.
        Assert.Empty(HoopConversationLayout.FromJson("{bad").Order);
    }
}

public class HoopDeskTests
{
    [Fact]
    public void DeskLayoutReadsMovesAndRoundTrips()
    {
        // The focus "gone" names no pane, so Read falls back to the first pane, p1.
        var layout = HoopDeskLayout.Read(JsonNode.Parse("""
            {"mode":"grid","ratio":0.3,"focus":"gone","panes":[{"id":"p1","conversation":"c1"},{"id":"p2","conversation":"c_2"},{"id":"p3","conversation":"c3"}]}
            """)!.AsObject());
        Assert.Equal(("grid", 0.3, "p1"), (layout.Mode, layout.Ratio, layout.Focus));
        // Moving p1 onto p3 swaps their places, so the conversations read c3, c_2, c1 after a
        // ToJson/Read round trip. Focus stays with pane p1.
        var moved = HoopDeskLayout.Read(layout.Move("p1", "p3").ToJson());
        Assert.Equal(["c3", "c_2", "c1"], moved.Panes.Select(pane => pane.Conversation));
        Assert.Equal("p1", moved.Focus);
        Assert.Throws<ArgumentException>(() => layout.Move("p1", "p9"));
    }

    /// <summary>
    /// Each row breaks one rule that Read enforces: the mode "tabs", a ratio of 0.9, one
    /// conversation shared by two panes, an upper-case pane id, a slash in a conversation id, and
    /// five panes.
    /// </summary>
    [Theory]
    [InlineData("""{"mode":"tabs","panes":[]}""")]
    [InlineData("""{"mode":"rows","ratio":0.9,"panes":[]}""")]
    [InlineData("""{"mode":"rows","panes":[{"id":"a","conversation":"c"},{"id":"b","conversation":"c"}]}""")]
    [InlineData("""{"mode":"rows","panes":[{"id":"A","conversation":"c"}]}""")]
    [InlineData("""{"mode":"rows","panes":[{"id":"a","conversation":"c/d"}]}""")]
    [InlineData("""{"mode":"rows","panes":[{"id":"a","conversation":"1"},{"id":"b","conversation":"2"},{"id":"c","conversation":"3"},{"id":"d","conversation":"4"},{"id":"e","conversation":"5"}]}""")]
    public void BrokenDeskLayoutsAreRefused(string json) =>
        Assert.Throws<ArgumentException>(() => HoopDeskLayout.Read(JsonNode.Parse(json)!.AsObject()));

    [Fact]
    public void DeskPreferencesPatchNeedsAnImageForCustomWallpaper()
    {
        // The patch nests its values under "desktop". A custom wallpaper also writes the fixed
        // WallpaperFile name next to the multi-window flag and the tray-on-logout choice.
        var custom = HoopDeskPreferences.Patch("custom", true, "keep", imageAvailable: true)["desktop"]!;
        Assert.Equal(("custom", HoopDeskPreferences.WallpaperFile, true, "keep"),
            ((string)custom["wallpaper"]!, (string)custom["wallpaperFile"]!, (bool)custom["multiWindow"]!, (string)custom["trayOnLogout"]!));
        // Any wallpaper other than custom writes an empty wallpaperFile.
        Assert.Equal("", (string)HoopDeskPreferences.Patch("ink", false, "clear", true)["desktop"]!["wallpaperFile"]!);
        // Custom needs an available image. The unknown tray value "drop" and the unknown wallpaper
        // "neon" are refused the same way.
        Assert.Throws<ArgumentException>(() => HoopDeskPreferences.Patch("custom", true, "keep", imageAvailable: false));
        Assert.Throws<ArgumentException>(() => HoopDeskPreferences.Patch("amber", true, "drop", true));
        Assert.Throws<ArgumentException>(() => HoopDeskPreferences.Patch("neon", true, "keep", true));
    }
}

public class HoopFilePreviewTests
{
    [Fact]
    public void KindsChooseTheirPreviewDocument()
    {
        // Kind ignores the case of the extension (Photo.JPG) and looks only at the last extension
        // (x.tar.png is an image). Text files and names without an extension get None.
        string[] names = ["Photo.JPG", "a/x.tar.png", "docs/r.pdf", "s.flac", "v.webm", "notes.txt", "noext"];
        Assert.Equal([HoopFileKind.Image, HoopFileKind.Image, HoopFileKind.Pdf, HoopFileKind.Audio, HoopFileKind.Video, HoopFileKind.None, HoopFileKind.None],
            names.Select(HoopFilePreview.Kind));
        // The preview page always refers to the content as "content" plus the given extension.
        Assert.Contains("<img src=\"content.png\" alt=\"图片预览\">", HoopFilePreview.Document(HoopFileKind.Image, ".png"));
        Assert.Contains("<audio src=\"content.mp3\" controls preload=\"metadata\"></audio>", HoopFilePreview.Document(HoopFileKind.Audio, ".mp3"));
        Assert.Contains("<video src=\"content.mov\"", HoopFilePreview.Document(HoopFileKind.Video, ".mov"));
        // An extension that does not fit the kind is refused, and so is the Pdf kind.
        Assert.Throws<ArgumentException>(() => HoopFilePreview.Document(HoopFileKind.Video, ".png"));
        Assert.Throws<ArgumentException>(() => HoopFilePreview.Document(HoopFileKind.Pdf, ".pdf"));
    }

    [Fact]
    public void UnsafePathsAndForeignResourcesAreRefused()
    {
        // An absolute path, a backslash, a drive letter, a dot segment, an empty segment, a
        // trailing slash, a control character, a blank name and a 2049-character name all classify
        // as None.
        string[] paths = ["/etc/a.png", "a\\b.png", "C:/a.png", "a/../b.png", "./a.png", "a//b.png", "a/", "a\nb.png", " ", new string('a', 2045) + ".png"];
        Assert.All(paths, path => Assert.Equal(HoopFileKind.None, HoopFilePreview.Kind(path)));
        // AllowedResource accepts the file host over https on its default port, about:blank, blob
        // and data addresses. It refuses another port, user info, plain http, other hosts, other
        // about pages and relative addresses.
        string[] allowed = ["https://hoop-native-file.invalid/x.png", "about:blank", "blob:https://x/1", "data:image/png;base64,AA=="];
        string[] refused = ["https://hoop-native-file.invalid:444/x", "https://u@hoop-native-file.invalid/x", "http://hoop-native-file.invalid/x", "https://evil.example/x", "about:config", "x.png"];
        Assert.All(allowed, address => Assert.True(HoopFilePreview.AllowedResource(address)));
        Assert.All(refused, address => Assert.False(HoopFilePreview.AllowedResource(address)));
    }
}

public class HoopHomeShortcutTests
{
    /// <summary>
    /// Relative entries are read against this origin, and absolute entries must share it.
    /// </summary>
    private const string Origin = "https://name.portal.example";

    /// <summary>
    /// The default label is padded so that every accepted shortcut also shows the label being
    /// trimmed.
    /// </summary>
    private static HoopHomeShortcut? Read(string entry, string label = " Build ") =>
        HoopHomeShortcut.Read(Origin, new JsonObject { ["label"] = label, ["entry"] = entry });

    [Fact]
    public void LinkBecomesAShortcut()
    {
        // cwd is percent-decoded to C:\work, and desktop=1 with workspace=1 sets both flags.
        Assert.Equal(new HoopHomeShortcut("Build", "pc-1", "C:\\work", "codex", true, true),
            Read("/chat?computer=pc-1&cwd=C%3A%5Cwork&runner=codex&desktop=1&workspace=1"));
        // An absolute link on the same origin is read too. Without cwd or runner, the result has
        // an empty folder, the runner "hoop" and both flags false, even though workspace=1 and
        // desktop=true are present.
        Assert.Equal(new HoopHomeShortcut("Build", "pc.2", "", "hoop", false, false),
            Read("https://name.portal.example/chat?computer=pc.2&workspace=1&desktop=true"));
    }

    /// <summary>
    /// Rows: another host, user info, the wrong path, no computer, a repeated runner, an unknown
    /// runner, a relative cwd, a newline in cwd, a space in the computer id, and a blank label.
    /// Each yields null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("https://other.portal.example/chat?computer=pc")]
    [InlineData("https://user@name.portal.example/chat?computer=pc")]
    [InlineData("/chats?computer=pc")]
    [InlineData("/chat?cwd=%2Fsrv")]
    [InlineData("/chat?computer=pc&runner=hoop&runner=codex")]
    [InlineData("/chat?computer=pc&runner=gpt")]
    [InlineData("/chat?computer=pc&cwd=work")]
    [InlineData("/chat?computer=pc&cwd=%2Fa%0Ab")]
    [InlineData("/chat?computer=p%20c")]
    [InlineData("/chat?computer=pc", "   ")]
    public void InvalidLinksAreDropped(string entry, string label = "Build") => Assert.Null(Read(entry, label));
}

public sealed class HoopReadingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("hoop-reading-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void PositionsMergeIntoACopyKeepingOtherFields()
    {
        var latest = JsonNode.Parse("""{"Books/a.txt":{"font":"serif","pct":0.1},"Books/b.epub":{"cfi":"epubcfi(/2)","note":"n"}}""")!.AsObject();
        // MergeTextPosition sets pct and scroll to the same fraction and adds ts. The existing
        // font field is kept ahead of them.
        var text = HoopReading.MergeTextPosition(latest, "Books/a.txt", 0.25, 100);
        Assert.Equal("""{"font":"serif","pct":0.25,"scroll":0.25,"ts":100}""", text["Books/a.txt"]!.ToJsonString());
        // MergePosition lays the built position (cfi, pct, ts) over the existing entry and keeps
        // its "note" field.
        var book = HoopReading.MergePosition(text, "Books/b.epub", HoopReading.Position("epubcfi(/6/4!/2)", 0.5, 200));
        Assert.Equal("""{"cfi":"epubcfi(/6/4!/2)","note":"n","pct":0.5,"ts":200}""", book["Books/b.epub"]!.ToJsonString());
        // The merged result is a new object: the other book's entry carries over unchanged, and
        // the input still holds pct 0.1.
        Assert.Equal(text["Books/a.txt"]!.ToJsonString(), book["Books/a.txt"]!.ToJsonString());
        Assert.Equal(0.1, (double)latest["Books/a.txt"]!["pct"]!);
    }

    [Fact]
    public void BadPathsAndPositionsAreRefused()
    {
        var latest = new JsonObject();
        // Refused, in order: an empty segment, a parent segment, a non-text file for a text
        // position, a fraction above 1, a location that is not an epubcfi, a NaN fraction, a
        // parent path for a book, and a position object without pct.
        Action[] refused =
        [
            () => HoopReading.MergeTextPosition(latest, "a//b.txt", 0.5, 1),
            () => HoopReading.MergeTextPosition(latest, "../b.md", 0.5, 1),
            () => HoopReading.MergeTextPosition(latest, "b.pdf", 0.5, 1),
            () => HoopReading.MergeTextPosition(latest, "b.txt", 1.5, 1),
            () => HoopReading.Position("cfi(/6)", 0.5, 1),
            () => HoopReading.Position("epubcfi(/6)", double.NaN, 1),
            () => HoopReading.MergePosition(latest, "../b.epub", HoopReading.Position("epubcfi(/6)", 0.5, 1)),
            () => HoopReading.MergePosition(latest, "b.epub", JsonNode.Parse("""{"cfi":"epubcfi(/6)","ts":1}""")!.AsObject()),
        ];
        Assert.All(refused, call => Assert.Throws<ArgumentException>(call));
    }

    /// <summary>
    /// Writes a zip with the given entries under a random name and returns its path. The using
    /// block closes the archive before the path is handed out, so the file is complete when it is
    /// read.
    /// </summary>
    private string Book(params (string Name, string Text)[] entries)
    {
        var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".epub");
        using (var archive = ZipFile.Open(file, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        return file;
    }

    [Fact]
    public void EpubNeedsSafeEntriesAndAnExistingContentIndex()
    {
        const string container = """<container><rootfiles><rootfile full-path="OEBPS/content.opf"/></rootfiles></container>""";
        // A valid book needs container.xml pointing at a rootfile that exists in the archive.
        HoopReading.ValidateEpub(Book(("META-INF/container.xml", container), ("OEBPS/content.opf", "<package/>")));
        string[] broken =
        [
            Book(("META-INF/container.xml", container)),
            Book(("OEBPS/content.opf", "<package/>")),
            Book(("META-INF/container.xml", container), ("OEBPS/content.opf", ""), ("../evil.txt", "x")),
            Book(("META-INF/container.xml", "<!DOCTYPE c [<!ENTITY e \"x\">]>" + container), ("OEBPS/content.opf", "")),
        ];
        // These fail with ArgumentException: no content index, no container, and an entry named
        // ../evil.txt. A DOCTYPE in container.xml instead surfaces as an XmlException from the XML
        // reader.
        Assert.All(broken[..3], file => Assert.Throws<ArgumentException>(() => HoopReading.ValidateEpub(file)));
        Assert.Throws<System.Xml.XmlException>(() => HoopReading.ValidateEpub(broken[3]));
    }
}

public class HoopReceiptTests
{
    [Fact]
    public void ReceiptRoundTripsAndPrompts()
    {
        // The receipt equals itself after a JSON round trip. Prompt wraps the capability and the
        // result text in a bracketed note after a blank line.
        var receipt = HoopReceipt.Create("https://name.portal.example", "c1", "打开计算器", HoopReceipt.Opened);
        Assert.Equal(receipt, HoopReceipt.FromJson(Json.Parse(receipt.ToJson().ToJsonString())));
        Assert.Equal($"\n\n[这台电脑的执行回执：打开计算器。{HoopReceipt.Opened} 不要把打开界面说成任务完成。]", receipt.Prompt());
        // A JSON prefix holding every field except date, so each check below appends a date or
        // strips one field.
        var fields = $$"""{"id":"{{Guid.Empty}}","origin":"o","conversation":"c","capability":"k","result":"r",""";
        // A numeric date counts seconds from 2001-01-01 UTC, so 86400 is exactly one day later. A
        // date string without an offset is read as UTC.
        Assert.Equal(new DateTimeOffset(2001, 1, 2, 0, 0, 0, TimeSpan.Zero), HoopReceipt.FromJson(Json.Parse(fields + "\"date\":86400}")).Date);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero), HoopReceipt.FromJson(Json.Parse(fields + "\"date\":\"2024-05-01T08:00:00\"}")).Date);
        // A text date, an id that is not a Guid, and a missing result each throw FormatException.
        Assert.Throws<FormatException>(() => HoopReceipt.FromJson(Json.Parse(fields + "\"date\":\"soon\"}")));
        Assert.Throws<FormatException>(() => HoopReceipt.FromJson(Json.Parse(fields.Replace(Guid.Empty.ToString(), "x") + "\"date\":1}")));
        Assert.Throws<FormatException>(() => HoopReceipt.FromJson(Json.Parse(fields.Replace("\"result\":\"r\",", "") + "\"date\":1}")));
    }
}

public class HoopTranscriptCacheTests
{
    [Fact]
    public void HistoryRendersOnceWhileTheLiveReplyGrows()
    {
        HoopTranscriptMessage[] messages = [new(HoopTranscriptRole.Owner, "hi"), new(HoopTranscriptRole.Assistant, "**hello**", 1500, 10)];
        // The expanded ids form a set. Later the same members are given in another order to show
        // the cache compares contents.
        var style = new HoopMarkdownStyle { ExpandedCodeBlocks = new HashSet<string> { "b", "a" } };
        // Compares documents by kind, plain text and spacing of each block, since the cache may
        // return a different instance from a direct render.
        static IEnumerable<(HoopBlockKind, string, double)> Shape(HoopDocument document) =>
            document.Blocks.Select(block => (block.Kind, block.PlainText, block.Style.SpacingBefore));
        var cache = new HoopTranscriptCache();

        // A blank live text " " renders the same as the history alone.
        var history = cache.Render(messages, " ", style, "light");
        Assert.Equal(Shape(HoopMarkdown.Transcript(messages, "", "你", "Hoop", style)), Shape(history));
        // Equal messages, an equal-content expanded set and the same theme return the cached
        // instance itself.
        Assert.Same(history, cache.Render(messages, "", style with { ExpandedCodeBlocks = new HashSet<string> { "a", "b" } }, "light"));
        // Growing live replies are re-rendered, but the history is not: the count stays at 1.
        foreach (var live in new[] { "pa", "part *one*" })
            Assert.Equal(Shape(HoopMarkdown.Transcript(messages, live, "你", "Hoop", style)), Shape(cache.Render(messages, live, style, "light")));
        Assert.Equal(1, cache.HistoryRenderCount);

        // Different messages re-render the history (count 2), and so does a different theme with
        // the same messages (count 3).
        Assert.Equal(Shape(HoopMarkdown.Transcript([], "x", "你", "Hoop", style)), Shape(cache.Render([], "x", style, "light")));
        cache.Render([], "x", style, "dark");
        Assert.Equal(3, cache.HistoryRenderCount);
    }
}

public class HoopNavigationPreferencesTests
{
    private static readonly HoopAddress Address = HoopAddress.Parse("name.portal.example");

    /// <summary>
    /// Fakes the file API. A POST stores the base64-decoded data field; any other request returns
    /// the stored text, or 404 before anything is saved. reread can alter the text read back, to
    /// simulate a changed file.
    /// </summary>
    private static Responder Files(Func<string, string>? reread = null)
    {
        string? stored = null;
        return new Responder(request =>
        {
            if (request.Method == HttpMethod.Post)
            {
                var body = JsonNode.Parse(request.Content!.ReadAsStringAsync().Result)!;
                stored = Encoding.UTF8.GetString(Convert.FromBase64String((string)body["data"]!));
                return Responder.Reply(200, """{"ok":true}""");
            }
            return stored is null ? Responder.Reply(404) : Responder.Reply(200, reread?.Invoke(stored) ?? stored);
        });
    }

    [Fact]
    public async Task PreferencesSaveNormalisedAndReadBack()
    {
        var responder = Files();
        using var api = new HoopApi(Address, handler: responder);
        // With nothing stored, ReadAsync falls back to defaults, which show labels.
        Assert.True((await HoopNavigationPreferences.ReadAsync(api)).ShowLabels);
        // Input with repeated and unknown keys, a padded note, a blank note and an unknown order
        // key.
        var chosen = new HoopNavigationPreferences(false, ["tasks", "settings", "bogus", "apps", "tasks"],
            new Dictionary<string, string> { ["chat"] = "  聊天 ", ["files"] = " ", ["bogus"] = "x" }, ["files", "bogus", "home", "settings"]);
        await chosen.SaveAsync(api);

        // Request 0 is the read above, and request 1 is the upload made by SaveAsync.
        var (put, _) = responder.Seen[1];
        Assert.Equal("/api/mind/files/put", put.RequestUri!.AbsolutePath);
        var read = await HoopNavigationPreferences.ReadAsync(api);
        // The padded note is trimmed. The blank note falls back to the section's own label for
        // Files.
        Assert.Equal((false, "聊天", "文件"), (read.ShowLabels, read.Label("chat"), read.Label(HoopRailSection.Files)));
        // Unknown and repeated keys are dropped, and settings is not kept as hidden, which the
        // Visible check below confirms.
        Assert.Equal(["apps", "tasks"], read.Hidden);
        // The saved keys files and home lead, and unknown keys are dropped. The remaining sections
        // follow, and settings ends the list although it was placed third.
        Assert.Equal(["files", "home", "chat", "memory", "calendar", "tasks", "spaces", "apps", "network", "terminal", "browser", "search", "settings"], read.OrderedKeys);
        Assert.Equal(HoopRailSection.Files, read.OrderedRail.First().Section);
        Assert.Equal((false, true), (read.Visible(HoopRailSection.Apps), read.Visible("settings")));
    }

    [Fact]
    public async Task LongNotesOtherVersionsAndChangedReadBackAreRefused()
    {
        // A 25-character note is too long, and version 2 is refused. SaveAsync reads the file back
        // and throws when the stored text differs from what it wrote.
        Assert.Throws<ArgumentException>(() => (HoopNavigationPreferences.Default with { Notes = new Dictionary<string, string> { ["home"] = new('x', 25) } }).Validate());
        Assert.Throws<ArgumentException>(() => HoopNavigationPreferences.Read(new JsonObject { ["version"] = 2 }));
        using var api = new HoopApi(Address, handler: Files(stored => stored.Replace("\"showLabels\":true", "\"showLabels\":false")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => HoopNavigationPreferences.Default.SaveAsync(api));
    }
}

public class SanAppearancePresetTests
{
    private static readonly HoopAddress San = HoopAddress.Parse("san.workspace.example");
    /// <summary>
    /// An existing preset stored with its version, id, creation time and two colours.
    /// </summary>
    private const string Old = """{"version":1,"id":"old-1","name":"旧","createdAt":"2020-01-01T00:00:00.0000000+00:00","background":"#111111","accent":"#222222"}""";

    /// <summary>
    /// Fakes a file store over the dictionary: list returns every name, get looks up a name, and
    /// any other path is treated as an upload that stores the decoded data.
    /// </summary>
    private static Responder Store(Dictionary<string, string> files) => new(request =>
    {
        var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query);
        switch (request.RequestUri.AbsolutePath)
        {
            case "/api/mind/files/list":
                return Responder.Reply(200, new JsonObject { ["entries"] = new JsonArray(files.Keys.Select(name => (JsonNode?)new JsonObject { ["name"] = name }).ToArray()) }.ToJsonString());
            case "/api/mind/files/get":
                // Skips the preset directory and its separator to get the bare file name used as
                // the key.
                return Responder.Reply(200, files[query["path"]![(SanAppearancePreset.Directory.Length + 1)..]]);
            default:
                var body = JsonNode.Parse(request.Content!.ReadAsStringAsync().Result)!;
                files[(string)body["name"]!] = Encoding.UTF8.GetString(Convert.FromBase64String((string)body["data"]!));
                return Responder.Reply(200, """{"ok":true}""");
        }
    });

    [Fact]
    public async Task CustomColoursArchiveOnceAndListNewestFirst()
    {
        var files = new Dictionary<string, string> { ["old-1.json"] = Old, ["notes.txt"] = "x" };
        var responder = Store(files);
        using var api = new HoopApi(San, handler: responder);
        // Archiving custom colours into an empty library saves a new preset with a trimmed name
        // and upper-case colours.
        var saved = await SanAppearancePreset.ArchiveAsync(api, new SanAppearance(1, "custom", "#fafafa", "#0a0b0c"), [], " 晨 ");
        Assert.Equal(("晨", "#FAFAFA", "#0A0B0C"), (saved!.Name, saved.Background, saved.Accent));

        var library = await SanAppearancePreset.ReadAllAsync(api);
        // ReadAllAsync skips notes.txt and lists presets newest first by creation time.
        Assert.Equal([saved.Id, "old-1"], library.Select(preset => preset.Id));
        // Archiving colours the library already holds returns the existing preset. A non-custom
        // appearance returns null. Neither sends another request.
        var requests = responder.Seen.Count;
        Assert.Equal(saved, await SanAppearancePreset.ArchiveAsync(api, new SanAppearance(1, "custom", "#FAFAFA", "#0A0B0C"), library));
        Assert.Null(await SanAppearancePreset.ArchiveAsync(api, new SanAppearance(1, "nord", "#FAFAFA", "#0A0B0C"), library));
        Assert.Equal(requests, responder.Seen.Count);
    }

    [Fact]
    public async Task ForeignOriginsAndMisnamedPresetsAreRefused()
    {
        // The handler throws if called, so the refusal for another origin happens before any
        // request is sent.
        using var other = new HoopApi(HoopAddress.Parse("name.portal.example"), handler: new Responder(_ => throw new InvalidOperationException()));
        await Assert.ThrowsAsync<ArgumentException>(() => SanAppearancePreset.ReadAllAsync(other));
        using var api = new HoopApi(San, handler: Store(new() { ["new-2.json"] = Old }));
        // A file whose name does not match the id inside it is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => SanAppearancePreset.ReadAllAsync(api));
        // An underscore in the id and a three-digit colour both fail Validate.
        Assert.Throws<ArgumentException>(() => new SanAppearancePreset(1, "a_b", "n", "2020-01-01", "#000000", "#FFFFFF").Validate());
        Assert.Throws<ArgumentException>(() => new SanAppearancePreset(1, "a", "n", "2020-01-01", "#FFF", "#FFFFFF").Validate());
    }
}

public class HoopConversationDesignTests
{
    [Fact]
    public void StepNamesKnownToolsAndPassesOthersThrough() =>
        Assert.Equal(["运行命令", "读取文件", "搜索网页", "用了工具", "执行操作", "mcp_fetch"],
            new[] { "bash", "read_file", "web_search", "tool", "any", "mcp_fetch" }.Select(HoopConversationDesign.Step));
}

public class SharedClientDeviceTests
{
    [Fact]
    public void ControlIsOnOnlyForLiteralRemoteEnabledAndAValidHostId()
    {
        // The platform is always "windows" here. Control is on only when remote.enabled is the
        // JSON literal true and hostId is valid.
        static SharedClientDeviceInfo Parse(string json) => SharedClientDevice.Parse(Encoding.UTF8.GetBytes(json));
        Assert.Equal(new SharedClientDeviceInfo("windows", "pc-1.a", true), Parse("""{"hostId":"pc-1.a","remote":{"enabled":true}}"""));
        Assert.False(Parse("""{"hostId":"pc","remote":{"enabled":"true"}}""").ControlEnabled);
        var unknown = new SharedClientDeviceInfo("windows", null, false);
        // A host id with a space, a missing host id and broken JSON all give the same unknown
        // result: no id and control off.
        Assert.All(new[] { """{"hostId":"p c","remote":{"enabled":true}}""", """{"remote":{"enabled":true}}""", "{bad" }, json => Assert.Equal(unknown, Parse(json)));
    }
}
