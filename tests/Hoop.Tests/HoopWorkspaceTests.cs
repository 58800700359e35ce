/*
 * Tests the Hoop client's workspace layer: mail and JMAP calls, memory discussion requests,
 * network agent actions, shared settings, spaces, workspace saves, browser offers, archive sync
 * and session feeds. The network-facing tests give a HoopApi a Responder that records each request
 * and returns canned replies. They then compare the recorded method, path and body with the
 * expected values, and use Seen to prove that refused input sent nothing. Queued replies are
 * consumed strictly in call order, so the order of calls in a test must match the order of its
 * replies.
 */
using System.Text;
using System.Text.Json.Nodes;
using HoopCore;

namespace Hoop.Tests;

/// <summary>
/// File-scoped helpers shared by the test classes below and invisible outside this file.
/// </summary>
file static class Wire
{
    public static readonly HoopAddress Address = HoopAddress.Parse("name.portal.example");

    /// <summary>
    /// AsObject throws if the parsed JSON is not an object, so a malformed fixture fails loudly
    /// instead of yielding null.
    /// </summary>
    public static JsonObject Object(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>Answers each call with the next reply in order.</summary>
    public static Responder Replies(params string[] replies)
    {
        // Dequeue throws once the queue is empty, so any request beyond the listed replies fails
        // the test.
        var queue = new Queue<string>(replies);
        return new Responder(_ => Responder.Reply(200, queue.Dequeue()));
    }
}

public class HoopMailTests
{
    /// <summary>
    /// Wraps a payload as a one-entry methodResponses array under the call id "native", the same id
    /// the expected requests below use.
    /// </summary>
    private static string Native(string method, string payload) => $$"""{"methodResponses":[["{{method}}",{{payload}},"native"]]}""";

    [Fact]
    public async Task MailboxCallsCarryTheMailboxAndReadTheNativeReply()
    {
        // Replies line up with the five calls: two plain ok answers for the draft action and
        // account add, then Mailbox/set, Email/set and Email/get. The Email/get reply deliberately
        // lists m2 before m1.
        var responder = Wire.Replies("""{"ok":true}""", """{"ok":true}""",
            Native("Mailbox/set", """{"created":{"native":{"id":"f9"}}}"""),
            Native("Email/set", """{"updated":{"m1":null,"m2":null}}"""),
            Native("Email/get", """{"list":[{"id":"m2","receivedAt":"2024-02-01T00:00:00Z"},{"id":"m1","receivedAt":"2024-01-01T00:00:00Z"}]}"""));
        using var api = new HoopApi(Wire.Address, handler: responder);
        var mail = new HoopMailApi(new HoopWorkspaceApi(api), "box1");

        await mail.DraftActionAsync("send", 7);
        // The padded localPart " ada.l " is expected to arrive trimmed as "ada.l" in the posted
        // body.
        await mail.AddAccountAsync(Wire.Object("""{"mode":"create","localPart":" ada.l "}"""));
        // The new folder id is read from created.native.id, and the padded name is sent trimmed.
        Assert.Equal("f9", await mail.CreateFolderAsync("acc", " 收件 "));
        // The duplicated m1 is expected once in the update map, and "unread" becomes a null
        // keywords/$seen patch.
        await mail.UpdateMessagesAsync("acc", ["m1", "m2", "m1"], "unread");
        var rows = await mail.MessagesAsync("acc", ["m1", "m2"]);

        // Rows come back in requested-id order (m1, m2) even though the reply listed m2 first.
        Assert.Equal(["m1", "m2"], rows.Select(row => HoopWorkspaceApi.Text(row, "id")));
        Assert.Equal([
            ("POST", "/api/mind/drafts/send?mailbox=box1", """{"uid":7}"""),
            ("POST", "/api/mind/mail/accounts", """{"mode":"create","localPart":"ada.l"}"""),
            ("POST", "/api/mind/jmap?mailbox=box1", """{"methodCalls":[["Mailbox/set",{"accountId":"acc","create":{"native":{"name":"收件"}}},"native"]]}"""),
            ("POST", "/api/mind/jmap?mailbox=box1", """{"methodCalls":[["Email/set",{"accountId":"acc","update":{"m1":{"keywords/$seen":null},"m2":{"keywords/$seen":null}}},"native"]]}"""),
        ], responder.Calls()[..4]);
        // The fifth call is checked only for its method name and ids, so its other arguments are
        // left unpinned.
        var read = Json.Parse(responder.Seen[4].Body!).GetProperty("methodCalls")[0];
        Assert.Equal(("Email/get", """["m1","m2"]"""), (read[0].GetString(), read[1].GetProperty("ids").GetRawText()));
    }

    [Fact]
    public async Task MailRefusesBadInputLocallyAndMapsServerFailures()
    {
        // Only the two UpdateMessagesAsync calls that pass local checks and the CallAsync reach
        // the server. The last reply names Mailbox/get although Mailbox/set is called.
        var responder = Wire.Replies(
            Native("Email/set", """{"notUpdated":{"m1":{"type":"notFound"}}}"""),
            Native("Email/set", """{"updated":{"m1":null}}"""),
            Native("Mailbox/get", "{}"));
        using var api = new HoopApi(Wire.Address, handler: responder);
        var mail = new HoopMailApi(new HoopWorkspaceApi(api), "box1");

        await Assert.ThrowsAsync<ArgumentException>(() => mail.DraftActionAsync("delete", 1));
        await Assert.ThrowsAsync<ArgumentException>(() => mail.AddAccountAsync(Wire.Object("""{"mode":"create","localPart":"a..b"}""")));
        await Assert.ThrowsAsync<ArgumentException>(() => mail.UpdateMessagesAsync("acc", ["m1"], "move"));
        // No recorded request proves the three refusals above happened before anything was sent.
        Assert.Empty(responder.Seen);

        // A notUpdated entry arrives with HTTP 200 but is expected to surface as Rejected with
        // status 409 and the entry's type as the code.
        var item = await Assert.ThrowsAsync<HoopConnectionException>(() => mail.UpdateMessagesAsync("acc", ["m1"], "star"));
        Assert.Equal((HoopConnectionErrorKind.Rejected, 409, "notFound"), (item.Kind, item.Status, item.Code));
        // Both m1 and m2 were requested but only m1 is reported updated, which counts as
        // Incompatible rather than Rejected.
        var partial = await Assert.ThrowsAsync<HoopConnectionException>(() => mail.UpdateMessagesAsync("acc", ["m1", "m2"], "read"));
        var mismatched = await Assert.ThrowsAsync<HoopConnectionException>(() => mail.CallAsync("Mailbox/set", []));
        Assert.Equal((HoopConnectionErrorKind.Incompatible, HoopConnectionErrorKind.Incompatible), (partial.Kind, mismatched.Kind));
    }

    [Fact]
    public void DeliveryNeedsReviewOnlyForAKnownReceiptOfTheSameContent()
    {
        // payload and resaved differ only in savedAt, so that field is not part of the content
        // comparison.
        var payload = Wire.Object("""{"to":["a@x.example"],"subject":"Hi","body":"text","savedAt":1}""");
        var receipt = HoopMailDelivery.Receipt(payload, "uncertain");

        var resaved = Wire.Object("""{"to":["a@x.example"],"subject":"Hi","body":"text","savedAt":2}""");
        var edited = Wire.Object("""{"to":["a@x.example"],"subject":"Hi!","body":"text"}""");
        // Round-tripping through text gives an independent copy, so setting state does not alter
        // receipt.
        var failed = Wire.Object(receipt.ToJsonString());
        failed["state"] = "failed";
        // Expected: review is needed for the resaved copy, but not for a changed subject, for no
        // receipt at all, or for a receipt whose state is failed.
        Assert.Equal((true, false, false, false), (HoopMailDelivery.RequiresReview(receipt, resaved),
            HoopMailDelivery.RequiresReview(receipt, edited), HoopMailDelivery.RequiresReview(null, payload),
            HoopMailDelivery.RequiresReview(failed, payload)));
        // A receipt cannot be created directly in the failed state.
        Assert.Throws<ArgumentException>(() => HoopMailDelivery.Receipt(payload, "failed"));
    }
}

public class HoopMemoryDiscussionTests
{
    [Fact]
    public void RequestCarriesTheSelectedCopyAndTheTrimmedAsk()
    {
        var request = HoopMemoryDiscussion.Request(Wire.Object("""{"id":"m1","title":"T","text":"body"}"""), "  为什么？ ");
        Assert.Equal("memory", HoopWorkspaceApi.Text(request, "purpose"));
        Assert.EndsWith("\n\n主人请求：为什么？", HoopWorkspaceApi.Text(request, "instruction"));
        // The missing source field is rendered as "?" in the input block.
        Assert.Equal("副本 id：m1\n来源：?\n标题：T\n内容：\nbody", HoopWorkspaceApi.Text(request, "input"));

        // A cut that would split a surrogate pair keeps one character fewer.
        var cut = HoopMemoryDiscussion.Request(Wire.Object("""{"id":"m1"}"""), new string('a', 1199) + "😀");
        // 1199 'a' plus the emoji make 1201 UTF-16 units, and the emoji's two surrogate halves sit
        // at positions 1199 and 1200. A cut after 1200 units would land between them, so the ask
        // is expected to keep only the 1199 letters.
        Assert.EndsWith("主人请求：" + new string('a', 1199), HoopWorkspaceApi.Text(cut, "instruction"));

        // A copy without an id and a whitespace-only ask are both refused.
        Assert.Throws<ArgumentException>(() => HoopMemoryDiscussion.Request(Wire.Object("""{"title":"T"}"""), "x"));
        Assert.Throws<ArgumentException>(() => HoopMemoryDiscussion.Request(Wire.Object("""{"id":"m1"}"""), "  "));
    }
}

public class HoopNetworkRequestTests
{
    /// <summary>
    /// Same host as Wire.Address, written as an https origin.
    /// </summary>
    private const string Origin = "https://name.portal.example";

    [Fact]
    public void AgentActionCountsOnlyForItsOwnRequestOriginAndConversation()
    {
        // Each minted request is bound to an origin and a conversation and gets its own Id.
        var request = HoopNetworkRequest.Mint(Origin, "c1");
        // The profile list is passed as raw JSON text and appears verbatim in the instructions,
        // alongside an inspect example that carries the request id.
        var instructions = request.Instructions("""[{"id":"p1","name":"家"}]""");
        Assert.Contains("""当前配置列表（仅名称与ID，无密码）：[{"id":"p1","name":"家"}]""", instructions);
        Assert.Contains($$$"""{"requestID":"{{{request.Id}}}","command":"inspect","payload":{}}""", instructions);

        // CRLF line endings and prose before the fence must still yield a candidate. The payload
        // id is a fresh Guid, so no fixed value matters.
        var reply = "好的。\r\n```hoop-network\r\n" + $$$"""{"requestID":"{{{request.Id}}}","command":"connect","payload":{"id":"{{{Guid.NewGuid()}}}"}}""" + "\r\n```";
        var action = HoopNetworkAgentAction.Candidate(reply, request.Id)!;
        Assert.Equal(("connect", true), (action.Command, request.Matches(action, Origin, "c1")));
        // A different conversation, a different origin, or a freshly minted request with another
        // Id must all fail to match.
        Assert.Equal((false, false, false), (request.Matches(action, Origin, "c2"),
            request.Matches(action, "https://other.portal.example", "c1"), HoopNetworkRequest.Mint(Origin, "c1").Matches(action, Origin, "c1")));
    }
}

public class HoopSharedSettingsTests
{
    [Fact]
    public void DottedPathsReadAndPermissionPatchKeepsOnlyChanges()
    {
        var config = Wire.Object("""{"theme":"dark","notify":{"quiet":"22-07"}}""");
        Assert.Equal("22-07", HoopSharedSettings.Get(config, "notify.quiet")!.GetValue<string>());
        // "theme" holds a string, so descending into it yields null rather than throwing. A
        // missing key likewise yields null.
        Assert.Null(HoopSharedSettings.Get(config, "theme.x"));
        Assert.Null(HoopSharedSettings.Get(config, "notify.routine"));

        var current = Wire.Object("""{"mail":"read","code":"legacy","browser":"read"}""");
        // Expected patch: mail changes and money is new, while code and browser already hold the
        // requested values and are omitted.
        var patch = HoopSharedSettings.PermissionPatch(current,
            new Dictionary<string, string> { ["mail"] = "send", ["code"] = "legacy", ["browser"] = "read", ["money"] = "ask" });
        Assert.Equal("""{"mail":"send","money":"ask"}""", patch.ToJsonString());
    }

    [Fact]
    public void PermissionPatchRefusesUnlistedGroupsAndTiers()
    {
        var current = Wire.Object("""{"mail":"read"}""");
        // An unknown group and an unaccepted tier for a known group are both refused.
        Assert.Throws<ArgumentException>(() => HoopSharedSettings.PermissionPatch(current, new Dictionary<string, string> { ["shell"] = "auto" }));
        Assert.Throws<ArgumentException>(() => HoopSharedSettings.PermissionPatch(current, new Dictionary<string, string> { ["mail"] = "auto" }));
    }
}

public class HoopSpaceTests
{
    [Fact]
    public void SpaceRoundTripsThroughEncodingAndFencedReplies()
    {
        // In the starter space the second section is an actions section whose actions use the
        // modes chat and auto.
        var space = HoopSpace.Starter();
        var bytes = space.Encoded();
        var decoded = HoopSpace.Decode(bytes);
        Assert.Equal(space.ToJson().ToJsonString(), decoded.ToJson().ToJsonString());
        Assert.Equal(["chat", "auto"], decoded.Sections[1].Actions!.Select(action => action.Mode));

        // The closing fence may be followed by a newline, and CRLF inside the fence is tolerated.
        var reply = HoopSpace.Fence + "\r\n" + Encoding.UTF8.GetString(bytes) + "\r\n```\n";
        Assert.Equal(space.Id, HoopSpace.Candidate(reply)?.Id);
        // Any text before the opening fence makes the reply no candidate at all.
        Assert.Null(HoopSpace.Candidate("说明\n" + reply));
        // A fenced object that fails validation yields null rather than an exception.
        Assert.Null(HoopSpace.Candidate(HoopSpace.Fence + "\n{}\n```"));

        // The example a model is shown must itself pass, and an edit carries the existing id.
        var prompt = HoopSpace.GenerationPrompt("改标题", space);
        Assert.Contains(space.Id, prompt);
        // Only the text from the last fence onward is parsed, so the prompt's example must be a
        // complete, valid fenced space.
        var example = HoopSpace.Candidate(prompt[prompt.LastIndexOf(HoopSpace.Fence, StringComparison.Ordinal)..]);
        Assert.Equal(("今日工作", "auto"), (example?.Title, example?.Sections[0].Actions![0].Mode));
    }

    [Fact]
    public void InvalidSpacesAreRefusedWithTheirReason()
    {
        // Each case breaks one rule of the starter space through a with-expression or a decode.
        // The expected Detail strings are matched exactly.
        var space = HoopSpace.Starter();
        var note = space.Sections[0];
        (Func<HoopSpace> Build, string Reason)[] cases =
        [
            (() => (space with { SchemaVersion = 2 }).Validated(), "schemaVersion必须为1"),
            (() => (space with { Id = "{" + space.Id + "}" }).Validated(), "space id无效"),
            (() => (space with { Title = "  " }).Validated(), "标题不能为空"),
            (() => (space with { Sections = [note, note] }).Validated(), "section id重复或无效"),
            (() => (space with { Sections = [note with { Actions = [] }] }).Validated(), "note section字段不匹配"),
            (() => (space with { Sections = [space.Sections[1] with { Actions = [] }] }).Validated(), "actions section字段或数量无效"),
            (() => HoopSpace.Decode("[]"), "不是 JSON 对象"),
            (() => HoopSpace.Decode(space.ToJson().ToJsonString().Replace("\"chat\"", "\"shell\"")), "action mode 无效"),
        ];
        // Every case must throw HoopSpaceException whose Detail equals its listed reason.
        Assert.All(cases, item => Assert.Equal(item.Reason, Assert.Throws<HoopSpaceException>(() => item.Build()).Detail));
    }
}

public class HoopWorkspaceApiTests
{
    [Fact]
    public async Task WorkspaceCallsSendTheirBodiesUnderThePrefix()
    {
        // Every call gets the same reply, so each save sees revision r7 and version 2.1.
        var responder = new Responder(_ => Responder.Reply(200, """{"ok":true,"version":"2.1","revision":"r7"}"""));
        using var api = new HoopApi(Wire.Address, handler: responder);
        var workspace = new HoopWorkspaceApi(api);

        var snapshot = await workspace.ReadAsync("/calendar");
        // The revision r7 read by ReadAsync is carried into the PUT body.
        await workspace.SaveCalendarAsync(snapshot, [new JsonObject { ["title"] = "会" }]);
        // An empty snapshot sends an empty revision string.
        await workspace.SaveCalendarAsync([], []);
        // The padded name " plan " is expected trimmed, with .md appended to form the path.
        await workspace.SaveMemoryAsync(" plan ", "x");
        await workspace.SaveRoutinesAsync(["r1"]);
        // The action is expected both in the path and, through rerun, in the posted body.
        await workspace.ControlTaskAsync("t1", "takeover", rerun: true);

        Assert.Equal("2.1", workspace.Version);
        Assert.Equal([
            ("GET", "/api/mind/calendar", null),
            ("PUT", "/api/mind/calendar", """{"events":[{"title":"会"}],"revision":"r7"}"""),
            ("PUT", "/api/mind/calendar", """{"events":[],"revision":""}"""),
            ("PUT", "/api/mind/memory/plan.md", """{"content":"x"}"""),
            ("PUT", "/api/mind/routines", """{"routines":["r1"]}"""),
            ("POST", "/api/mind/tasks/takeover", """{"id":"t1","rerun":true}"""),
        ], responder.Calls());
        // The last request must also carry the action in the X-Hoop-Action header.
        Assert.Equal("takeover", responder.Seen[^1].Request.Headers.GetValues("X-Hoop-Action").Single());
    }

    [Fact]
    public async Task WorkspaceRefusesPathsAndActionsAndRaisesFailedReplies()
    {
        // ok:false arrives with HTTP 200 but must surface as Rejected, status 409, with the error
        // string as the code.
        var responder = new Responder(_ => Responder.Reply(200, """{"ok":false,"error":"err.revision"}"""));
        using var api = new HoopApi(Wire.Address, handler: responder);
        var workspace = new HoopWorkspaceApi(api);
        // A blank name, either path separator, "..md" and a 158-character name are all refused
        // before sending.
        foreach (var name in new[] { " ", "a/b", "a\\b", "..md", new string('a', 158) })
            await Assert.ThrowsAsync<ArgumentException>(() => workspace.SaveMemoryAsync(name, "x"));
        await Assert.ThrowsAsync<ArgumentException>(() => workspace.ControlTaskAsync("t1", "kill"));
        Assert.Empty(responder.Seen);

        var failed = await Assert.ThrowsAsync<HoopConnectionException>(() => workspace.SaveRoutinesAsync([]));
        Assert.Equal((HoopConnectionErrorKind.Rejected, 409, "err.revision"), (failed.Kind, failed.Status, failed.Code));
    }
}

public class HoopBrowserOfferTests
{
    /// <summary>
    /// script is an extra field that validation is expected to drop.
    /// </summary>
    private const string Offer = """{"sdp":"v=0\r\no=- 1","w":1280,"h":720,"dpr":1.5,"script":"x"}""";

    /// <summary>
    /// The validated offer keeps sdp, w, h and dpr unchanged and drops everything else.
    /// </summary>
    [Fact]
    public void OfferKeepsOnlyTheCheckedFields() =>
        Assert.Equal("""{"sdp":"v=0\r\no=- 1","w":1280,"h":720,"dpr":1.5}""", HoopBrowserOffer.Validate(Wire.Object(Offer)).ToJsonString());

    /// <summary>
    /// Each case breaks one field: sdp without the leading v=0, width 319, a fractional height, dpr
    /// 3.5, and dpr written as a string.
    /// </summary>
    [Theory]
    [InlineData("sdp", "\"o=- 1\"", "Invalid browser offer")]
    [InlineData("w", "319", "Invalid browser viewport")]
    [InlineData("h", "720.5", "Invalid browser viewport")]
    [InlineData("dpr", "3.5", "Invalid browser pixel ratio")]
    [InlineData("dpr", "\"2\"", "Invalid browser pixel ratio")]
    public void OfferOutOfBoundsIsRefused(string key, string value, string message)
    {
        var offer = Wire.Object(Offer);
        offer[key] = JsonNode.Parse(value);
        // The exception message is compared exactly, not just the exception type.
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => HoopBrowserOffer.Validate(offer)).Message);
    }
}

