/*
 * Holds the shared test helpers and checks the server-facing and stateful parts of HoopCore:
 * address parsing, login and cookies, markdown rendering, the terminal run fold, the terminal host
 * socket client, VPN import, release manifests and update receipts, the local state file, and
 * HoopApi. Responder replaces the HTTP handler, so requests stay in the process and are recorded
 * for later checks. Json returns a JsonElement that outlives its parsed document, so fold
 * functions can hold on to it.
 */
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HoopCore;
using HoopCore.Markdown;

namespace Hoop.Tests;

/// <summary>A loopback responder inside the process: every request is answered by the test.</summary>
internal sealed class Responder(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Requests and their bodies in arrival order, so tests can check what was sent and count the
    /// calls.
    /// </summary>
    public readonly List<(HttpRequestMessage Request, string? Body)> Seen = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        // An already-cancelled token throws here, before the request is recorded.
        cancellation.ThrowIfCancellationRequested();
        // The request is recorded before respond runs, so it appears in Seen even when the
        // supplied function throws.
        Seen.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellation)));
        return respond(request);
    }

    /// <summary>Every call seen, as (method, path and query, body).</summary>
    public List<(string, string, string?)> Calls() =>
        [.. Seen.Select(seen => (seen.Request.Method.Method, seen.Request.RequestUri!.PathAndQuery, seen.Body))];

    /// <summary>
    /// The int is cast straight to HttpStatusCode, so codes without a named value such as 429 still
    /// work. The body is UTF-8 and defaults to JSON.
    /// </summary>
    public static HttpResponseMessage Reply(int status, string body = "", string type = "application/json") =>
        new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, type) };
}

internal static class Json
{
    public static JsonElement Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Clone is needed because the root element becomes unusable once the using statement
        // disposes the document.
        return document.RootElement.Clone();
    }
}

public class HoopAddressTests
{
    [Fact]
    public void NamedHostBecomesHttpsOrigin()
    {
        // A bare host becomes an https origin on port 443.
        var plain = HoopAddress.Parse("name.portal.example");
        Assert.Equal(("https://name.portal.example", "name.portal.example", 443), (plain.Origin, plain.Host, plain.EffectivePort));
        // A full URL is trimmed and lower-cased, and its path, query and fragment are dropped
        // while the explicit port is kept.
        var full = HoopAddress.Parse("  https://Name.Example.com:8443/path?q=1#top ");
        Assert.Equal(("https://name.example.com:8443", 8443), (full.Origin, full.EffectivePort));
    }

    /// <summary>
    /// Refused rows: a bare two-label domain, a www host, http, user info, an IP literal, an empty
    /// label, and null.
    /// </summary>
    [Theory]
    [InlineData("example.com")]
    [InlineData("www.example.com")]
    [InlineData("http://name.example.com")]
    [InlineData("https://user:pw@name.example.com")]
    [InlineData("https://127.0.0.1")]
    [InlineData("name..example.com")]
    [InlineData(null)]
    public void AccountSitesAndOtherSchemesAreRefused(string? text)
    {
        // TryParse reports failure with a null address, while Parse throws with the Address kind.
        Assert.False(HoopAddress.TryParse(text, out var address));
        Assert.Null(address);
        Assert.Equal(HoopConnectionErrorKind.Address, Assert.Throws<HoopConnectionException>(() => HoopAddress.Parse(text ?? "")).Kind);
    }
}

public class HoopLoginTests
{
    private static readonly Uri LoginUrl = new("https://name.portal.example/login");
    /// <summary>
    /// A fixed time far in the future, so a cookie expiring in 2099 already counts as expired.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2100, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task SignInPostsTheFormAndKeepsFamilyCookiesSessionFirst()
    {
        // Every request gets a 302 to /auth/state with three cookies, one of them outside the hoop
        // family.
        var responder = new Responder(_ =>
        {
            var reply = Responder.Reply(302);
            reply.Headers.Location = new Uri("/auth/state", UriKind.Relative);
            reply.Headers.TryAddWithoutValidation("Set-Cookie", "hoop_member_ui=1; Path=/");
            reply.Headers.TryAddWithoutValidation("Set-Cookie", "hoop_session=s1; Path=/; HttpOnly; Secure");
            reply.Headers.TryAddWithoutValidation("Set-Cookie", "tracker=x; Path=/");
            return reply;
        });
        using var login = new HoopLogin(HoopAddress.Parse("name.portal.example"), responder);
        // The username has a space, the password has an ampersand, and the code is padded, to
        // check the form encoding.
        var outcome = await login.SignInAsync("a b", "p&w", code: " 123456 ");

        Assert.Equal(HoopLoginResult.Success, outcome.Result);
        // Only the hoop cookies are kept, session first, and their domain is set to the host. The
        // tracker cookie is dropped.
        Assert.Equal(["hoop_session", "hoop_member_ui"], outcome.Cookies.Select(cookie => cookie.Name));
        Assert.True(outcome.Cookies[0].HttpOnly && outcome.Cookies[0].Secure);
        Assert.Equal("name.portal.example", outcome.Cookies[0].Domain);
        var (request, body) = Assert.Single(responder.Seen);
        Assert.Equal((HttpMethod.Post, LoginUrl), (request.Method, request.RequestUri));
        Assert.Equal("https://name.portal.example", request.Headers.GetValues("Origin").Single());
        // The form encodes a space as %20 and & as %26, carries the redirect path in rd, and sends
        // the code trimmed.
        Assert.Equal("username=a%20b&password=p%26w&rd=%2Fauth%2Fstate&code=123456", body);
    }

    /// <summary>
    /// Rows: 429 is Busy. A 2fa redirect on the same origin, relative or absolute, asks for a
    /// second factor; the same redirect to another host, or a Location on a 200, is rejected. So
    /// are a redirect back to /login, an empty session value, an expired session cookie and an
    /// unknown session name.
    /// </summary>
    [Theory]
    [InlineData(429, null, "hoop_session=s", HoopLoginResult.Busy)]
    [InlineData(200, null, "hoop_member_ui=1|gram_session=s", HoopLoginResult.Success)]
    [InlineData(302, "/login/2fa", "hoop_member_ui=1", HoopLoginResult.SecondFactorRequired)]
    [InlineData(303, "https://name.portal.example/login/2fa", "", HoopLoginResult.SecondFactorRequired)]
    [InlineData(302, "https://other.portal.example/login/2fa", "", HoopLoginResult.Rejected)]
    [InlineData(200, "/login/2fa", "", HoopLoginResult.Rejected)]
    [InlineData(302, "/login?e=1", "", HoopLoginResult.Rejected)]
    [InlineData(200, null, "hoop_session=", HoopLoginResult.Rejected)]
    [InlineData(200, null, "hoop_session=s; Expires=Thu, 01 Jan 2099 00:00:00 GMT", HoopLoginResult.Rejected)]
    [InlineData(200, null, "other_session=s", HoopLoginResult.Rejected)]
    public void OutcomeClassifiesTheResponse(int status, string? location, string cookies, HoopLoginResult expected)
    {
        var setCookies = cookies.Split('|', StringSplitOptions.RemoveEmptyEntries);
        var outcome = HoopLogin.Outcome(status, location is null ? null : new Uri(location, UriKind.RelativeOrAbsolute), setCookies, LoginUrl, Now);
        Assert.Equal(expected, outcome.Result);
        // Any result other than Success carries no cookies.
        if (expected != HoopLoginResult.Success) Assert.Empty(outcome.Cookies);
    }

