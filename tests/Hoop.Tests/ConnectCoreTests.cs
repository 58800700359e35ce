/*
 * Unit tests for the connect core, run with xUnit. They cover node import from links and JSON,
 * profile library edits and decoding, journal recording and trimming, the control protocol's
 * request parsing and reply lines, the connect state machine's step order and rollback, the
 * throughput meter, and workflow action selection. Each class builds its subject directly and
 * checks results with Assert. The state machine tests drive a fake host that logs each mutating
 * call into Calls and keeps undo records in a dictionary, so call order can be compared as a list.
 */
using System.Text;
using System.Text.Json.Nodes;
using HoopConnect.Core;

namespace Hoop.Tests;

public class NodeImportTests
{
    [Fact]
    public void Hy2LinkBecomesNodeWithDefaultsAndSni()
    {
        // The padded input shows surrounding whitespace is accepted, the sni query sets the server
        // name, and the #Home fragment leaves no trace in the Node.
        var node = Node.ImportText("  hy2://secret@edge.example?sni=front.example#Home  ");
        Assert.Equal(new Node("edge.example", 443, "secret", "front.example"), node);
        // The long hysteria2 scheme is accepted too, and an explicit port replaces the default
        // 443.
        Assert.Equal(8443, Node.ImportText("hysteria2://p@edge.example:8443").ServerPort);
    }

    /// <summary>
    /// Known but refused options (obfs, insecure) are Unsupported, while an empty password, port
    /// 70000 (above 65535) and non-link text are Invalid.
    /// </summary>
    [Theory]
    [InlineData("hy2://p@edge.example?obfs=salamander", NodeErrorKind.Unsupported)]
    [InlineData("hy2://p@edge.example?insecure=1", NodeErrorKind.Unsupported)]
    [InlineData("hy2://@edge.example", NodeErrorKind.Invalid)]
    [InlineData("hy2://p@edge.example:70000", NodeErrorKind.Invalid)]
    [InlineData("not a link", NodeErrorKind.Invalid)]
    public void RejectedLinksReportTheirKind(string text, NodeErrorKind kind) =>
        Assert.Equal(kind, Assert.Throws<NodeException>(() => Node.ImportText(text)).Kind);

    [Fact]
    public void JsonImportReadsFlatAndOutboundForms()
    {
        Assert.Equal(new Node("a.example", 443, "pw", "b.example"),
            Node.ImportJson("""{"server":"a.example","server_port":443,"password":"pw","server_name":"b.example"}"""));
        // Here the direct outbound is skipped and, with no server_name given, the expected server
        // name falls back to the server host a.example.
        var outbound = """{"outbounds":[{"type":"direct"},{"type":"hysteria2","server":"a.example","server_port":8443,"password":"pw","tls":{"enabled":true}}]}""";
        Assert.Equal(new Node("a.example", 8443, "pw", "a.example"), Node.ImportJson(outbound));
        // Two hysteria2 outbounds are refused as Unsupported rather than one being picked.
        var two = """{"outbounds":[{"type":"hysteria2"},{"type":"hysteria2"}]}""";
        Assert.Equal(NodeErrorKind.Unsupported, Assert.Throws<NodeException>(() => Node.ImportJson(two)).Kind);
        // The same outbound with tls insecure set is refused.
        var insecure = outbound.Replace("\"enabled\":true", "\"enabled\":true,\"insecure\":true");
        Assert.Equal(NodeErrorKind.Unsupported, Assert.Throws<NodeException>(() => Node.ImportJson(insecure)).Kind);
    }
}

public class ProfileLibraryTests
{
    private static readonly Node Sample = new("a.example", 443, "pw", "a.example");

    [Fact]
    public void AddRenameSelectRemoveRoundTripThroughEncode()
    {
        // The second Add leaves the newest profile selected. Renaming Home to HOME is allowed
        // although names clash without regard to case, so a profile does not clash with itself.
        // Removing the selected first profile leaves the second one selected.
        var library = new ProfileLibrary();
        var first = library.Add(" Home ", Sample);
        var second = library.Add("Work", Sample);
        Assert.Equal(second, library.SelectedId);
        library.Select(first);
        library.Rename(first, "HOME");
        library.Remove(first);
        Assert.Equal(second, library.SelectedId);

        // Encode and Decode must keep both the profile list and the selection.
        var decoded = ProfileLibrary.Decode(library.Encode());
        Assert.Equal(library.Profiles, decoded.Profiles);
        Assert.Equal(second, decoded.SelectedId);
    }