public sealed class HoopArchiveTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("hoop-archive-").FullName;
    private static readonly HoopReceipt Ticket = HoopReceipt.Create("https://name.portal.example", "c1", "apps", HoopReceipt.Opened);

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Every POST answers ok. Each GET takes the next queued entry: null gives 404 and bytes give a
    /// 200 with that body. An extra GET throws on the empty queue.
    /// </summary>
    private static Responder Store(params byte[]?[] gets)
    {
        var queue = new Queue<byte[]?>(gets);
        return new Responder(request => request.Method == HttpMethod.Post ? Responder.Reply(200, """{"ok":true}""")
            : queue.Dequeue() is { } data ? new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(data) }
            : Responder.Reply(404));
    }

    [Fact]
    public async Task MissingFileIsUploadedCheckedAndRecordedOnce()
    {
        var archive = HoopArchive.Receipt(Ticket);
        // First sync: the GET returns 404, then the upload, then a GET returns the same bytes so
        // the upload can be verified.
        var responder = Store(null, archive.Data);
        using var api = new HoopApi(Wire.Address, handler: responder);
        var file = Path.Combine(folder, "state.json");

        await archive.SynchronizeAsync(api, new HoopLocalState(file));
        // The second sync adds no request, because the state file already records the archive as
        // synced for this origin.
        await archive.SynchronizeAsync(api, new HoopLocalState(file));

        // The name is expected to carry the ticket id and 64 lowercase hex characters.
        Assert.Matches($"^pc-receipt-{Ticket.Id}-[0-9a-f]{{64}}\\.json$", archive.Name);
        // The directory is URL-encoded in the query, with / as %2F and the space as %20.
        var get = "/api/mind/files/get?path=Documents%2FHoop%20PC%2F" + archive.Name;
        var put = new JsonObject { ["dir"] = "Documents/Hoop PC", ["name"] = archive.Name, ["data"] = Convert.ToBase64String(archive.Data) };
        Assert.Equal([("GET", get, null), ("POST", "/api/mind/files/put", put.ToJsonString()), ("GET", get, null)], responder.Calls());
        // A fresh HoopLocalState over the same file still reports the archive synced, so the
        // record persists on disk.
        Assert.True(new HoopLocalState(file).IsSynced(archive.Path, api.Origin));
    }

    [Fact]
    public async Task DifferingOrAlteredRemoteFileIsAConflict()
    {
        var archive = HoopArchive.Bytes("Documents/Hoop PC", "a.json", "{}"u8.ToArray());
        var state = new HoopLocalState(Path.Combine(folder, "state.json"));
        // First store: a remote file already exists with different bytes. Second store: the file
        // is missing, but after upload the check returns "{ }", which differs from the uploaded
        // "{}".
        foreach (var responder in new[] { Store("[]"u8.ToArray()), Store(null, "{ }"u8.ToArray()) })
        {
            using var api = new HoopApi(Wire.Address, handler: responder);
            Assert.Equal(409, (await Assert.ThrowsAsync<HoopConnectionException>(() => archive.SynchronizeAsync(api, state))).Status);
        }
        // A conflict must leave no synced record behind.
        Assert.False(state.IsSynced(archive.Path, "https://name.portal.example"));
    }
}