    [Fact]
    public void ErrorStatusesThrow()
    {
        // A 404 means Incompatible. A 500 is Rejected with its status kept, even when a cookie was
        // sent.
        Assert.Equal(HoopConnectionErrorKind.Incompatible, Assert.Throws<HoopConnectionException>(() => HoopLogin.Outcome(404, null, [], LoginUrl, Now)).Kind);
        var rejected = Assert.Throws<HoopConnectionException>(() => HoopLogin.Outcome(500, null, ["hoop_member_ui=1"], LoginUrl, Now));
        Assert.Equal((HoopConnectionErrorKind.Rejected, 500), (rejected.Kind, rejected.Status));
    }

    [Fact]
    public void CookieJarSendsOnlyLiveSameHostCookiesOnMatchingPaths()
    {
        // Expiry is measured against the Unix epoch here. Cookie e expires exactly then and is
        // dropped; f expires one second later and is kept.
        var now = DateTimeOffset.UnixEpoch;
        HoopCookie[] cookies =
        [
            new("a", "1", ".Name.Portal.Example"),
            new("b", "2", "portal.example"),
            new("c", "3", "name.portal.example", "/api"),
            new("d", "4", "name.portal.example", "/apix"),
            new("e", "5", "name.portal.example", Expires: now),
            new("f", "6", "name.portal.example", "", now.AddSeconds(1)),
            new("g", "7", "name.portal.example", Secure: true),
        ];
        // a matches despite its leading dot and capitals. b is on the parent domain and is not
        // sent. c's /api matches /api/x, but d's /apix does not. The Secure cookie g is sent only
        // over https.
        Assert.Equal([("a", "1"), ("c", "3"), ("f", "6"), ("g", "7")],
            HoopCookieJar.Eligible(cookies, new Uri("https://name.portal.example/api/x"), now));
        Assert.Equal([("a", "1"), ("c", "3"), ("f", "6")],
            HoopCookieJar.Eligible(cookies, new Uri("http://name.portal.example/api/x"), now));
    }
}

public class MarkdownTests
{
    [Fact]
    public void HeadingListAndUnsafeLinkRender()
    {
        // The closing ## is stripped and bullets render as "•" plus a tab. The javascript link
        // stays as text, with its target in full-width parentheses, and gets no LinkUri.
        var document = HoopMarkdown.Body("## 标题 ##\n\n- 一\n- 二\n\n[打开](javascript:alert(1))");
        Assert.Equal([HoopBlockKind.Heading, HoopBlockKind.ListItem, HoopBlockKind.ListItem, HoopBlockKind.Paragraph],
            document.Blocks.Select(block => block.Kind));
        Assert.Equal((2, "标题"), (document[0].HeadingLevel, document[0].PlainText));
        Assert.Equal("•\t二", document[2].PlainText);
        Assert.Equal("打开（javascript:alert(1)）", document[3].PlainText);
        Assert.All(document.AllRuns, run => Assert.Null(run.LinkUri));
    }

    [Fact]
    public void OnlySafeTargetsBecomeLinks()
    {
        // Only https, http and mailto targets become links, and the title "t" is dropped. The
        // javascript autolink stays literal text. The data and ftp links become text followed by
        // their target.
        var document = HoopMarkdown.Body("[a](https://x.example/p \"t\") <mailto:me@x.example> <javascript:x> [b](data:text/html,x) [f](ftp://files.example/a)\n\n> [**c**](http://y.example)");
        var links = document.AllRuns.Where(run => run.LinkUri is not null).Select(run => (run.Text, run.LinkUri)).ToList();
        Assert.Equal([("a", "https://x.example/p"), ("mailto:me@x.example", "mailto:me@x.example"), ("c", "http://y.example")], links);
        Assert.Contains("<javascript:x>", document.PlainText);
        Assert.Contains("b（data:text/html,x） f（ftp://files.example/a）", document.PlainText);
        // Bold inside a link inside a block quote is kept.
        Assert.True(document.AllRuns.Single(run => run.Text == "c").Bold);
    }

    [Fact]
    public void TaskAndOrderedItemsKeepTheirMarkers()
    {
        // Checked and unchecked task items get distinct markers, and the continuation line joins
        // its item with a space. The ordered item keeps its number and does not read [x] as a
        // task. The list nested under it sits at level 2 with its own bullet.
        var document = HoopMarkdown.Body("- [x] done\n- [ ] open\n  more\n\n7. [x] literal\n    - deep");
        Assert.Equal(["☑", "☐", "7.", "▪"], document.Blocks.Select(block => block.ListMarker));
        Assert.Equal(["☑\tdone", "☐\topen more", "7.\t[x] literal", "▪\tdeep"], document.Blocks.Select(block => block.PlainText));
        Assert.Equal(2, document[3].ListLevel);
        Assert.NotEqual(document[0].MarkerKind, document[1].MarkerKind);
        Assert.Equal(HoopListMarkerKind.Ordered, document[2].MarkerKind);
    }

    [Fact]
    public void TableAlignsColumnsByDisplayWidth()
    {
        // Widths count display columns, so each CJK character counts as 2: 名称 is 4 wide, and "n"
        // and "12" give 2. A short row is padded with an empty cell. Plain text puts two spaces
        // between columns, drops bold markers and trims trailing padding, so the last row is just
        // "x".
        var block = Assert.Single(HoopMarkdown.Body("| 名称 | n |\n|---|--:|\n| **苹果** | 12 |\n| x |").Blocks);
        var table = block.Table!;
        Assert.Equal([4, 2], table.ColumnWidths);
        Assert.Equal(["名称", "n"], table.Header.Cells);
        Assert.Equal(["x", ""], table.Rows[1].Cells);
        Assert.Equal("名称  n\n苹果  12\nx", block.PlainText);
        // A header of empty cells gives an empty first line in the plain text.
        Assert.Equal("\na  b", Assert.Single(HoopMarkdown.Body("|  |  |\n|---|---|\n| a | b |").Blocks).PlainText);
    }

