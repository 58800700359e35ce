namespace HoopConnect.Core;

public sealed class ConnectStateMachine
{
    public const string BaselineUndoKey = "baseline";
    public const string EngineUndoKey = "engine";
    public const string ProxyUndoKey = "proxy";
    public const string ResolverUndoKey = "resolver";

    private readonly IConnectHost _host;
    private readonly ConnectPolicy _policy;
    private bool _guardAcknowledged;
    private readonly List<ConnectTraceEntry> _trace = [];

    public ConnectStateMachine(IConnectHost host, ConnectPolicy policy = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _policy = policy ?? new ConnectPolicy();
    }

    public Guid Attempt { get; private set; }

    public ConnectPhase Phase { get; private set; }

    /// <summary>
    /// Trace index of the guard acknowledgement.
    /// It is -1 until the guard has acknowledged.
    /// </summary>
    public int GuardAcknowledgedAt { get; private set; } = -1;

    public IReadOnlyList<ConnectTraceEntry> Trace => _trace;

    /// <summary>
    /// Runs one connect attempt from the start and returns its terminal outcome.
    /// </summary>
    public ConnectOutcome Connect(Node node, Guid? attempt = null)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Each call clears the trace and the guard flag, so a reused instance never carries an
        // acknowledgement or trace index over from an earlier attempt.
        Attempt = attempt ?? Guid.NewGuid();
        _trace.Clear();
        _guardAcknowledged = false;
        GuardAcknowledgedAt = -1;

        // The baseline is captured before anything else so it can be compared again once the guard
        // is up.
        var baseline = Read("capture-baseline", _host.CaptureBaseline);

        // A busy proxy port ends the attempt before any undo record is written, so there is
        // nothing to restore and Finish is not called.
        if (!Read("probe-proxy-port", () => _host.ProxyPortFree(_policy.ProxyPort)))
        {
            Phase = ConnectPhase.Failed;
            return ConnectOutcome.PortBusy;
        }

        // The baseline undo record reaches the disk *before* the first byte of network state changes.
        WriteUndo(BaselineUndoKey, Describe(baseline));
        Step(ConnectStep.Prepare, "prepare-engine", null, () => _host.PrepareEngine(Attempt, node));

        Phase = ConnectPhase.Prepared;

        // An independent guard must acknowledge before the network changes. If it does not,
        // the state machine refuses before the first write.
        Step(ConnectStep.Guard, "start-guard", null, () => _host.StartGuard(Attempt));

        // The loop makes at most GuardWaitRounds polls and has no delay of its own, so any waiting
        // between polls depends on the host.
        for (var i = 0; i < _policy.GuardWaitRounds && !_guardAcknowledged; i++)
        {
            if (_host.GuardAcknowledged(Attempt))
            {
                _guardAcknowledged = true;
                _trace.Add(new ConnectTraceEntry(ConnectStep.Guard, "guard-ready", null));
                // This points at the "guard-ready" entry just added, so callers can check that
                // every mutation comes later in the trace.
                GuardAcknowledgedAt = _trace.Count - 1;
            }
        }

        if (!_guardAcknowledged)
        {
            Phase = ConnectPhase.Failed;
            // This returns without Finish, so the baseline undo record written above stays in
            // place and no restore runs.
            return ConnectOutcome.GuardNotReady;
        }

        var recaptured = Read("recapture-baseline", _host.CaptureBaseline);
        // This uses record value equality, so a difference in any baseline field counts as a
        // change.
        if (recaptured != baseline)
        {
            // The network moved while the guard was starting, so the attempt ends here
            // without writing proxy or resolver state.
            Phase = ConnectPhase.Failed;
            return Finish(ConnectOutcome.BaselineChanged);
        }

        var owner = Read("read-default-route-owner", _host.DefaultRouteOwner);
        // The default route may belong either to this program's own adapter or to whoever owned it
        // at baseline; any other owner aborts and restores.
        if (
            !string.Equals(owner, _policy.OwnAdapterName, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(owner, baseline.DefaultRouteOwner, StringComparison.OrdinalIgnoreCase)
        )
        {
            Phase = ConnectPhase.Failed;
            return Finish(ConnectOutcome.ForeignDefaultRoute);
        }

        Phase = ConnectPhase.Connecting;
        _host.Record(ConnectPhase.Connecting, Attempt, "正在检查国内与海外网站。");

        // The engine first: if it cannot start on its own port, nothing below needs undoing.
        WriteUndo(EngineUndoKey, "engine started for this attempt");
        Mutate("start-engine", EngineUndoKey, () => _host.StartEngine(Attempt));

        WriteUndo(ProxyUndoKey, baseline.ProxySummary);
        Mutate("apply-proxy", ProxyUndoKey, () => _host.ApplyProxy(Attempt));

        WriteUndo(ResolverUndoKey, baseline.ResolverSummary);
        Mutate("apply-resolver", ResolverUndoKey, () => _host.ApplyResolver(Attempt));

        // Health is checked *before* ownership is committed. A connection that never
        // becomes healthy is rolled back here and never reaches a committed state.
        var healthy = false;
        // With HealthRounds at zero, healthy stays false and every attempt is rolled back.
        for (var i = 0; i < _policy.HealthRounds && !healthy; i++)
        {
            var health = Read("check-health", () => _host.CheckHealth(Attempt));
            // All three checks must pass in the same round; passes spread across different rounds
            // do not count.
            healthy = health.ProxyFetch && health.SystemResolver && health.DirectFetches;
        }

        if (!healthy)
        {
            Phase = ConnectPhase.Failed;
            return Finish(ConnectOutcome.Unhealthy);
        }

        // Commit happens only after the health checks pass, and its undo key is null because it
        // writes no undo record of its own.
        Step(ConnectStep.Read, "commit", null, () => _host.Commit(Attempt));

        Phase = ConnectPhase.Connected;
        _host.Record(ConnectPhase.Connected, Attempt, "固定 HY2 · 系统域名解析走隧道 · 国内直连");
        return ConnectOutcome.Connected;
    }