    [Fact]
    public void NameRulesAndMissingIds()
    {
        var library = new ProfileLibrary();
        var id = library.Add("Home", Sample);
        library.Add("Work", Sample);
        // Names are compared without regard to case, so home clashes with Home and WORK clashes
        // with Work, whether adding or renaming.
        Assert.Equal(ProfileErrorKind.DuplicateName, Assert.Throws<ProfileException>(() => library.Add("home", Sample)).Kind);
        Assert.Equal(ProfileErrorKind.DuplicateName, Assert.Throws<ProfileException>(() => library.Rename(id, "WORK")).Kind);
        // A control character, or a name of 61 characters, is an InvalidName.
        Assert.Equal(ProfileErrorKind.InvalidName, Assert.Throws<ProfileException>(() => library.Add("a\u0001b", Sample)).Kind);
        Assert.Equal(ProfileErrorKind.InvalidName, Assert.Throws<ProfileException>(() => library.Add(new string('x', 61), Sample)).Kind);
        Assert.Equal(ProfileErrorKind.Missing, Assert.Throws<ProfileException>(() => library.Select(Guid.NewGuid())).Kind);
        // With profiles named Home and Work already present, the suggested next name is still
        // Profile 1.
        Assert.Equal("Profile 1", library.NextName);
    }

    /// <summary>
    /// The cases are an unknown version, a profile lacking fields, a selectedID that matches no
    /// profile, two names differing only in case, one id used twice, and a stored name padded with
    /// spaces.
    /// </summary>
    [Theory]
    [InlineData("""{"version":2,"profiles":[]}""", ProfileErrorKind.InvalidLibrary)]
    [InlineData("""{"version":1,"profiles":[{"id":"x"}]}""", ProfileErrorKind.InvalidLibrary)]
    [InlineData("""{"version":1,"profiles":[],"selectedID":"00000000-0000-4000-8000-000000000009"}""", ProfileErrorKind.Missing)]
    [InlineData("""{"version":1,"profiles":[P1,P2]}""", ProfileErrorKind.DuplicateName)]
    [InlineData("""{"version":1,"profiles":[P1,P1]}""", ProfileErrorKind.InvalidLibrary)]
    [InlineData("""{"version":1,"profiles":[P3]}""", ProfileErrorKind.InvalidName)]
    public void DecodeRejectsBrokenLibraries(string json, ProfileErrorKind kind)
    {
        const string node = """{"server":"a.example","server_port":443,"password":"pw","server_name":"a.example"}""";
        // The P1 to P3 placeholders are swapped for full profile objects; the $$ raw strings keep
        // single braces literal, so only {{node}} is interpolated.
        json = json.Replace("P1", $$"""{"id":"00000000-0000-4000-8000-000000000001","name":"Home","node":{{node}}}""")
            .Replace("P2", $$"""{"id":"00000000-0000-4000-8000-000000000002","name":"home","node":{{node}}}""")
            .Replace("P3", $$"""{"id":"00000000-0000-4000-8000-000000000003","name":" padded ","node":{{node}}}""");
        Assert.Equal(kind, Assert.Throws<ProfileException>(() => ProfileLibrary.Decode(json)).Kind);
    }

    [Fact]
    public void DecodeMigratesLegacyNodeAndRejectsInvalidNodes()
    {
        // A bare node object with no version or profiles is read as the older one-node form and
        // selected under LegacyProfileId.
        var legacy = ProfileLibrary.Decode("""{"server":"a.example","server_port":443,"password":"pw","server_name":"a.example"}""");
        Assert.Equal(ProfileLibrary.LegacyProfileId, legacy.SelectedId);
        // Port 0 makes Decode throw the node's own NodeException, not a ProfileException.
        var bad = """{"version":1,"profiles":[{"id":"00000000-0000-4000-8000-000000000001","name":"Home","node":{"server":"a.example","server_port":0,"password":"pw","server_name":"a.example"}}]}""";
        Assert.Throws<NodeException>(() => ProfileLibrary.Decode(bad));
    }

    [Fact]
    public void NamingSuggestsSafeUniqueNames()
    {
        Assert.Equal("Home", ProfileNaming.Suggest("hy2://pw@a.example#Home"));
        // A fragment like my-password is not used as the name; the suggestion falls back to the
        // host followed by · HY2.
        Assert.Equal("a.example · HY2", ProfileNaming.Suggest("hy2://pw@a.example#my-password"));
        // Home clashes with home without regard to case, and Home (2) is taken, so the first free
        // name is Home (3).
        Assert.Equal("Home (3)", ProfileNaming.Unique("Home", ["home", "Home (2)"]));
    }