    [Fact]
    public void CodeSpanKeepsATrailingBackslash()
    {
        // The backslash before the closing backtick stays in the code span instead of escaping it.
        var code = Assert.Single(HoopMarkdown.Body(@"打开 `C:\temp\` 文件夹").AllRuns, run => run.FontKind == HoopFontKind.Mono);
        Assert.Equal(@"C:\temp\", code.Text);
    }

    /// <summary>
    /// Rows: "#tag" without a space and seven hashes stay paragraphs. Spaced dashes form a rule,
    /// and a quoted list is one block quote. "-x" is a paragraph while "2)" starts a list item.
    /// Pipes without a delimiter row stay a paragraph. A tilde fence holding a backtick fence is
    /// one code block.
    /// </summary>
    [Theory]
    [InlineData("#tag", HoopBlockKind.Paragraph)]
    [InlineData("####### seven", HoopBlockKind.Paragraph)]
    [InlineData("- - -", HoopBlockKind.ThematicRule)]
    [InlineData("> - quoted", HoopBlockKind.BlockQuote)]
    [InlineData("-x", HoopBlockKind.Paragraph)]
    [InlineData("2) two", HoopBlockKind.ListItem)]
    [InlineData("a | b", HoopBlockKind.Paragraph)]
    [InlineData("~~~\n```\n~~~", HoopBlockKind.CodeBlock)]
    public void LineShapesChooseTheirBlock(string source, HoopBlockKind kind) =>
        Assert.Equal(kind, Assert.Single(HoopMarkdown.Body(source).Blocks).Kind);

    [Fact]
    public void OnlyClosedMultiLineCodeFolds()
    {
        // With CodeDisclosure on, a closed fence with at least two lines folds. Its disclosure
        // names the language and line count, and it has no inlines while folded.
        var style = new HoopMarkdownStyle { CodeDisclosure = true };
        var folded = Assert.Single(HoopMarkdown.Body("```py\na\nb\n```", style).Blocks);
        Assert.True(folded.Folded);
        Assert.Empty(folded.Inlines);
        Assert.Equal(("py · 2 行 · 展开", "a\nb"), (folded.Disclosure!.Text, folded.CodeBody));
        // Adding the block's ToggleId to ExpandedCodeBlocks unfolds it, so its code appears as a
        // single inline.
        var open = Assert.Single(HoopMarkdown.Body("```py\na\nb\n```", style with { ExpandedCodeBlocks = new HashSet<string> { folded.ToggleId! } }).Blocks);
        Assert.False(open.Folded);
        Assert.Equal("a\nb", Assert.Single(open.Inlines).Text);
        // An unclosed fence and a one-line block get no disclosure.
        Assert.Null(Assert.Single(HoopMarkdown.Body("```\na\nb", style).Blocks).Disclosure);
        Assert.Null(Assert.Single(HoopMarkdown.Body("```\na\n```", style).Blocks).Disclosure);
    }

    [Fact]
    public void SseReaderKeepsOnlyDataObjects()
    {
        // Only "data: " lines whose payload parses as a JSON object survive. The line without a
        // space after the colon, the array, the broken JSON and the event line are all dropped.
        var frames = HoopSseReader.Frames(["data: {\"a\":1}", "data:{\"b\":2}", "event: x", "data: [1]", "data: {bad", "", "data: {\"c\":3}"]);
        Assert.Equal(["{\"a\":1}", "{\"c\":3}"], frames.Select(frame => frame.GetRawText()));
    }
}

public class TerminalRunFoldTests
{
    private static TerminalRun Fold(TerminalRun run, params string[] events) =>
        events.Aggregate(run, (current, value) => TerminalRunFold.Event(current, Json.Parse(value)));

    [Fact]
    public void TurnFoldsFromSentPromptToDone()
    {
        // PendingMeansDecision makes a pending tool call wait for the owner. OwnerSent adds owner
        // entry p1 in the Connecting phase.
        var run = TerminalRunFold.OwnerSent(TerminalRun.Empty with { PendingMeansDecision = true }, "p1", "hello", TerminalRunPhase.Connecting);
        // The host accepting p1 marks it delivered and moves the run to Thinking.
        run = TerminalRunFold.Host(run, Json.Parse("""{"type":"prompt.received","id":"p1","state":"accepted"}"""));
        Assert.Equal((TerminalRunPhase.Thinking, HoopPromptState.Delivered), (run.Phase, run.Entries[0].Delivery));
        run = Fold(run,
            """{"type":"turn.start","prompt":" hello ","ts":1000}""",
            """{"type":"text","delta":"Hi"}""",
            """{"type":"text","delta":" there"}""",
            """{"type":"item","item":{"kind":"tool_call","id":"t1","tool":"bash","input":{"command":"ls -la"},"state":"pending"}}""");
        // A pending tool call moves the run to WaitingApproval, and the approval detail comes from
        // the command input.
        Assert.Equal(TerminalRunPhase.WaitingApproval, run.Phase);
        Assert.Equal("ls -la", Assert.Single(run.OpenApprovals).Detail);
        run = Fold(run, """{"type":"owner-decision.resolved","itemId":"t1","decision":"allow"}""");
        Assert.Equal(TerminalRunPhase.Running, run.Phase);
        run = Fold(run,
            """{"type":"item","item":{"kind":"tool_result","callId":"t1","ok":true,"output":"x"}}""",
            """{"type":"usage","input":100,"cacheRead":20,"output":30}""",
            """{"type":"turn.end","ts":4000}""");

        Assert.Equal(TerminalRunPhase.Done, run.Phase);
        Assert.Equal([TerminalRunEntryKind.Owner, TerminalRunEntryKind.Hoop, TerminalRunEntryKind.Tool, TerminalRunEntryKind.Approval],
            run.Entries.Select(entry => entry.Kind));
        Assert.True(run.Entries[0].Matched);
        // Timing runs from ts 1000 to 4000 ms, giving 3s. Tokens add input, cache reads and
        // output: 100 + 20 + 30 = 150. Matched is true because the padded turn.start prompt "
        // hello " still matched the sent entry.
        Assert.Equal("思考 3s · 150 tokens", TerminalRun.TurnLine(run.Entries[0], false, 0));
        Assert.Equal(("Hi there", "done", "allow"), (run.Entries[1].Text, run.Entries[2].State, run.Entries[3].Resolution));
    }