    /// <summary>
    /// Undoes every change that still has an undo record, then confirms the ordinary
    /// network is healthy. Returns whether recovery was confirmed.
    /// </summary>
    public bool Restore(Guid attempt)
    {
        Attempt = attempt;
        Phase = ConnectPhase.Recovering;
        _host.Record(ConnectPhase.Recovering, attempt, "正在恢复原来的网络。");

        // Undo runs in the reverse order of apply: resolver, then proxy, then engine.
        if (_host.HasUndoRecord(ResolverUndoKey))
        {
            Step(ConnectStep.Restore, "restore-resolver", ResolverUndoKey, () =>
            {
                _host.RestoreResolver();
                // The record is deleted only after the restore call returns, so a restore that
                // throws leaves its record for a later Restore.
                _host.DeleteUndoRecord(ResolverUndoKey);
            });
        }

        if (_host.HasUndoRecord(ProxyUndoKey))
        {
            Step(ConnectStep.Restore, "restore-proxy", ProxyUndoKey, () =>
            {
                _host.RestoreProxy();
                _host.DeleteUndoRecord(ProxyUndoKey);
            });
        }

        if (_host.HasUndoRecord(EngineUndoKey))
        {
            Step(ConnectStep.Restore, "stop-engine", EngineUndoKey, () =>
            {
                _host.StopEngine();
                _host.DeleteUndoRecord(EngineUndoKey);
            });
        }

        // Recovery counts as confirmed only on the first healthy round, and with
        // RestoreHealthRounds at zero it always reports failure.
        for (var i = 0; i < _policy.RestoreHealthRounds; i++)
        {
            if (_host.OrdinaryNetworkHealthy())
            {
                Phase = ConnectPhase.Recovered;
                _host.Record(ConnectPhase.Recovered, attempt, "已回到普通网络，并通过国内网站检查。");
                return true;
            }
        }

        Phase = ConnectPhase.RecoveryFailed;
        _host.Record(ConnectPhase.RecoveryFailed, attempt, "自动恢复未确认。请检查网络连接；当前不要继续连接。");
        return false;
    }

    private ConnectOutcome Finish(ConnectOutcome outcome)
    {
        // Restore runs only for undo records that exist, so it is also safe after a failure that
        // wrote none.
        Restore(Attempt);
        return outcome;
    }

    private T Read<T>(string name, Func<T> action)
    {
        _trace.Add(new ConnectTraceEntry(ConnectStep.Read, name, null));
        return action();
    }

    private void Step(ConnectStep step, string name, string undoKey, Action action)
    {
        _trace.Add(new ConnectTraceEntry(step, name, undoKey));
        action();
    }

    private void WriteUndo(string key, string payload)
    {
        // The precondition is structural: the undo entry is added to the trace before the
        // host is asked to persist it, and every later mutation names this key.
        _trace.Add(new ConnectTraceEntry(ConnectStep.UndoRecord, "write-undo:" + key, key));
        _host.WriteUndoRecord(key, payload);
    }

    /// <summary>
    /// This is public so that both invariants, guard first and undo record first, can be checked
    /// from outside before any change.
    /// </summary>
    public void RequireSafeToMutate(string name, string undoKey)
    {
        if (!_guardAcknowledged)
        {
            throw new ConnectInvariantException(
                "The network must not change before the independent guard has acknowledged: " + name
            );
        }

        // This asks the host whether the record exists rather than reading the trace, so a record
        // that was traced but never persisted still fails the check.
        if (!_host.HasUndoRecord(undoKey))
        {
            throw new ConnectInvariantException(
                "The undo record must reach disk before the change it undoes: " + name
            );
        }
    }

    private void Mutate(string name, string undoKey, Action action)
    {
        RequireSafeToMutate(name, undoKey);

        _trace.Add(new ConnectTraceEntry(ConnectStep.Mutation, name, undoKey));
        action();
    }

    private static string Describe(ConnectBaseline baseline) =>
        string.Join(
            '\u001f',
            baseline.DefaultRouteAdapter,
            baseline.DefaultRouteOwner,
            baseline.ProxySummary,
            baseline.ResolverSummary
        );
}
