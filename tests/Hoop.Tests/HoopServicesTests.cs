/*
 * Runs the trade, talk, preview, project-workspace and desktop clients of HoopCore against a
 * stubbed HTTP handler, so no network is used. Each test builds a Responder that maps a request to
 * a canned reply and wraps it in a HoopApi for one fixed address. It then drives a client and
 * inspects the recorded requests through Seen or Calls(). Two kinds of check recur: the exact
 * method, path, query and JSON body a call produces, and which inputs are refused before anything
 * is recorded. Some stubs read captured locals, so reassigning those locals changes later replies.
 */
using System.Text.Json.Nodes;
using HoopCore;

namespace Hoop.Tests;

/// <summary>
/// Covers account-scoped trade reads, the equity curve parser, and the multi-step setup with its
/// failure reporting.
/// </summary>
public class HoopTradeTests
{
    private static readonly HoopAddress Address = HoopAddress.Parse("name.portal.example");
    private const string Password = "correct horse battery";

    [Fact]
    public async Task ReadsCarryTheAccountAndRejectFailedReplies()
    {
        // Every reply is HTTP 200, so any failure below comes from the reply body and shows how
        // the client turns body content into errors.
        var responder = new Responder(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/trade/positions" => Responder.Reply(200, """[{"symbol":"BTC"}]"""),
            "/api/trade/config" => Responder.Reply(200, """{"config":{"sim":true}}"""),
            "/api/trade/orders" => Responder.Reply(200, """{"ok":false,"error":"closed"}"""),
            _ => Responder.Reply(200, "[1]"),
        });
        using var api = new HoopApi(Address, handler: responder);
        var trade = new HoopTradeApi(api);
        // The positions route answers with a bare array, and ReadAsync exposes it under a
        // "positions" key. AccountPath appends the account as the query string.
        Assert.Equal("BTC", (await trade.ReadAsync(HoopTradeApi.AccountPath("/positions", "real")))["positions"]![0]!["symbol"]!.ToString());
        Assert.Equal("""{"sim":true}""", (await trade.ConfigAsync())["config"]!.ToJsonString());
        // A 200 reply with ok false and an error string becomes a HoopConnectionException with
        // status 409 and the error text as its code.
        var rejected = await Assert.ThrowsAsync<HoopConnectionException>(() => trade.ReadAsync(HoopTradeApi.AccountPath("/orders?limit=5", "test")));
        Assert.Equal((409, "closed"), (rejected.Status, rejected.Code));
        // The summary route returns the bare array [1], which, unlike the positions array, is
        // reported as Incompatible.
        Assert.Equal(HoopConnectionErrorKind.Incompatible, (await Assert.ThrowsAsync<HoopConnectionException>(() => trade.ReadAsync("/summary"))).Kind);
        // Both failed reads are still recorded, so reply checks run after the request is sent.
        // AccountPath joins the account with & when the path already has a query.
        Assert.Equal(["/api/trade/positions?account=real", "/api/trade/config", "/api/trade/orders?limit=5&account=test", "/api/trade/summary"],
            responder.Seen.Select(seen => seen.Request.RequestUri!.PathAndQuery));
        // Account names are case-sensitive: "real" and "test" pass, but "Real" is refused.
        Assert.Throws<ArgumentException>(() => HoopTradeApi.AccountPath("/positions", "Real"));
    }

    [Fact]
    public void CurveKeepsTheLastValidPointsInTimeOrder()
    {
        // Three entries are dropped: the one with value "x", the one with value 1e16, and the bare
        // number 5. The rest come back sorted by ts, and a missing bench stays null.
        var raw = JsonNode.Parse("""[{"ts":3,"value":7,"bench":5},{"ts":1,"value":4},{"ts":2,"value":"x"},{"ts":4,"value":1e16},5,{"ts":0,"value":6,"bench":9}]""")!.AsArray();
        var curve = HoopTradeCurve.Read(raw);
        Assert.Equal([new HoopTradePoint(0, 6, 9), new HoopTradePoint(1, 4, null), new HoopTradePoint(3, 7, 5)], curve);
        // Range covers both values and benches: values 6, 4 and 7 with benches 9 and 5 give (4,
        // 9).
        Assert.Equal((4d, 9d), HoopTradeCurve.Range(curve));
        // A single value of 5 is widened by one on each side to (4, 6). An empty curve gets the
        // fixed range (0, 1).
        Assert.Equal((4d, 6d), HoopTradeCurve.Range([new HoopTradePoint(1, 5, null)]));
        Assert.Equal((0d, 1d), HoopTradeCurve.Range([]));
        // Of 601 points with ts 0 to 600, only 600 are kept and the first is ts 1, so the oldest
        // point is the one discarded.
        var history = HoopTradeCurve.Read(JsonNode.Parse("[" + string.Join(",", Enumerable.Range(0, 601).Select(i => $$"""{"ts":{{i}},"value":1}""")) + "]")!.AsArray());
        Assert.Equal((600, 1d), (history.Count, history[0].Timestamp));
    }

    [Fact]
    public async Task SetupSendsEachStepWithThePasswordAndCompletes()
    {
        // The config GET returns notificationOptions with an extra "custom" field, and every POST
        // returns ok true.
        var responder = new Responder(request => request.Method == HttpMethod.Get
            ? Responder.Reply(200, """{"config":{"notificationOptions":{"filled":false,"custom":1}}}""")
            : Responder.Reply(200, """{"ok":true}"""));
        using var api = new HoopApi(Address, handler: responder);
        var options = new HoopTradeSetupOptions("real", 2, ["trend", "grid"], 50, 20, "deepseek", true, false);
        // Key and secret are passed padded with spaces; the exchange body below shows them
        // trimmed.
        var completed = await new HoopTradeSetup(api).RunAsync(options, Password, " k ", " s ");

        // RunAsync returns completed step labels in order. Six labels cover seven requests because
        // the last step reads the config and then writes it back.
        Assert.Equal(["保存基本资料", "保存交易所连接", "确认交易账户", "设置交易风险", "启用交易策略", "启用交易试算"], completed);
        var sent = responder.Calls();
        Assert.Equal([("POST", "/api/trade/profile"), ("POST", "/api/trade/exchange"), ("POST", "/api/trade/real-trading"), ("POST", "/api/trade/risk"),
            ("POST", "/api/trade/strategyPreferences"), ("GET", "/api/trade/config"), ("POST", "/api/trade/config")], sent.Select(s => (s.Item1, s.Item2)));
        // Every POST body carries the password, including the final config write.
        Assert.All(sent.Where(s => s.Item1 == "POST"), s => Assert.Equal(Password, Json.Parse(s.Item3!).GetProperty("password").GetString()));
        Assert.Equal($$"""{"key":"k","secret":"s","password":"{{Password}}"}""", sent[1].Item3);
        // The real-trading step confirms with the account name, "real" here.
        Assert.Equal($$"""{"enable":true,"model":"accountOnce","confirmation":"real","password":"{{Password}}"}""", sent[2].Item3);
        Assert.Equal($$"""{"preset":"balanced","password":"{{Password}}"}""", sent[3].Item3);
        Assert.Equal($$"""{"version":1,"revision":0,"snapshot":{"strategies":["trend","grid"]},"password":"{{Password}}"}""", sent[4].Item3);
        // The written config keeps the notificationOptions from the GET, unknown "custom" field
        // included, next to values taken from the options such as learningBudgetCapUsd 20 and
        // aiProvider "deepseek".
        Assert.Equal($$$"""{"config":{"sim":true,"dailySafetyCapUsd":0,"learningBudgetCapUsd":20,"aiProvider":"deepseek","orderRiskCapPct":10,"drawdownLimitPct":20,"autoAccountLadder":false,"notificationOptions":{"filled":false,"custom":1}},"password":"{{{Password}}}"}""", sent[6].Item3);
    }

    [Fact]
    public async Task SetupRefusesBadInputBeforeSendingAndReportsAFailedStep()
    {
        // Only the risk route answers "{}" without an ok flag; every other route confirms.
        var responder = new Responder(request => Responder.Reply(200, request.RequestUri!.AbsolutePath == "/api/trade/risk" ? "{}" : """{"ok":true}"""));
        using var api = new HoopApi(Address, handler: responder);
        var setup = new HoopTradeSetup(api);
        var options = new HoopTradeSetupOptions("test", 5, ["news"], 1, 1, "keyproxy", false, false);
        // A duplicate strategy, a zero DailyCap and a too-short password are each refused, and the
        // empty Seen list shows nothing was sent. With the test account and no key or secret, the
        // exchange step is never sent.
        await Assert.ThrowsAsync<ArgumentException>(() => setup.RunAsync(options with { Strategies = ["news", "news"] }, Password));
        await Assert.ThrowsAsync<ArgumentException>(() => setup.RunAsync(options with { DailyCap = 0 }, Password));
        await Assert.ThrowsAsync<ArgumentException>(() => setup.RunAsync(options, "short"));
        Assert.Empty(responder.Seen);

        // The unconfirmed risk reply raises HoopTradeSetupException naming that step, marked
        // Uncertain, with only the earlier steps listed as completed. No request follows the
        // failed step.
        var failed = await Assert.ThrowsAsync<HoopTradeSetupException>(() => setup.RunAsync(options, Password));
        Assert.Equal(("设置交易风险", true), (failed.Step, failed.Uncertain));
        Assert.Equal(["保存基本资料", "确认交易账户"], failed.Completed);
        Assert.Equal(["/api/trade/profile", "/api/trade/real-trading", "/api/trade/risk"], responder.Seen.Select(seen => seen.Request.RequestUri!.AbsolutePath));
    }
}

/// <summary>
/// Covers talk routes tied to list, read and write operations, plus the helpers that build
/// messages, amounts and share links.
/// </summary>
public class HoopTalkTests
{
    private static readonly HoopAddress Address = HoopAddress.Parse("name.portal.example");
    /// <summary>
    /// Peer is a 64-character id and Share a same-origin link with a 43-character token; the
    /// refusal test varies both.
    /// </summary>
    private static readonly string Peer = new('a', 64);
    private static readonly string Share = "https://name.portal.example/t/" + new string('Z', 43);

    [Fact]
    public async Task TalkReadsListsAndWritesOnListedRoutes()
    {
        var responder = new Responder(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/hoop/contacts" => Responder.Reply(200, """[{"id":"c1"}]"""),
            "/api/hoop/thread" => Responder.Reply(200, """{"messages":[]}"""),
            "/api/hoop/shares" => Responder.Reply(200, $$"""{"ok":true,"url":"{{Share}}"}"""),
            _ => Responder.Reply(200, """{"ok":true,"id":"m1"}"""),
        });
        using var api = new HoopApi(Address, handler: responder);
        var talk = new HoopTalkApi(api);
        Assert.Equal("c1", (await talk.ListAsync("/contacts"))[0]!["id"]!.ToString());
        Assert.Equal("[]", (await talk.ReadAsync("/thread?peer=" + Peer))["messages"]!.ToJsonString());
        // Message trims the text and adds an empty files array.
        Assert.Equal("m1", (await talk.WriteAsync("/send", HoopTalkApi.Message(Peer, "  hi  ")))["id"]!.ToString());
        // Amount trims and normalizes, so " 5.50 " is sent as the string "5.5".
        await talk.WriteAsync("/money/send", new JsonObject { ["to"] = Peer, ["amount"] = HoopTalkApi.Amount(" 5.50 ") });
        // Capability returns the url from a write reply when it belongs to api.Origin.
        Assert.Equal(Share, HoopTalkApi.Capability(api.Origin, await talk.WriteAsync("/shares", new JsonObject())));

        Assert.Equal([
            ("GET", "/api/hoop/contacts", null),
            ("GET", "/api/hoop/thread?peer=" + Peer, null),
            ("POST", "/api/hoop/send", $$"""{"to":"{{Peer}}","text":"hi","files":[]}"""),
            ("POST", "/api/hoop/money/send", $$"""{"to":"{{Peer}}","amount":"5.5"}"""),
            ("POST", "/api/hoop/shares", "{}"),
        ], responder.Calls());
    }

    [Fact]
    public async Task UnlistedRoutesAndBadMessagesAreRefusedBeforeSending()
    {
        var responder = new Responder(_ => Responder.Reply(200, "{}"));
        using var api = new HoopApi(Address, handler: responder);
        var talk = new HoopTalkApi(api);
        // Each route is bound to one operation, so reading the write route /send is refused. A CR
        // LF in a path, a query on a write and the unlisted /admin are refused too.
        await Assert.ThrowsAsync<ArgumentException>(() => talk.ReadAsync("/send"));
        await Assert.ThrowsAsync<ArgumentException>(() => talk.ListAsync("/contacts\r\nX-Evil: 1"));
        await Assert.ThrowsAsync<ArgumentException>(() => talk.WriteAsync("/send?to=x", new JsonObject()));
        await Assert.ThrowsAsync<ArgumentException>(() => talk.WriteAsync("/admin", new JsonObject()));
        Assert.Empty(responder.Seen);

        // "bob" is refused as a peer id, while the 64-character Peer passes.
        Assert.Throws<ArgumentException>(() => HoopTalkApi.Message("bob", "hi"));
        Assert.Throws<ArgumentException>(() => HoopTalkApi.Message(Peer, "  "));
        // Blank text alone is refused, and so is a file whose sha256 is "nope". Empty text with a
        // file whose sha256 has 64 characters passes.
        Assert.Throws<ArgumentException>(() => HoopTalkApi.Message(Peer, "", [new JsonObject { ["sha256"] = "nope" }]));
        Assert.Equal("", HoopTalkApi.Message(Peer, "", [new JsonObject { ["sha256"] = new string('0', 64) }])["text"]!.ToString());
        // A zero amount is refused even when written with decimals.
        Assert.Throws<ArgumentException>(() => HoopTalkApi.Amount("0.00"));
        // Capability returns null, not an exception, for a link on another host or a link with a
        // query.
        Assert.Null(HoopTalkApi.Capability(api.Origin, new JsonObject { ["url"] = Share.Replace("name.", "other.") }));
        Assert.Null(HoopTalkApi.Capability(api.Origin, new JsonObject { ["url"] = Share + "?x=1" }));
    }
}

/// <summary>
/// Covers publishing, listing, auditing, sharing and deleting preview pages, link checks, and a
/// project session that must be switched to auto mode.
/// </summary>
public class HoopPreviewTests
{
    private static readonly HoopAddress Address = HoopAddress.Parse("name.portal.example");
    private static readonly string Page = "https://name.portal.example/p/" + new string('A', 43);

    [Fact]
    public async Task PagesArePublishedListedSharedAndDeleted()
    {
        // GET calls receive a page list; every other method receives ok with the page link.
        var responder = new Responder(request => Responder.Reply(200,
            request.Method == HttpMethod.Get ? """{"pages":[{"id":"p-1"}]}""" : $$"""{"ok":true,"url":"{{Page}}"}"""));
        using var api = new HoopApi(Address, handler: responder);
        var preview = new HoopPreviewApi(api);
        // Format maps "notes.MD" to "markdown" regardless of case, and ownerOnly false is sent as
        // access "capability".
        Assert.Equal(Page, preview.Link(await preview.PublishAsync("T", "# hi", HoopPreviewApi.Format("notes.MD")!, ownerOnly: false)));
        Assert.Equal("p-1", (await preview.ListAsync())["pages"]![0]!["id"]!.ToString());
        await preview.AuditAsync();
        await preview.ShareAsync("p-1");
        await preview.RevokeAsync("p-1");
        await preview.DeleteAsync("p-1");

        // Share and revoke are bodyless POSTs, audit asks for limit=80, and delete uses DELETE on
        // the page path.
        Assert.Equal([
            ("POST", "/api/preview/v1/pages", """{"title":"T","content":"# hi","format":"markdown","access":"capability"}"""),
            ("GET", "/api/preview/v1/pages", null),
            ("GET", "/api/preview/v1/audit?limit=80", null),
            ("POST", "/api/preview/v1/pages/p-1/share", null),
            ("POST", "/api/preview/v1/pages/p-1/revoke", null),
            ("DELETE", "/api/preview/v1/pages/p-1", null),
        ], responder.Calls());
    }

    [Fact]
    public async Task BadIdsContentAndForeignLinksAreRefused()
    {
        var responder = new Responder(_ => Responder.Reply(200, "{}"));
        using var api = new HoopApi(Address, handler: responder);
        var preview = new HoopPreviewApi(api);
        // Page ids that contain path or query characters are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => preview.ShareAsync("../x"));
        await Assert.ThrowsAsync<ArgumentException>(() => preview.DeleteAsync("a?b"));
        await Assert.ThrowsAsync<ArgumentException>(() => preview.PublishAsync("T", "x", "pdf", true));
        // Content of 1,048,577 two-byte characters exceeds the size limit and is refused before
        // sending.
        await Assert.ThrowsAsync<ArgumentException>(() => preview.PublishAsync("T", new string('é', 1024 * 1024 + 1), "text", true));
        Assert.Empty(responder.Seen);
        Assert.Null(HoopPreviewApi.Format("a.exe"));
        // Unlike Capability, Link throws for a foreign host or a 44-character token rather than
        // returning null.
        Assert.Throws<InvalidOperationException>(() => preview.Link(new JsonObject { ["url"] = Page.Replace("name.", "other.") }));
        Assert.Throws<InvalidOperationException>(() => preview.Link(new JsonObject { ["url"] = Page + "A" }));
    }

    [Fact]
    public async Task ProjectSessionIsReadyOnlyOnceTheDeviceConfirmsAutoMode()
    {
        // The stub captures conv and stream, so reassigning them later changes the start reply and
        // the event stream.
        string conv = "c1", stream = """{"ev":{"type":"command.result","name":"mode","ok":true,"text":"permission for this session: auto"}}""";
        var responder = new Responder(request => request.RequestUri!.AbsolutePath == "/api/mind/code/start"
            ? Responder.Reply(200, $$$"""{"job":{"conv":"{{{conv}}}"}}""")
            : Responder.Reply(200, "data: " + stream + "\n\n", "text/event-stream"));
        using var api = new HoopApi(Address, handler: responder);
        // PrepareAsync posts a start request whose prompt is "/mode auto", then reads the event
        // stream for that conversation. It returns once a successful mode command.result reports
        // auto.
        await HoopProjectWorkspace.PrepareAsync(api, "c1", "/srv/app", "h1", "p1", effort: "deep");
        Assert.Equal(["/api/mind/code/start", "/api/mind/code/stream?conv=c1"], responder.Seen.Select(seen => seen.Request.RequestUri!.PathAndQuery));
        // The promptId is the given id with ":mode" appended, and runner and agency are fixed.
        Assert.Equal("""{"conv":"c1","prompt":"/mode auto","promptId":"p1:mode","cwd":"/srv/app","host":"h1","runner":"codex","agency":"ask","effort":"deep"}""", responder.Seen[0].Body);

        // A relative working directory is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => HoopProjectWorkspace.PrepareAsync(api, "c1", "srv/app", "h1", "p1"));
        stream = """{"ev":{"type":"command.result","name":"mode","ok":false}}""";
        // A mode result with ok false fails, and so does a stream that ends with done and no
        // confirmation.
        await Assert.ThrowsAsync<InvalidOperationException>(() => HoopProjectWorkspace.PrepareAsync(api, "c1", "/srv/app", "h1", "p1"));
        stream = """{"done":true}""";
        await Assert.ThrowsAsync<InvalidOperationException>(() => HoopProjectWorkspace.PrepareAsync(api, "c1", "/srv/app", "h1", "p1"));
        // When the start reply names a different conversation, PrepareAsync throws straight away;
        // the single new request shows the stream was never opened.
        conv = "other";
        var before = responder.Seen.Count;
        await Assert.ThrowsAsync<InvalidOperationException>(() => HoopProjectWorkspace.PrepareAsync(api, "c1", "/srv/app", "h1", "p1"));
        Assert.Equal("/api/mind/code/start", responder.Seen.Skip(before).Single().Request.RequestUri!.AbsolutePath);
    }
}

/// <summary>
/// Covers mapping a view position onto a display, sending desktop actions to a host, decoding
/// captures, and turning device replies into errors.
/// </summary>
public class HoopDesktopTests
{
    private static readonly HoopAddress Address = HoopAddress.Parse("name.portal.example");
    /// <summary>
    /// These nine bytes are the image content that must survive the base64 round trip.
    /// </summary>
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0];

    [Fact]
    public async Task ClickAndCaptureReachTheChosenDisplay()
    {
        var responder = new Responder(_ => Responder.Reply(200, $$$"""{"desktop":{"ok":true,"image":"data:image/png;base64,{{{Convert.ToBase64String(Png)}}}"}}"""));
        using var api = new HoopApi(Address, handler: responder);
        var desktop = new HoopDesktopApi(new HoopWorkspaceApi(api), "pc1");
        var screen = HoopDesktopScreen.Read(JsonNode.Parse("""{"x":-1920,"y":0,"width":1920,"height":1080}"""))!;
        // Point maps a position in a 1000 by 500 view onto the 1920 by 1080 display at x -1920. A
        // position at x 10 falls outside the mapped area and gives null.
        Assert.Null(screen.Point(10, 250, 1000, 500, 1920, 1080));
        // The position (500, 250) lands at x -960, y 540: half of 1920 past the left edge at
        // -1920, and half of 1080.
        var details = screen.Point(500, 250, 1000, 500, 1920, 1080)!.ToJson();
        await desktop.CallAsync("click", JsonValue.Create("d2"), details);
        Assert.Equal(Png, HoopDesktopApi.ImageBytes(await desktop.CallAsync("capture")));

        // CallAsync puts action and displayId into the sent body without adding them to the
        // caller's details object.
        Assert.False(details.ContainsKey("action"));
        Assert.Equal([
            ("POST", "/api/mind/hosts/pc1/desktop", """{"x":-960,"y":540,"action":"click","displayId":"d2"}"""),
            ("POST", "/api/mind/hosts/pc1/desktop", """{"action":"capture"}"""),
        ], responder.Calls());
    }

    [Fact]
    public async Task BadCallsAreRefusedAndDeviceRefusalsThrowInOrder()
    {
        var reply = "{}";
        var responder = new Responder(_ => Responder.Reply(200, reply));
        using var api = new HoopApi(Address, handler: responder);
        var desktop = new HoopDesktopApi(new HoopWorkspaceApi(api), "pc1");
        // Each of these is refused before sending: an unknown action, text with a control
        // character, a non-string display id, and a host id with path characters.
        await Assert.ThrowsAsync<ArgumentException>(() => desktop.CallAsync("shell"));
        await Assert.ThrowsAsync<ArgumentException>(() => desktop.CallAsync("text", details: new JsonObject { ["text"] = "a\u0007" }));
        await Assert.ThrowsAsync<ArgumentException>(() => desktop.CallAsync("click", new JsonObject()));
        await Assert.ThrowsAsync<ArgumentException>(() => new HoopDesktopApi(new HoopWorkspaceApi(api), "../x").CallAsync("status"));
        Assert.Empty(responder.Seen);

        // A reply without a desktop object is reported as Incompatible.
        Assert.Equal(HoopConnectionErrorKind.Incompatible, (await Assert.ThrowsAsync<HoopConnectionException>(() => desktop.CallAsync("status"))).Kind);
        // Each device refusal becomes an InvalidOperationException whose message contains the
        // paired fragment. The first reply has both supported and remoteEnabled false yet expects
        // the first fragment, so a missing feature is reported ahead of a disabled switch.
        foreach (var (answer, cause) in new[]
        {
            ("""{"ok":false,"supported":false,"remoteEnabled":false}""", "尚未提供"), ("""{"ok":false,"remoteEnabled":false,"screenCapture":false}""", "开关已关闭"),
            ("""{"ok":false,"permissions":{"accessibility":false}}""", "管理权限"), ("""{"error":"busy"}""", "没有确认"),
        })
        {
            reply = $$"""{"desktop":{{answer}}}""";
            Assert.Contains(cause, (await Assert.ThrowsAsync<InvalidOperationException>(() => desktop.CallAsync("status"))).Message);
        }
        // A gif data URL is refused, and so is base64 given under a data field.
        Assert.Throws<ArgumentException>(() => HoopDesktopApi.ImageBytes(new JsonObject { ["image"] = "data:image/gif;base64," + Convert.ToBase64String(Png) }));
        Assert.Throws<ArgumentException>(() => HoopDesktopApi.ImageBytes(new JsonObject { ["data"] = Convert.ToBase64String(new byte[9]) }));
    }
}