    [Fact]
    public void ReplayedSequencesApplyOnceAndPendingToolsAskOnlyWhenAsked()
    {
        // seq 5 applies once and its replay is skipped. The older seq 3 still applies because it
        // is marked pending, and a frame without seq always applies. The text becomes "abc" and
        // LastSeq stays 5.
        var run = Fold(TerminalRun.Empty,
            """{"type":"text","delta":"a","seq":5}""",
            """{"type":"text","delta":"a","seq":5}""",
            """{"type":"text","delta":"b","seq":3,"pending":true}""",
            """{"type":"text","delta":"c"}""");
        Assert.Equal(("abc", 5L), (Assert.Single(run.Entries).Text, run.LastSeq));
        var tool = """{"type":"item","item":{"kind":"tool_call","id":"t1","tool":"bash","state":"pending"}}""";
        // Without PendingMeansDecision, a pending tool call just runs, with no approval.
        var unasked = Fold(TerminalRun.Empty, tool);
        Assert.Equal((TerminalRunPhase.Running, 0), (unasked.Phase, unasked.OpenApprovals.Count()));
    }

    [Fact]
    public void AnApprovedToolOrAnAnsweredQuestionEndsTheWait()
    {
        // A later "approved" state for the same call closes the approval and returns the run to
        // Running.
        var approved = Fold(TerminalRun.Empty with { PendingMeansDecision = true },
            """{"type":"item","item":{"kind":"tool_call","id":"t1","tool":"bash","state":"pending"}}""",
            """{"type":"item","item":{"kind":"tool_call","id":"t1","tool":"bash","state":"approved"}}""");
        Assert.Equal((TerminalRunPhase.Running, 0), (approved.Phase, approved.OpenApprovals.Count()));
        // Answering the open question returns the run to Thinking.
        var answered = Fold(TerminalRun.Empty,
            """{"type":"owner-question.required","itemId":"q1","question":"which?"}""",
            """{"type":"owner-question.resolved","itemId":"q1","text":"a"}""");
        Assert.Equal((TerminalRunPhase.Thinking, 0), (answered.Phase, answered.OpenQuestions.Count()));
    }

    [Fact]
    public void ExitStopAndDisconnectSettleTheRun()
    {
        var working = Fold(TerminalRun.Empty with { PendingMeansDecision = true },
            """{"type":"turn.start","prompt":"x"}""",
            """{"type":"item","item":{"kind":"tool_call","id":"t1","tool":"bash","state":"pending"}}""");
        // Exit code 2 during work fails the run, puts the code into the notice, and marks the open
        // approval expired.
        var crashed = TerminalRunFold.Host(working, Json.Parse("""{"type":"exited","code":2}"""));
        Assert.Equal(TerminalRunPhase.Failed, crashed.Phase);
        Assert.Contains("（2）", crashed.Notice);
        Assert.Equal("expired", crashed.Entries.Single(entry => entry.Kind == TerminalRunEntryKind.Approval).Resolution);

        // Once a stop is requested, an exited state and an unverified stopped event both keep
        // Stopping. Only the exited event settles it as Stopped, with no notice.
        var stopping = TerminalRunFold.StopRequestedBy(working);
        Assert.Equal(TerminalRunPhase.Stopping, TerminalRunFold.Host(stopping, Json.Parse("""{"type":"state","state":"exited"}""")).Phase);
        Assert.Equal(TerminalRunPhase.Stopping, TerminalRunFold.Host(stopping, Json.Parse("""{"type":"stopped","verified":false}""")).Phase);
        var stopped = TerminalRunFold.Host(stopping, Json.Parse("""{"type":"exited","code":1}"""));
        Assert.Equal((TerminalRunPhase.Stopped, ""), (stopped.Phase, stopped.Notice));

        var sent = TerminalRunFold.OwnerSent(TerminalRun.Empty, "p1", "hi", TerminalRunPhase.Connecting);
        // A disconnect before delivery leaves the prompt Uncertain, and Settle turns Disconnected
        // into Failed. An idle empty run is returned as the same instance.
        var cut = TerminalRunFold.Disconnected(sent);
        Assert.Equal((TerminalRunPhase.Disconnected, HoopPromptState.Uncertain), (cut.Phase, cut.Entries[0].Delivery));
        Assert.Equal(TerminalRunPhase.Failed, TerminalRunFold.Settle(cut).Phase);
        Assert.Same(TerminalRun.Empty, TerminalRunFold.Disconnected(TerminalRun.Empty));
        // A failed send returns to Idle, marks the prompt failed and shows the given text.
        var failed = TerminalRunFold.SendFailed(sent, "p1", "未送达");
        Assert.Equal((TerminalRunPhase.Idle, HoopPromptState.Failed, "未送达"), (failed.Phase, failed.Entries[0].Delivery, failed.Notice));
    }

    [Theory]
    [InlineData(TerminalRunPhase.Running, "running", TerminalRunPhase.Running)]
    [InlineData(TerminalRunPhase.Done, "running", TerminalRunPhase.Thinking)]
    [InlineData(TerminalRunPhase.Thinking, "idle", TerminalRunPhase.Done)]
    [InlineData(TerminalRunPhase.Stopping, "idle", TerminalRunPhase.Stopped)]
    [InlineData(TerminalRunPhase.Failed, "idle", TerminalRunPhase.Failed)]
    [InlineData(TerminalRunPhase.Thinking, "waiting", TerminalRunPhase.WaitingApproval)]
    [InlineData(TerminalRunPhase.Thinking, "unknown", TerminalRunPhase.Thinking)]
    public void HostStateMovesThePhase(TerminalRunPhase from, string state, TerminalRunPhase expected) =>
        Assert.Equal(expected, TerminalRunFold.HostState(TerminalRun.Empty with { Phase = from }, state).Phase);

