using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using HoopConnect.Core;

namespace HoopConnect;

/// <summary>
/// Runs connects and restores through ConnectStateMachine. Every command is a new process, so the
/// status (status.json) and the journal of connect events (journal.json) live in the data folder.
/// </summary>
public sealed class ConnectRuntime(string folder, IConnectHost host, Func<bool> serviceInstalled, ConnectPolicy policy) : IConnectRuntime
{
    private const string Connected = "固定 HY2 · 系统域名解析走隧道 · 国内直连";
    private const string RecoveryFailed = "自动恢复未确认。请检查网络连接；当前不要继续连接。";

    /// <summary>State-machine steps that become journal events.</summary>
    private static readonly Dictionary<string, string> Events = new()
    {
        ["prepare-engine"] = "prepared", ["start-engine"] = "engine_started", ["apply-resolver"] = "resolver_applied",
        ["check-health"] = "health_checked", ["restore-resolver"] = "resolver_restored", ["stop-engine"] = "engine_exited",
    };

    private string StatusPath => Path.Combine(folder, "status.json");
    private string JournalPath => Path.Combine(folder, "journal.json");
    private ConnectionProblem PortBusy => new("proxy-port-busy", $"本机端口 {policy.ProxyPort} 已被其他程序占用。请关闭它后重新检查。");

    public ConnectionStatus Run(string command, Node? node) => command switch
    {
        "inspect" or "recheck" => Current(),
        "diagnose" => Diagnose(),
        "connect" => Connect(node ?? throw new ControlException(ControlErrorKind.NoProfile)),
        "disconnect" => Disconnect(),
        "verify" => Verify(),
        _ => throw new ControlException(ControlErrorKind.InvalidRequest)
    };

    /// <summary>The tunnel adapter's byte counters, or null when there is no such adapter.</summary>
    public InterfaceCounters? Counters()
    {
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(item => string.Equals(item.Name, policy.OwnAdapterName, StringComparison.OrdinalIgnoreCase));
        if (adapter is null) return null;
        var statistics = adapter.GetIPStatistics();
        return new InterfaceCounters((ulong)statistics.BytesReceived, (ulong)statistics.BytesSent);
    }

    /// <summary>
    /// The saved status, or "setup" while the helper service is not installed. A busy proxy port is
    /// reported as a problem while no tunnel holds it.
    /// </summary>
    private ConnectionStatus Current()
    {
        if (!serviceInstalled()) return new() { Ok = true, Phase = "setup" };
        var saved = Saved();
        var free = saved.Busy || saved.Phase == "connected" || host.ProxyPortFree(policy.ProxyPort);
        return saved with { Ok = true, Problems = free ? [] : [PortBusy] };
    }

    private ConnectionStatus Diagnose()
    {
        var current = Current();
        var entries = LoadJournal().Entries;
        var recent = entries.Count == 0 ? "还没有连接记录。" : "最近记录：" + string.Join(" → ", entries.TakeLast(6).Select(entry => entry.Event));
        return current with { Detail = current.Detail is null ? recent : current.Detail + "\n" + recent };
    }

    private ConnectionStatus Connect(Node node)
    {
        var machine = new ConnectStateMachine(host, policy);
        var outcome = machine.Connect(node);
        var phase = outcome == ConnectOutcome.Connected ? "connected"
            : machine.Phase == ConnectPhase.RecoveryFailed ? "recovery-failed" : "failed";
        var events = JournalEvents(machine).ToList();
        if (outcome == ConnectOutcome.GuardNotReady) events.Add("guard_lost");
        Record(events, machine.Attempt, phase);
        return Save(new()
        {
            Ok = outcome == ConnectOutcome.Connected,
            Phase = phase,
            Detail = phase == "recovery-failed" ? RecoveryFailed : outcome switch
            {
                ConnectOutcome.Connected => Connected,
                ConnectOutcome.PortBusy => "连接没有开始，原网络设置没有改动。",
                ConnectOutcome.GuardNotReady => "网络保护没有就绪。原网络设置没有改动。",
                ConnectOutcome.BaselineChanged => "连接时网络发生了变化，已恢复原来的网络。请重新连接。",
                ConnectOutcome.ForeignDefaultRoute => "其他程序接管了默认路由，已恢复原来的网络。",
                ConnectOutcome.Unhealthy => "连接后没能打开国内和海外网站，已恢复原来的网络。",
                _ => "连接没有完成，已恢复原来的网络。"
            },
            Problems = outcome == ConnectOutcome.PortBusy ? [PortBusy] : [],
            ResolverActive = outcome == ConnectOutcome.Connected ? true : null,
            ConnectionStartedAt = outcome == ConnectOutcome.Connected ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1_000d : null
        });
    }