    [Fact]
    public void PinnedRuleSetsLoad() =>
        Assert.All(RuleSets.Pinned(), set => Assert.NotEmpty(set.Rules));
}

public class JournalTests
{
    [Fact]
    public void RecordEncodeLoadRoundTripsAndSanitizes()
    {
        var journal = new Journal();
        var attempt = Guid.NewGuid().ToString();
        // Time is 100 and exit code 300 is passed, yet the expected entry sets no exit code, while
        // pid 42 and signal 9 come back through the round trip.
        journal.Record("prepared", new JsonObject { ["phase"] = "prepared", ["attempt"] = attempt, ["pid"] = 42 }, 100, exitCode: 300, signal: 9);
        var loaded = Journal.Load(journal.Encode());
        var entry = Assert.Single(loaded.Entries);
        Assert.Equal(new JournalEntry("prepared", "prepared", 100) { Attempt = attempt, Pid = 42, Signal = 9 }, entry);
        // An unknown event, or an entry without a time, is dropped entirely; an attempt that is
        // not lowercase only drops the Attempt field.
        Assert.Null(Journal.Sanitize(JsonNode.Parse("""{"event":"unknown","phase":"idle","time":1}""")));
        Assert.Null(Journal.Sanitize(JsonNode.Parse("""{"event":"boot","phase":"idle"}""")));
        Assert.Null(Journal.Sanitize(JsonNode.Parse("""{"event":"boot","phase":"idle","time":1,"attempt":"NOT-LOWER"}"""))!.Attempt);
        // Record refuses a phase it does not know with ArgumentException.
        Assert.Throws<ArgumentException>(() => journal.Record("boot", new JsonObject { ["phase"] = "lost" }, 1));
        // Unparseable text loads as an empty journal, not an error.
        Assert.Empty(Journal.Load("{not json").Entries);
    }

    [Fact]
    public void LoadAndRecordKeepTheNewest32()
    {
        var items = new JsonArray();
        // Forty entries with times 0 to 39 are loaded; keeping the newest Limit of 32 drops times
        // 0 to 7, so the first is 8, and one more Record pushes out 8, leaving 9 first.
        for (var i = 0; i < 40; i++) items.Add(new JsonObject { ["event"] = "boot", ["phase"] = "idle", ["time"] = i });
        var journal = Journal.Load(items.ToJsonString());
        Assert.Equal(Journal.Limit, journal.Entries.Count);
        Assert.Equal(8, journal.Entries[0].Time);
        journal.Record("boot", new JsonObject { ["phase"] = "idle" }, 99);
        Assert.Equal(9, journal.Entries[0].Time);
    }
}

public class ControlProtocolTests
{
    [Fact]
    public void RequestsAreParsedOrRejected()
    {
        // The unknown member other is ignored, and a null name is allowed.
        var request = ControlProtocol.ParseRequest(Encoding.UTF8.GetBytes("""{"id":"1","name":null,"content":"x","other":5}"""));
        Assert.Equal(("1", null, "x"), (request.Id, request.Name, request.Content));
        // Empty input yields a request with a null Id rather than an error.
        Assert.Null(ControlProtocol.ParseRequest([]).Id);
        foreach (var bad in new[] { "[1]", "{", """{"id":5}""", "null" })
            Assert.Equal(ControlErrorKind.InvalidRequest,
                Assert.Throws<ControlException>(() => ControlProtocol.ParseRequest(Encoding.UTF8.GetBytes(bad))).Kind);
        // One byte over MaxRequestBytes is refused before anything else is read.
        Assert.Throws<ControlException>(() => ControlProtocol.ParseRequest(new byte[ControlProtocol.MaxRequestBytes + 1]));
    }

    [Fact]
    public void RepliesCarryOnlySetKeysOnOneLine()
    {
        // Only the set properties are written, in the order ok, error, selectedID, received, with
        // non-ASCII text unescaped and a single newline at the end.
        var response = new ControlResponse { Ok = false, Error = "错误", SelectedId = "A", Received = 5 };
        Assert.Equal("""{"ok":false,"error":"错误","selectedID":"A","received":5}""" + "\n",
            Encoding.UTF8.GetString(ControlProtocol.Line(response)));
        // A reply that is not ok maps to exit code 1, an ok reply to 0.
        Assert.Equal(1, ControlProtocol.ExitCode(response));
        Assert.Equal(0, ControlProtocol.ExitCode(new ControlResponse { Ok = true }));
    }
}