    [Fact]
    public void RemoteSnapshotKeepsPendingPromptsAndDoneFramesSettle()
    {
        // The snapshot rebuilds the entries from its events but keeps the still-pending local
        // prompt p9 after them. LastSeq comes from the last event, 2.
        TerminalRun Remote(TerminalRun run, string frame) => TerminalRunFold.Remote(run, Json.Parse(frame));
        var run = TerminalRunFold.OwnerSent(TerminalRun.Empty with { Phase = TerminalRunPhase.Thinking }, "p9", "later", TerminalRunPhase.Thinking);
        run = Remote(run, """{"snap":{"events":[{"type":"turn.start","prompt":"first","seq":1},{"type":"text","delta":"ok","seq":2}],"busy":true}}""");
        Assert.Equal(["first", "ok", "later"], run.Entries.Select(entry => entry.Text));
        Assert.Equal((TerminalRunPhase.Thinking, 2L), (run.Phase, run.LastSeq));

        // The second offline frame does not overwrite BeforeOffline with Offline, so coming back
        // online restores Thinking.
        var offline = Remote(Remote(run, """{"host":{"online":false}}"""), """{"host":{"online":false}}""");
        Assert.Equal((TerminalRunPhase.Offline, TerminalRunPhase.Thinking), (offline.Phase, offline.BeforeOffline));
        Assert.Equal(TerminalRunPhase.Thinking, Remote(offline, """{"host":{"online":true}}""").Phase);

        // A done frame with a reason fails the run and names the reason. A stopped done means
        // Stopped, a failed state means Failed, and an empty done keeps Done. A busy snapshot
        // whose meta says exited also fails.
        var ended = Remote(run, """{"done":{"reason":"crash"}}""");
        Assert.Equal(TerminalRunPhase.Failed, ended.Phase);
        Assert.Contains("（crash）", ended.Notice);
        Assert.Equal(TerminalRunPhase.Stopped, Remote(run, """{"done":{"stopped":true}}""").Phase);
        Assert.Equal(TerminalRunPhase.Failed, Remote(run, """{"state":"failed","done":true}""").Phase);
        Assert.Equal(TerminalRunPhase.Done, Remote(run with { Phase = TerminalRunPhase.Done }, """{"done":{}}""").Phase);
        Assert.Equal(TerminalRunPhase.Failed, Remote(run, """{"snap":{"events":[],"busy":true,"meta":{"state":"exited"}}}""").Phase);
    }
}

public class TerminalHostClientTests
{
    [Fact]
    public async Task TheLateReplyOfACancelledRequestDoesNotAnswerTheNextOne()
    {
        // A short unique socket path under the temp folder. The socket is deleted at the end.
        var path = Path.Combine(Path.GetTempPath(), "hoop-host-" + Guid.NewGuid().ToString("n")[..8]);
        using var listener = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix,
            System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
        listener.Bind(new System.Net.Sockets.UnixDomainSocketEndPoint(path));
        listener.Listen();
        // OpenAsync is started before the accept, so the connection is already pending when the
        // host side accepts it.
        var opening = TerminalHostClient.OpenAsync(path);
        await using var host = new System.Net.Sockets.NetworkStream(await listener.AcceptAsync(), ownsSocket: true);
        using var reader = new StreamReader(host);
        using var writer = new StreamWriter(host) { AutoFlush = true };
        // The host speaks first with hello. The line read after ConnectAsync returns is the
        // client's first message, which is discarded.
        await writer.WriteLineAsync("""{"type":"hello","hostId":"h1"}""");
        await using var client = await TerminalHostClient.ConnectAsync(await opening, "t", "tests", _ => { }, _ => { });
        await reader.ReadLineAsync();
        // Reads the next request line from the client and returns its req id.
        async Task<string> Req() => Json.Parse((await reader.ReadLineAsync())!).GetProperty("req").GetString()!;

        using var giveUp = new CancellationTokenSource();
        var first = client.SessionsAsync(giveUp.Token);
        var firstReq = await Req();
        giveUp.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        var second = client.SessionsAsync();
        var secondReq = await Req();
        // The reply for the cancelled first request arrives first. The client has to match replies
        // by req id, so the second call gets "new" and not "old".
        await writer.WriteLineAsync($$"""{"type":"sessions","req":"{{firstReq}}","sessions":[{"id":"old"}]}""");
        await writer.WriteLineAsync($$"""{"type":"sessions","req":"{{secondReq}}","sessions":[{"id":"new"}]}""");
        Assert.Equal("new", Assert.Single(await second).Id);
        File.Delete(path);
    }
}

public class HoopVpnImportTests
{
    private const string Url = "https://name.portal.example/vpn/sub/abc/singbox.json";

    [Fact]
    public async Task LoadFetchesHttpsProfilesAndPassesOtherInputThrough()
    {
        // An https profile is fetched and its body returned unchanged, leading space included.
        var responder = new Responder(_ => Responder.Reply(200, " {\"outbounds\":[]}"));
        Assert.Equal(" {\"outbounds\":[]}", await HoopVpnImport.LoadAsync(Url, responder));
        Assert.Equal(new Uri(Url), Assert.Single(responder.Seen).Request.RequestUri);
        // Input that is not https is returned as-is, and the throwing handler shows no request was
        // made.
        Assert.Equal("hy2://pw@edge.example", await HoopVpnImport.LoadAsync("hy2://pw@edge.example", new Responder(_ => throw new InvalidOperationException())));
        // An https address with user info is refused.
        await Assert.ThrowsAsync<HoopImportException>(() => HoopVpnImport.LoadAsync("https://user@name.portal.example/x"));
    }

    /// <summary>
    /// Rows: 401 and a redirect to the login page mean Authentication; any other redirect is a
    /// download failure. 403 means Permission and 410 Unavailable, while 500 is a download failure.
    /// A 2,000,001-byte body is TooLarge, and an HTML body is InvalidDocument.
    /// </summary>
    [Theory]
    [InlineData(401, null, HoopVpnImport.Authentication)]
    [InlineData(302, "/login?next=/vpn", HoopVpnImport.Authentication)]
    [InlineData(302, "/elsewhere", HoopNetworkHandoff.Download)]
    [InlineData(403, null, HoopVpnImport.Permission)]
    [InlineData(410, null, HoopVpnImport.Unavailable)]
    [InlineData(500, null, HoopNetworkHandoff.Download)]
    [InlineData(200, "declared", HoopNetworkHandoff.TooLarge)]
    [InlineData(200, "html", HoopVpnImport.InvalidDocument)]
    public async Task LoadRefusalsCarryTheirMessage(int status, string? detail, string message)
    {
        var responder = new Responder(_ =>
        {
            var reply = Responder.Reply(status, detail == "html" ? "<html>" : "{}");
            if (detail is "declared") reply.Content = new ByteArrayContent(new byte[2_000_001]);
            if (detail?.StartsWith('/') == true) reply.Headers.Location = new Uri(detail, UriKind.Relative);
            return reply;
        });
        Assert.Equal(message, (await Assert.ThrowsAsync<HoopImportException>(() => HoopVpnImport.LoadAsync(Url, responder))).Message);
    }