    /// <summary>Restores the last attempt the journal names; with none, a fresh id restores nothing.</summary>
    private ConnectionStatus Disconnect()
    {
        var machine = new ConnectStateMachine(host, policy);
        var restored = machine.Restore(LastAttempt());
        var phase = restored ? "disconnected" : "recovery-failed";
        Record(["stopping", .. JournalEvents(machine)], machine.Attempt, phase);
        return Save(new() { Ok = restored, Phase = phase, Detail = restored ? null : RecoveryFailed });
    }

    /// <summary>Only a connected tunnel is checked; otherwise no verification is reported.</summary>
    private ConnectionStatus Verify()
    {
        var current = Current();
        if (current.Phase != "connected") return current;
        var attempt = LastAttempt();
        var health = host.CheckHealth(attempt);
        Record(["health_checked"], attempt, "connected");
        return Save(current with
        {
            Verification = new(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1_000d, health.DirectFetches, health.ProxyFetch && health.SystemResolver)
        });
    }

    /// <summary>The journal events of the steps the state machine traced, in order.</summary>
    private static IEnumerable<string> JournalEvents(ConnectStateMachine machine) =>
        machine.Trace.Select(step => Events.GetValueOrDefault(step.Name)).OfType<string>();

    private ConnectionStatus Saved() =>
        (File.Exists(StatusPath) ? ConnectionStatus.FromJson(File.ReadAllText(StatusPath)) : null) ?? new() { Ok = true, Phase = "idle" };

    /// <summary>Written in the shape ConnectionStatus.FromJson reads; problems are found anew each time.</summary>
    private ConnectionStatus Save(ConnectionStatus status)
    {
        var json = new JsonObject
        {
            ["ok"] = status.Ok, ["phase"] = status.Phase, ["detail"] = status.Detail,
            ["resolver_active"] = status.ResolverActive, ["connection_started_at"] = status.ConnectionStartedAt
        };
        if (status.Verification is { } verification)
            json["verification"] = new JsonObject
            {
                ["checked_at"] = verification.CheckedAt, ["domestic"] = verification.Domestic, ["overseas"] = verification.Overseas
            };
        Directory.CreateDirectory(folder);
        File.WriteAllText(StatusPath, json.ToJsonString());
        return status;
    }

    private Journal LoadJournal() => Journal.Load(File.Exists(JournalPath) ? File.ReadAllText(JournalPath) : null);

    private Guid LastAttempt() =>
        Guid.TryParse(LoadJournal().Entries.LastOrDefault(entry => entry.Attempt is not null)?.Attempt, out var attempt) ? attempt : Guid.NewGuid();

    /// <summary>
    /// Steps before the engine runs are "prepared", the engine and resolver steps "connecting", and
    /// the rest carry the phase the command ended in.
    /// </summary>
    private void Record(IEnumerable<string> events, Guid attempt, string phase)
    {
        var journal = LoadJournal();
        foreach (var name in events)
        {
            var snapshot = new JsonObject
            {
                ["phase"] = name switch
                {
                    "prepared" => "prepared",
                    "engine_started" or "resolver_applied" => "connecting",
                    _ => phase == "recovery-failed" ? "failed" : phase
                },
                ["attempt"] = attempt.ToString(),
                ["pid"] = Environment.ProcessId
            };
            journal.Record(name, snapshot, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        Directory.CreateDirectory(folder);
        File.WriteAllText(JournalPath, journal.Encode());
    }
}