public class ConnectStateMachineTests
{
    private sealed class Host : IConnectHost
    {
        public readonly List<string> Calls = [];
        public readonly Dictionary<string, string> Undo = [];
        public bool PortFree = true, Guard = true, Healthy = true;
        public string Owner = "Ethernet";
        private int _captures;
        public bool ChangeBaseline;

        /// <summary>
        /// With ChangeBaseline set, the first capture reports Ethernet and every later one Wi-Fi,
        /// because _captures++ &gt; 0 is false only on the first call.
        /// </summary>
        public ConnectBaseline CaptureBaseline() =>
            new("Ethernet", ChangeBaseline && _captures++ > 0 ? "Wi-Fi" : "Ethernet", "proxy", "dns");
        public bool ProxyPortFree(int port) => PortFree;
        public void WriteUndoRecord(string key, string payload) { Calls.Add("undo:" + key); Undo[key] = payload; }
        public bool HasUndoRecord(string key) => Undo.ContainsKey(key);
        public void DeleteUndoRecord(string key) => Undo.Remove(key);
        public void PrepareEngine(Guid attempt, Node node) => Calls.Add("prepare");
        public void StartGuard(Guid attempt) => Calls.Add("guard");
        public bool GuardAcknowledged(Guid attempt) => Guard;
        public string DefaultRouteOwner() => Owner;
        public void StartEngine(Guid attempt) => Calls.Add("engine");
        public void ApplyProxy(Guid attempt) => Calls.Add("proxy");
        public void ApplyResolver(Guid attempt) => Calls.Add("resolver");
        public ConnectHealth CheckHealth(Guid attempt) => new(Healthy, true, true);
        public void Commit(Guid attempt) => Calls.Add("commit");
        public void RestoreResolver() => Calls.Add("restore-resolver");
        public void RestoreProxy() => Calls.Add("restore-proxy");
        public void StopEngine() => Calls.Add("stop-engine");
        public bool OrdinaryNetworkHealthy() => true;
        public void Record(ConnectPhase phase, Guid attempt, string detail) { }
    }

    private static readonly Node Sample = new("a.example", 443, "pw", "a.example");

    [Fact]
    public void ConnectWritesEachUndoRecordBeforeItsChange()
    {
        var host = new Host();
        var machine = new ConnectStateMachine(host);
        Assert.Equal(ConnectOutcome.Connected, machine.Connect(Sample));
        // Each undo record precedes the change it undoes, the baseline comes first, and the guard
        // starts before the engine.
        Assert.Equal(["undo:baseline", "prepare", "guard", "undo:engine", "engine", "undo:proxy", "proxy", "undo:resolver", "resolver", "commit"], host.Calls);
        Assert.Equal(ConnectPhase.Connected, machine.Phase);
        Assert.True(machine.GuardAcknowledgedAt >= 0);
    }

    [Fact]
    public void UnhealthyConnectRollsBackInReverse()
    {
        // Healthy false makes CheckHealth report a failure, so Connect ends Unhealthy.
        var host = new Host { Healthy = false };
        var machine = new ConnectStateMachine(host);
        Assert.Equal(ConnectOutcome.Unhealthy, machine.Connect(Sample));
        // Rollback runs in reverse of the apply order: resolver, then proxy, then engine.
        Assert.Equal(["restore-resolver", "restore-proxy", "stop-engine"], host.Calls.TakeLast(3));
        Assert.Equal(ConnectPhase.Recovered, machine.Phase);
        // After recovery only the baseline undo record is left; the engine, proxy and resolver
        // records have been deleted.
        Assert.Equal(["baseline"], host.Undo.Keys);
    }