    [Fact]
    public void ValidateAndMessageMapping()
    {
        // A JSON object comes back as its text unchanged. An array is InvalidDocument, and
        // 2,000,001 bytes is TooLarge.
        Assert.Equal("\n{}", HoopVpnImport.Validate("\n{}"u8.ToArray()));
        Assert.Equal(HoopVpnImport.InvalidDocument, Assert.Throws<HoopImportException>(() => HoopVpnImport.Validate("[]"u8.ToArray())).Message);
        Assert.Equal(HoopNetworkHandoff.TooLarge, Assert.Throws<HoopImportException>(() => HoopVpnImport.Validate(new byte[2_000_001])).Message);

        (Exception Error, string Message)[] cases =
        [
            (new HoopImportException("自有"), "自有"),
            (HoopConnectionException.Authentication(401), HoopVpnImport.Authentication),
            (HoopConnectionException.Incompatible(404), HoopVpnImport.Unavailable),
            (HoopConnectionException.Rejected(403), HoopVpnImport.Permission),
            (HoopConnectionException.Rejected(500), HoopNetworkHandoff.Download),
            (HoopConnectionException.Busy(), HoopNetworkHandoff.Download),
            (HoopConnectionException.Trust(), HoopVpnImport.Trust),
            (HoopConnectionException.Offline(), HoopVpnImport.Offline),
            (new TaskCanceledException(), HoopVpnImport.Timeout),
            (new HttpRequestException(HttpRequestError.SecureConnectionError), HoopVpnImport.Trust),
            (new HttpRequestException(HttpRequestError.NameResolutionError), HoopVpnImport.Offline),
        ];
        Assert.All(cases, item => Assert.Equal(item.Message, HoopVpnImport.Message(item.Error)));
    }
}

public sealed class ReleaseTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("hoop-release-").FullName;
    /// <summary>
    /// 64 lower-case hex characters, the shape of a SHA-256 digest.
    /// </summary>
    private static readonly string Digest = new('a', 64);

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The product expected by Parse defaults to "hoop".
    /// </summary>
    private static HoopRelease Parse(string json, string? product = "hoop") => HoopRelease.Parse(Encoding.UTF8.GetBytes(json), product);

    [Fact]
    public void ManifestKeepsOnlyVerifiedSafeRows()
    {
        // Builds one artifact row, so each row below varies a single field.
        string Row(string target, string file, int bytes, string sha, bool verified) =>
            $$"""{"target":"{{target}}","file":"{{file}}","bytes":{{bytes}},"sha256":"{{sha}}","verified":{{(verified ? "true" : "false")}}}""";
        // Only the first row survives. The rest have an unverified flag, a parent path, a dot
        // file, zero bytes, an upper-case digest, an empty target, or are not an object at all.
        string[] rows =
        [
            Row("win-x64", "Hoop-Setup.exe", 10, Digest, true), Row("win-arm64", "Hoop-Setup.exe", 10, Digest, false),
            Row("a", "../x.exe", 10, Digest, true), Row("b", ".x", 10, Digest, true), Row("c", "x.exe", 0, Digest, true),
            Row("d", "x.exe", 10, Digest.ToUpperInvariant(), true), Row("", "x.exe", 10, Digest, true), "7",
        ];
        var release = Parse($$"""{"schema":1,"product":"hoop","version":"1.4.0","artifacts":[{{string.Join(",", rows)}}]}""");
        Assert.Equal("win-x64", Assert.Single(release.Artifacts).Target);
        Assert.NotNull(release.For("win-x64"));
        Assert.Null(release.For("win-arm64"));
        // Any version is newer than none, and an equal version is not newer.
        Assert.Equal((true, true, false), (release.IsNewerThan("1.3.9"), release.IsNewerThan(null), release.IsNewerThan("1.4.0")));
    }

    /// <summary>
    /// Rows: schema 2, no schema, another product, no product, a two-part version, a numeric
    /// version, an array and broken JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"schema":2,"version":"1.0.0"}""")]
    [InlineData("""{"version":"1.0.0","product":"hoop"}""")]
    [InlineData("""{"schema":1,"product":"other","version":"1.0.0"}""")]
    [InlineData("""{"schema":1,"version":"1.0.0"}""")]
    [InlineData("""{"schema":1,"product":"hoop","version":"1.0"}""")]
    [InlineData("""{"schema":1,"product":"hoop","version":100}""")]
    [InlineData("[]")]
    [InlineData("{bad")]
    public void BrokenManifestsAreRefused(string json) => Assert.Throws<FormatException>(() => Parse(json));

    /// <summary>
    /// Parts compare as numbers, so 1.10.0 is above 1.9.9, and pre-release and build suffixes are
    /// ignored. An unreadable version ("1.2", a leading space) sorts below any valid one. A valid
    /// version is above null, and an unreadable one equals null.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.2.3", "1.2.4", -1)]
    [InlineData("1.2.3-beta+7", "1.2.3", 0)]
    [InlineData("1.2", "0.0.1", -1)]
    [InlineData(" 1.2.3", "0.0.1", -1)]
    [InlineData("0.0.1", null, 1)]
    [InlineData("x", null, 0)]
    public void CompareOrdersVersions(string? left, string? right, int sign) =>
        Assert.Equal(sign, Math.Sign(HoopRelease.Compare(left, right)));

    [Fact]
    public void DownloadMatchesSizeAndDigest()
    {
        var file = Path.Combine(folder, "setup.exe");
        File.WriteAllBytes(file, "0123456789"u8.ToArray());
        // The expected digest is the lower-case hex SHA-256 of the ten bytes written.
        var artifact = new HoopReleaseArtifact("win-x64", "setup.exe", 10, Convert.ToHexStringLower(SHA256.HashData("0123456789"u8)));
        // Matches needs both the size and the digest to agree, and a missing file is simply false.
        Assert.True(HoopRelease.Matches(file, artifact));
        Assert.False(HoopRelease.Matches(file, artifact with { Bytes = 9 }));
        Assert.False(HoopRelease.Matches(file, artifact with { Sha256 = Digest }));
        Assert.False(HoopRelease.Matches(file + ".missing", artifact));
    }