public class HoopSessionFeedTests
{
    [Fact]
    public void FeedKeepsOwnNewerEventsBoundedAndNotesGaps()
    {
        var feed = new HoopSessionFeed("s1");
        // seq is inserted as raw JSON, so "\"2\"" produces a string seq.
        JsonObject Event(string session, string seq) => Wire.Object($$"""{"sessionId":"{{session}}","seq":{{seq}}}""");
        var item = Event("s1", "1");
        // Expected: first s1 event accepted, duplicate seq rejected, other session rejected,
        // string seq rejected, then seq 3 accepted after skipping 2.
        Assert.Equal([true, false, false, false, true],
            new[] { item, Event("s1", "1"), Event("s2", "2"), Event("s1", "\"2\""), Event("s1", "3") }.Select(feed.Accept));
        // Changing the original object after Accept must not change the stored event, so the feed
        // keeps its own copy.
        item["seq"] = 99;
        // Skipping seq 2 sets HasGap, and Cursor is the highest accepted seq, 3.
        Assert.Equal((3L, true, "1"), (feed.Cursor, feed.HasGap, feed.Events[0]["seq"]!.ToJsonString()));

        // This adds seq 4 through 253, giving 252 events in all. The first kept event being 54
        // means the oldest 52 were dropped, which implies a cap of 200.
        foreach (var seq in Enumerable.Range(4, 250)) feed.Accept(Event("s1", seq.ToString()));
        Assert.Equal((HoopSessionFeed.MaximumEvents, "54"), (feed.Events.Count, feed.Events[0]["seq"]!.ToJsonString()));
    }

    [Fact]
    public void RouteNamesSnapshotOrStreamAndRefusesBadInput()
    {
        // Without a cursor the route names the snapshot. With a cursor it names the stream and
        // passes the cursor as a query.
        Assert.Equal(("/api/mind/session-view/s1", "/api/mind/session-view/s1/stream?cursor=5"),
            (HoopSessionFeed.Route("s1"), HoopSessionFeed.Route("s1", 5)));
        // A session id containing path segments is refused, and a negative cursor is out of range.
        Assert.Throws<ArgumentException>(() => HoopSessionFeed.Route("../x"));
        Assert.Throws<ArgumentOutOfRangeException>(() => HoopSessionFeed.Route("s1", -1));
    }
}