    [Fact]
    public void EarlyRefusalsChangeNothing()
    {
        // A busy port, an unacknowledged guard, a default route owned by another adapter and a
        // baseline that moves between captures each refuse the connect; in the guard and route
        // cases the engine is never started.
        Assert.Equal(ConnectOutcome.PortBusy, new ConnectStateMachine(new Host { PortFree = false }).Connect(Sample));
        var unguarded = new Host { Guard = false };
        Assert.Equal(ConnectOutcome.GuardNotReady, new ConnectStateMachine(unguarded).Connect(Sample));
        Assert.DoesNotContain("engine", unguarded.Calls);
        var foreign = new Host { Owner = "Other VPN" };
        Assert.Equal(ConnectOutcome.ForeignDefaultRoute, new ConnectStateMachine(foreign).Connect(Sample));
        Assert.DoesNotContain("engine", foreign.Calls);
        Assert.Equal(ConnectOutcome.BaselineChanged, new ConnectStateMachine(new Host { ChangeBaseline = true }).Connect(Sample));
        // On a fresh machine that has connected nothing, RequireSafeToMutate throws.
        Assert.Throws<ConnectInvariantException>(() => new ConnectStateMachine(new Host()).RequireSafeToMutate("x", "proxy"));
    }
}

public class ThroughputTests
{
    private static readonly DateTimeOffset Start = DateTimeOffset.UnixEpoch;

    [Fact]
    public void MeterShowsLiveRateThenResynchronizes()
    {
        var meter = new ThroughputMeter();
        Assert.Equal(ThroughputState.StatusUnknown, meter.State);
        // The first reply after a connected phase is only a starting sample, so the state is
        // AwaitingCounters.
        meter.NotePhase("CONNECTED");
        meter.NoteReply(true, 0, 0, Start);
        Assert.Equal(ThroughputState.AwaitingCounters, meter.State);
        // Over 2 seconds the counters rise to 4000 and 5000, giving 5000/2 = 2500 and 4000/2 =
        // 2000; the rate lists them in that order.
        meter.NoteReply(true, 4000, 5000, Start.AddSeconds(2));
        Assert.True(meter.State.IsLive);
        Assert.Equal(ThroughputState.Live(new ThroughputRate(2500, 2000)), meter.State);
        // Unchanged counters eighteen seconds later yield Resynchronizing, not a zero rate.
        meter.NoteReply(true, 4000, 5000, Start.AddSeconds(20));
        Assert.Equal(ThroughputState.Resynchronizing, meter.State);
        // A failed reply marks a fault.
        meter.NoteReply(false, null, null, Start);
        Assert.True(meter.State.IndicatesFault);
        meter.NotePhase("disconnected");
        Assert.Equal(ThroughputState.NotConnected, meter.State);
    }

    [Fact]
    public void CalculatorRejectsBackwardsCounters()
    {
        var calculator = new ThroughputCalculator();
        // Counters that fall (10 to 5) give no rate, and the next update at the same time gives
        // none either.
        calculator.Update(new InterfaceCounters(10, 10), Start);
        Assert.Null(calculator.Update(new InterfaceCounters(5, 20), Start.AddSeconds(1)));
        Assert.Null(calculator.Update(new InterfaceCounters(6, 21), Start.AddSeconds(1)));
    }
}

public class WorkflowTests
{
    /// <summary>
    /// Builds a status with Ok set, the given phase and any problems.
    /// </summary>
    private static ConnectionStatus Status(string phase, params ConnectionProblem[] problems) =>
        new() { Ok = true, Phase = phase, Problems = problems };

    [Fact]
    public void ActionFollowsPhaseThenProfileThenProblems()
    {
        // The phase wins first: connecting gives Disconnect even with no saved profile. With no
        // status and no profile the action is Add, and NeedsAccess gives Authorize.
        Assert.Equal(WorkflowAction.Disconnect, new Workflow(SavedConnection.Empty, Status("connecting")).Action);
        Assert.Equal(WorkflowAction.Add, new Workflow(SavedConnection.Empty, null).Action);
        Assert.Equal(WorkflowAction.Authorize, new Workflow(SavedConnection.NeedsAccess, Status("idle")).Action);
        // A problem's text becomes the Detail, and the action is Recheck instead of Connect.
        var problem = new Workflow(SavedConnection.Ready, Status("idle", new ConnectionProblem("p", "先处理")));
        Assert.Equal((WorkflowAction.Recheck, "先处理"), (problem.Action, problem.Detail));
        Assert.Equal(WorkflowAction.Connect, new Workflow(SavedConnection.Ready, Status("idle")).Action);
        // Recovery-failed and a connected status with a failed verification each set their own
        // title.
        Assert.Equal("确认后再连接", new Workflow(SavedConnection.Ready, Status("recovery-failed")).Title);
        var warned = new Workflow(SavedConnection.Ready, Status("connected") with { Verification = new(1, true, false) });
        Assert.Equal("已连接，上次检查未通过", warned.Title);
    }
}