    [Fact]
    public void UpdateReceiptIsReadOnlyForItsOwnInstaller()
    {
        // The installer must sit under the folder, in a directory named for the version.
        var receipt = new HoopUpdateReceipt("1.2.3", Path.Combine(folder, "1.2.3", "Hoop-Setup.exe"), 10, Digest);
        Assert.Equal(receipt, HoopUpdateReceipt.Read(receipt.ToJson(), folder));
        // A path through x/.. is accepted because it resolves to the same place.
        Assert.Equal(receipt, HoopUpdateReceipt.Read((receipt with { File = Path.Combine(folder, "x", "..", "1.2.3", "Hoop-Setup.exe") }).ToJson(), folder));
        // Forged receipts: another version directory, a relative path, a two-part version, an
        // upper-case digest and zero bytes.
        HoopUpdateReceipt[] forged =
        [
            receipt with { File = Path.Combine(folder, "1.2.4", "Hoop-Setup.exe") },
            receipt with { File = Path.Combine("1.2.3", "Hoop-Setup.exe") },
            receipt with { Version = "1.2" },
            receipt with { Sha256 = Digest.ToUpperInvariant() },
            receipt with { Bytes = 0 },
        ];
        Assert.All(forged, item => Assert.Null(HoopUpdateReceipt.Read(item.ToJson(), folder)));
        // A relative folder, broken JSON and over-long text are all read as no receipt.
        Assert.Null(HoopUpdateReceipt.Read(receipt.ToJson(), "relative"));
        Assert.Null(HoopUpdateReceipt.Read("{bad", folder));
        Assert.Null(HoopUpdateReceipt.Read(receipt.ToJson() + new string(' ', 65536), folder));
    }
}

public sealed class HoopLocalStateTests : IDisposable
{
    private const string Origin = "https://name.portal.example";
    private readonly string folder = Directory.CreateTempSubdirectory("hoop-state-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ChangesSurviveReload()
    {
        // The nested folder does not exist yet, and the reload below shows the state is still
        // written.
        var file = Path.Combine(folder, "nested", "state.json");
        var state = new HoopLocalState(file);
        Assert.Null(state.LoadError);
        state.Connect(HoopAddress.Parse("name.portal.example"));
        state.Select("c1", Origin);
        state.SetDraft(new HoopDraft("hi", HoopDelivery.Uncertain, ["files/Inbox/a.png"]) { PromptId = "p1" }, Origin, "c1");
        // Setting an empty draft removes the c2 draft entirely, so only c1 remains after reload.
        state.SetDraft(new HoopDraft("tmp"), Origin, "c2");
        state.SetDraft(HoopDraft.Empty, Origin, "c2");
        var settings = new HoopComposerSettings(Model: "m", Effort: "high", Agency: "ask", Runner: "codex");
        state.SetComposerSettings(settings, Origin, "c1");
        state.MarkSynced("files/a.txt", Origin);

        var again = new HoopLocalState(file);
        Assert.Null(again.LoadError);
        Assert.Equal((Origin, "c1"), (again.Address, again.Selected(Origin)));
        var (conversation, draft) = Assert.Single(again.Drafts(Origin));
        Assert.Equal(("c1", "hi", HoopDelivery.Uncertain, "p1"), (conversation, draft.Text, draft.Delivery, draft.PromptId));
        Assert.Equal(["files/Inbox/a.png"], draft.Images!);
        Assert.Equal(settings, again.ComposerSettings(Origin, "c1"));
        Assert.False(again.HasComposerSettings(Origin, "c2"));
        Assert.True(again.IsSynced("files/a.txt", Origin));
        Assert.False(again.IsSynced("files/a.txt", "https://other.portal.example"));
        // ClearDraft is written at once, as a fresh instance sees no drafts.
        again.ClearDraft(Origin, "c1");
        Assert.Empty(new HoopLocalState(file).Drafts(Origin));
    }

    /// <summary>
    /// Rows: broken JSON, an array, and a draft with delivery "sent" set LoadError. An unknown
    /// composer mode does not: the file loads, and only those settings are missing.
    /// </summary>
    [Theory]
    [InlineData("{broken", true)]
    [InlineData("[]", true)]
    [InlineData("""{"origins":{"o":{"drafts":{"c":{"text":"x","delivery":"sent"}}}}}""", true)]
    [InlineData("""{"address":"https://a.b.example","origins":{"o":{"composer":{"c":{"mode":"auto"}}}}}""", false)]
    public void UnreadableFileIsKeptAndRefusesChanges(string content, bool broken)
    {
        var file = Path.Combine(folder, "state.json");
        File.WriteAllText(file, content);
        var state = new HoopLocalState(file);
        Assert.Equal(broken, state.LoadError is not null);
        Assert.False(state.HasComposerSettings("o", "c"));
        if (!broken) { Assert.Equal("https://a.b.example", state.Address); return; }
        Assert.Null(state.Address);
        // A state that failed to load refuses changes and leaves the file's text exactly as it
        // was.
        Assert.Throws<InvalidOperationException>(() => state.Select("c", "o"));
        Assert.Equal(content, File.ReadAllText(file));
    }
}

public class HoopApiTests
{
    private static readonly HoopAddress Address = HoopAddress.Parse("name.portal.example");

    [Fact]
    public async Task CallsCarryOriginAndTheHostsCookies()
    {
        var responder = new Responder(_ => Responder.Reply(200, """{"name":"Ada"}"""));
        // The second cookie belongs to another host and must not be sent.
        HoopCookie[] cookies = [new("hoop_session", "s1", "name.portal.example"), new("hoop_session", "x", "other.portal.example")];
        using var api = new HoopApi(Address, HoopCookieJar.Source(() => cookies), responder);
        Assert.Equal("Ada", (await api.IdentityAsync()).Name);
        var request = Assert.Single(responder.Seen).Request;
        Assert.Equal("https://name.portal.example/api/mind/identity", request.RequestUri!.ToString());
        // Each call carries the origin, a Referer with a trailing slash, and only the host's
        // cookie.
        Assert.Equal(("https://name.portal.example", "https://name.portal.example/", "hoop_session=s1"),
            (request.Headers.GetValues("Origin").Single(), request.Headers.GetValues("Referer").Single(), request.Headers.GetValues("Cookie").Single()));
    }

    [Fact]
    public async Task TaskControlSendsItsHeadersAndNothingLeavesTheOrigin()
    {
        var responder = new Responder(_ => Responder.Reply(200, """{"ok":false}"""));
        using var api = new HoopApi(Address, handler: responder);
        // Protocol-relative and relative paths are refused with the Address kind.
        foreach (var path in new[] { "//evil.example/x", "api/x" })
            Assert.Equal(HoopConnectionErrorKind.Address, Assert.Throws<HoopConnectionException>(() => api.Request(path)).Kind);
        // The unknown action "kill" is refused before anything is sent, as the empty Seen shows.
        await Assert.ThrowsAsync<HoopConnectionException>(() => api.ControlTaskAsync("t1", "kill"));
        Assert.Empty(responder.Seen);
        // A stop call returns the ok field (false here) and sends the task and action headers with
        // a JSON body holding the id.
        Assert.False(await api.ControlTaskAsync("t1", "stop"));
        var (request, body) = Assert.Single(responder.Seen);
        Assert.Equal(("t1", "stop", """{"id":"t1"}"""),
            (request.Headers.GetValues("X-Hoop-Task").Single(), request.Headers.GetValues("X-Hoop-Action").Single(), body));
    }

    /// <summary>
    /// Rows: a redirect and an unknown 403 mean Authentication. A known error code makes 403 or 404
    /// Rejected and keeps the code, while a plain 404 is Incompatible. 409 and 500 are Rejected,
    /// and 429 is Busy. A 200 whose body is not a JSON object is Incompatible.
    /// </summary>
    [Theory]
    [InlineData(302, "", HoopConnectionErrorKind.Authentication, null)]
    [InlineData(403, """{"error":"other"}""", HoopConnectionErrorKind.Authentication, null)]
    [InlineData(403, """{"error":"err.badpw"}""", HoopConnectionErrorKind.Rejected, "err.badpw")]
    [InlineData(404, "", HoopConnectionErrorKind.Incompatible, null)]
    [InlineData(404, """{"error":"err.host_offline"}""", HoopConnectionErrorKind.Rejected, "err.host_offline")]
    [InlineData(409, "not json", HoopConnectionErrorKind.Rejected, null)]
    [InlineData(429, "", HoopConnectionErrorKind.Busy, null)]
    [InlineData(500, "", HoopConnectionErrorKind.Rejected, null)]
    [InlineData(200, "[1]", HoopConnectionErrorKind.Incompatible, null)]
    [InlineData(200, "{bad", HoopConnectionErrorKind.Incompatible, null)]
    public async Task ResponsesMapToConnectionErrors(int status, string body, HoopConnectionErrorKind kind, string? code)
    {
        using var api = new HoopApi(Address, handler: new Responder(_ => Responder.Reply(status, body)));
        var error = await Assert.ThrowsAsync<HoopConnectionException>(() => api.JsonAsync("/api/x"));
        Assert.Equal((kind, code), (error.Kind, error.Code));
    }

    [Fact]
    public async Task TransportFailuresAreClassified()
    {
        // Runs one request through a handler that throws the given failure and returns the
        // resulting error kind.
        async Task<HoopConnectionErrorKind> Kind(Exception failure)
        {
            using var api = new HoopApi(Address, handler: new Responder(_ => throw failure));
            return (await Assert.ThrowsAsync<HoopConnectionException>(() => api.JsonAsync("/api/x"))).Kind;
        }
        // A TLS AuthenticationException inside the transport error means Trust, and any other
        // transport error means Offline.
        Assert.Equal(HoopConnectionErrorKind.Trust, await Kind(new HttpRequestException("tls", new AuthenticationException())));
        Assert.Equal(HoopConnectionErrorKind.Offline, await Kind(new HttpRequestException("down")));
        using var api = new HoopApi(Address, handler: new Responder(_ => Responder.Reply(200, "{}")));
        // An already-cancelled token surfaces as cancellation, not as a connection error.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.JsonAsync("/api/x", cancellation: new CancellationToken(true)));
    }

    [Fact]
    public async Task StreamDeliversEventFramesOnlyFromEventStreams()
    {
        var accepted = 0;
        var events = new List<string>();
        // Streams a fixed body with the given status and content type, counting onAccepted calls
        // and collecting every delivered frame.
        async Task Stream(int status, string type)
        {
            using var api = new HoopApi(Address, handler: new Responder(_ =>
                Responder.Reply(status, "data: {\"a\":1}\n\nevent: x\ndata: [2]\ndata: {\"b\":2}\n", type)));
            await api.StreamAsync("/api/mind/chat/stream", onAccepted: () => accepted++, onEvent: frame => events.Add(frame.GetRawText()));
        }
        // Only JSON-object data is delivered. The frame after "event: x" still delivers {"b":2},
        // but [2] is dropped.
        await Stream(200, "text/event-stream");
        Assert.Equal(1, accepted);
        Assert.Equal(["{\"a\":1}", "{\"b\":2}"], events);
        // A 200 that is not an event stream is Incompatible.
        Assert.Equal(HoopConnectionErrorKind.Incompatible, (await Assert.ThrowsAsync<HoopConnectionException>(() => Stream(200, "application/json"))).Kind);
        // A 204 neither accepts nor delivers, so the count stays at 1.
        await Stream(204, "text/event-stream");
        Assert.Equal(1, accepted);
    }

    [Fact]
    public async Task VpnProfileFollowsTheSubscriptionOnThePairedHostOnly()
    {
        // A member reads the subscription from /api/mind/vpn/sub, and anyone else from
        // /vpn-sub.json. The profile is then fetched from the singbox_url the subscription names.
        async Task<string> Profile(string principal, string singbox)
        {
            var subscription = principal == "member" ? "/api/mind/vpn/sub" : "/vpn-sub.json";
            using var api = new HoopApi(Address, handler: new Responder(request => request.RequestUri!.AbsolutePath switch
            {
                "/api/mind/whoami" when principal == "401" => Responder.Reply(401),
                "/api/mind/whoami" => Responder.Reply(200, $$"""{"principal":"{{principal}}"}"""),
                { } path when path == subscription => Responder.Reply(200, $$"""{"schema":"{{HoopVpnSubscription.Expected}}","singbox_url":"{{singbox}}"}"""),
                "/vpn/sub/abc/singbox.json" => Responder.Reply(200, """{"outbounds":[]}"""),
                _ => Responder.Reply(404),
            }));
            return await api.VpnProfileAsync();
        }
        const string own = "https://name.portal.example/vpn/sub/abc/singbox.json";
        Assert.Equal("""{"outbounds":[]}""", await Profile("member", own));
        Assert.Equal("""{"outbounds":[]}""", await Profile("owner", own));
        // The singbox URL must be on the paired origin with no query string, and a 401 from whoami
        // is Authentication.
        Assert.Equal(HoopConnectionErrorKind.Incompatible, (await Assert.ThrowsAsync<HoopConnectionException>(() => Profile("member", "https://evil.example/vpn/sub/abc/singbox.json"))).Kind);
        Assert.Equal(HoopConnectionErrorKind.Incompatible, (await Assert.ThrowsAsync<HoopConnectionException>(() => Profile("member", own + "?x=1"))).Kind);
        Assert.Equal(HoopConnectionErrorKind.Authentication, (await Assert.ThrowsAsync<HoopConnectionException>(() => Profile("401", own))).Kind);
    }
}
