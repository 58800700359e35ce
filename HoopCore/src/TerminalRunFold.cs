/*
 * Folds the owner's own actions, direct host messages and relay frames into an immutable
 * TerminalRun. Every method returns a new record built with `with` and fresh entry lists, so the
 * run it is given is never changed. Host and Remote are the two entry points for incoming data,
 * and both funnel events through Event. Event dispatches on the event type to the item, tool,
 * approval, question and meter helpers. The shared state they read and write is Phase, the Entries
 * list, LastSeq for skipping repeated events, MeteredOwner for the owner line that carries the
 * current turn's meter, TurnHasText, StopRequested and BeforeOffline.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace HoopCore;

/// Folds Hoop for Terminal's event stream into <see cref="TerminalRun"/>.
public static class TerminalRunFold
{
    /// <summary>
    /// Item reads a user message as steering only when it starts with exactly this text, compared
    /// ordinally and case-sensitively; any other user message is ignored as an echo of an owner
    /// line.
    /// </summary>
    private const string SteeringPrefix = "Owner direction added while this turn was running";

    // MARK: Owner

    public static TerminalRun OwnerSent(
        TerminalRun run,
        string id,
        string text,
        TerminalRunPhase phase
    ) => run with
    {
        Entries = new List<TerminalRunEntry>(run.Entries) { new()
        {
            // The new owner line gets an id and no Matched flag, so a later turn.start prompt with
            // the same text can claim it through Owner. The phase is kept when the run is active
            // and past connecting, and otherwise comes from the caller. Clearing StopRequested
            // stops a new turn from being folded as Stopped by Outcome after an earlier stop.
            Kind = TerminalRunEntryKind.Owner,
            Id = id,
            Text = text,
            Delivery = HoopPromptState.Sending,
        } },
        Phase = run.Active && run.Phase != TerminalRunPhase.Connecting ? run.Phase : phase,
        Notice = string.Empty,
        StopRequested = false,
    };

    /// <summary>
    /// Every owner entry with this id gets the new delivery state, and the phase is left alone.
    /// When no entry matches, the result holds the same entries in a new list.
    /// </summary>
    public static TerminalRun Prompt(TerminalRun run, string id, HoopPromptState state) => run with
    {
        Entries = Replace(run.Entries, (entry) => entry.Kind == TerminalRunEntryKind.Owner && entry.Id == id, (entry) => entry with { Delivery = state }),
    };

    /// The host accepted (`queued`) or will deliver (`accepted`) a sent prompt.
    public static TerminalRun PromptReceived(TerminalRun run, string id, string? state)
    {
        // Only "queued" maps to Queued; any other value, including null, counts as Delivered. The
        // difference matters because StartMeter skips queued owner lines.
        var updated = Prompt(run, id, state == "queued" ? HoopPromptState.Queued : HoopPromptState.Delivered);
        // A run that was idle, settled or not yet started moves to Thinking once the host
        // acknowledges a prompt. For example, a Done run that receives a second prompt becomes
        // Thinking. Phases that are already busy, waiting, stopping or offline are kept.
        return updated.Phase is TerminalRunPhase.Idle or TerminalRunPhase.Connecting or TerminalRunPhase.Starting
            or TerminalRunPhase.Stopped or TerminalRunPhase.Done or TerminalRunPhase.Failed or TerminalRunPhase.Disconnected
            ? updated with { Phase = TerminalRunPhase.Thinking }
            : updated;
    }

    /// <summary>
    /// If the run holds anything besides owner lines, the current phase is settled, so Thinking
    /// becomes Done and Stopping becomes Stopped. If the run holds only owner lines, it returns to
    /// Idle. The failed line stays on screen with the notice.
    /// </summary>
    public static TerminalRun SendFailed(TerminalRun run, string id, string notice) => Prompt(run, id, HoopPromptState.Failed) with
    {
        Phase = run.Entries.Any((entry) => entry.Kind != TerminalRunEntryKind.Owner) ? Settled(run.Phase) : TerminalRunPhase.Idle,
        Notice = notice,
    };

    /// <summary>
    /// StopRequested is what later makes Outcome, Host's exited case and Remote's done verdict
    /// settle on Stopped, and what makes HostState's exited case keep Stopping.
    /// </summary>
    public static TerminalRun StopRequestedBy(TerminalRun run) => run with
    {
        Phase = TerminalRunPhase.Stopping,
        StopRequested = true,
    };

    public static TerminalRun StopAnswered(TerminalRun run, bool verified)
    {
        // An unverified stop keeps the run in Stopping, leaves StopRequested as it was and sets a
        // notice inviting another stop.
        if (!verified)
            return run with { Phase = TerminalRunPhase.Stopping, Notice = "还没有确认已停止。Hoop for Terminal 可能仍在工作；可以再按一次停止。" };
        // A verified stop expires open approvals and questions. StopRequested stays set here; only
        // OwnerSent clears it.
        return Expire(run) with { Phase = TerminalRunPhase.Stopped, Notice = string.Empty };
    }

    public static TerminalRun Disconnected(TerminalRun run)
    {
        // This is a no-op for an inactive run with no owner line still in Sending. Otherwise the
        // phase becomes Disconnected even if it had settled, because an owner line may still be in
        // flight.
        if (!run.Active && !run.Entries.Any((entry) => entry.Kind == TerminalRunEntryKind.Owner && entry.Delivery == HoopPromptState.Sending))
            return run;
        // Lines still in Sending become Uncertain, because the drop leaves it unknown whether the
        // host received them.
        return run with
        {
            Phase = TerminalRunPhase.Disconnected,
            Entries = Replace(run.Entries, (entry) => entry.Kind == TerminalRunEntryKind.Owner && entry.Delivery == HoopPromptState.Sending, (entry) => entry with { Delivery = HoopPromptState.Uncertain }),
        };
    }

    /// The phone reconnected and learned the run is gone (host exited).
    public static TerminalRun Settle(TerminalRun run)
    {
        // Open approvals and questions are always expired, since nothing is left to answer them.
        var expired = Expire(run);
        // A run that had already settled keeps its phase. An active or Disconnected run becomes
        // Failed with a notice; for example, Thinking becomes Failed, while Done stays Done.
        if (!run.Active && run.Phase != TerminalRunPhase.Disconnected) return expired;
        return expired with
        {
            Phase = TerminalRunPhase.Failed,
            Notice = "上一轮没有正常结束：Hoop for Terminal 在它完成之前被关闭了。已经完成的部分保留在会话里。",
        };
    }

    /// The host re-attached a session it kept running after the link dropped:
    /// what the state value the hello frame carried means for the session.
    public static TerminalRun Reattached(TerminalRun run, string state)
    {
        // "idle" keeps Idle, Stopped, Done and Failed, and turns any other phase into Done.
        // "exited" goes through Settle. Any other state first lifts Idle, Connecting or
        // Disconnected to Thinking and then applies HostState; for example, Disconnected with
        // "waiting" ends in WaitingApproval or WaitingAnswer.
        return state switch
        {
            "idle" => run with { Phase = run.Phase is TerminalRunPhase.Idle or TerminalRunPhase.Stopped or TerminalRunPhase.Done or TerminalRunPhase.Failed ? run.Phase : TerminalRunPhase.Done },
            "exited" => Settle(run),
            // starting / running / waiting / stopping
            _ => HostState(run with { Phase = run.Phase is TerminalRunPhase.Idle or TerminalRunPhase.Connecting or TerminalRunPhase.Disconnected ? TerminalRunPhase.Thinking : run.Phase }, state),
        };
    }

    /// <summary>
    /// Only approval or question entries with this id get the resolution. The phase is not touched
    /// here; the owner-answer case in Event adjusts it afterwards.
    /// </summary>
    public static TerminalRun Answered(TerminalRun run, string itemId, string resolution) => run with
    {
        Entries = Replace(run.Entries, (entry) => entry.Id == itemId && entry.Kind is TerminalRunEntryKind.Approval or TerminalRunEntryKind.Question, (entry) => entry with { Resolution = resolution }),
    };

    // MARK: Host messages

    public static TerminalRun Host(TerminalRun run, JsonElement message)
    {
        // Messages with an unknown type, or with a known type whose required field is missing,
        // fall through to default and leave the run unchanged.
        switch (HoopJson.Text(message, "type"))
        {
            // If "event" is not an object, no other case matches "event" either, so the message is
            // dropped.
            case "event" when HoopJson.Object(message, "event") is { } value:
                return Event(run, value);
            case "state":
                // A missing state becomes the empty string, which HostState leaves unchanged.
                return HostState(run, HoopJson.Text(message, "state") ?? string.Empty);
            case "exited":
                // A missing exit code reads as 0, and a fractional one is truncated by the int
                // cast.
                var code = (int)(HoopJson.Number(message, "code") ?? 0);
                // An exit after the owner asked for a stop counts as Stopped whatever the code
                // was.
                if (run.StopRequested) return Expire(run) with { Phase = TerminalRunPhase.Stopped, Notice = string.Empty };
                // An exit while the run is working or waiting on the owner becomes Failed, with
                // the exit code in the notice.
                if (run.Working || run.Phase is TerminalRunPhase.WaitingApproval or TerminalRunPhase.WaitingAnswer)
                    return Expire(run) with { Phase = TerminalRunPhase.Failed, Notice = $"Hoop for Terminal 意外退出了（{code}）。已经完成的部分保留在会话里。" };
                // An exit when the run was already idle or settled only expires open requests and
                // keeps the phase.
                return Expire(run);
            case "stopped":
                return StopAnswered(run, HoopJson.Flag(message, "verified"));
            case "prompt.received" when HoopJson.Text(message, "id") is { } id:
                return PromptReceived(run, id, HoopJson.Text(message, "state"));
            default:
                return run;
        }
    }

    /// <summary>
    /// Maps a session state word onto the phase. Unknown words leave the run unchanged.
    /// </summary>
    public static TerminalRun HostState(TerminalRun run, string state)
    {
        switch (state)
        {
            case "starting": return run with { Phase = TerminalRunPhase.Starting };
            case "running":
                // "running" keeps Thinking, Running and Stopping, so a stop in progress is not
                // overwritten. Any other phase, including the waiting phases and Offline, becomes
                // Thinking.
                return run.Phase is TerminalRunPhase.Thinking or TerminalRunPhase.Running or TerminalRunPhase.Stopping ? run : run with { Phase = TerminalRunPhase.Thinking };
            case "waiting":
                // WaitingAnswer is chosen only when a question is open and no approval is. In
                // every other case, including when nothing is open, the phase becomes
                // WaitingApproval.
                return run with { Phase = run.OpenQuestions.Any() && !run.OpenApprovals.Any() ? TerminalRunPhase.WaitingAnswer : TerminalRunPhase.WaitingApproval };
            case "stopping": return run with { Phase = TerminalRunPhase.Stopping };
            case "idle":
                // For example, Running settles to Done, Stopping settles to Stopped, and Failed
                // stays Failed.
                return run with { Phase = Settled(run.Phase) };
            case "exited":
                // After a requested stop, the exit keeps the run in Stopping instead of settling
                // it here.
                if (run.StopRequested) return run with { Phase = TerminalRunPhase.Stopping };
                return run with { Phase = Settled(run.Phase) };
            default:
                return run;
        }
    }

    /// <summary>
    /// The parts of a relay frame are applied in a fixed order: job, snap, ev, host, session,
    /// prompt, error, done. Because the snapshot rebuilds the entries first, a live event in the
    /// same frame lands on the rebuilt run and is checked against the snapshot's LastSeq.
    /// </summary>
    public static TerminalRun Remote(TerminalRun run, JsonElement frame)
    {
        var current = run;
        // The session answered the link being probed again: it is back.
        if (HoopJson.Present(frame, "job") && !current.Active) current = current with { Phase = TerminalRunPhase.Thinking };
        if (HoopJson.Object(frame, "snap") is { } snap)
        {
            // Owner prompts not yet delivered survive the snapshot unless it
            // already holds their text.
            var pendingOwner = current.Entries.Where((entry) => entry.Kind == TerminalRunEntryKind.Owner && !entry.Matched && entry.Delivery != HoopPromptState.Delivered).ToList();
            // Only Phase, StopRequested and PendingMeansDecision carry over. LastSeq,
            // MeteredOwner, BeforeOffline and the entries all start again from Empty.
            var snapshot = TerminalRun.Empty with { Phase = current.Phase, StopRequested = current.StopRequested, PendingMeansDecision = current.PendingMeansDecision };
            // Replaying through Event applies the same seq check within the snapshot, so a
            // repeated event in the list is skipped.
            foreach (var value in HoopJson.Array(snap, "events"))
                snapshot = Event(snapshot, value);
            // Held-back lines are appended after the snapshot's entries, and only when no owner
            // line in the snapshot has exactly the same text. This comparison is untrimmed, unlike
            // the one in Owner.
            foreach (var entry in pendingOwner)
                if (!snapshot.Entries.Any((seen) => seen.Kind == TerminalRunEntryKind.Owner && seen.Text == entry.Text))
                    snapshot = snapshot with { Entries = new List<TerminalRunEntry>(snapshot.Entries) { entry } };
            // A busy or running snapshot lifts an inactive phase to Thinking and keeps an active
            // one.
            if (HoopJson.Flag(snap, "busy") || HoopJson.Text(snap, "state") is "running" or "resuming")
                snapshot = snapshot with { Phase = snapshot.Active ? snapshot.Phase : TerminalRunPhase.Thinking };
            if (HoopJson.Object(snap, "meta") is { } metaSnap
                && HoopJson.Text(metaSnap, "state") is { } metaState)
            {
                // The meta state is applied last, so it can override what the replay produced; for
                // example, "exited" turns an active snapshot into Failed.
                snapshot = Reattached(snapshot, metaState);
            }
            current = snapshot;
        }
        if (HoopJson.Object(frame, "ev") is { } live) current = Event(current, live);
        if (HoopJson.Object(frame, "host") is { } host)
        {
            // An absent online flag is null and changes nothing. Offline is entered only from an
            // active phase, and the phase before it is saved so it can be restored. For example,
            // Running with online false becomes Offline, and a later online true brings back
            // Running.
            var online = HoopJson.OptionalFlag(host, "online");
            if (online == false && current.Phase != TerminalRunPhase.Offline && current.Active)
                current = current with { BeforeOffline = current.Phase, Phase = TerminalRunPhase.Offline };
            else if (online == true && current.Phase == TerminalRunPhase.Offline)
                current = current with { Phase = current.BeforeOffline };
        }
        if (HoopJson.Object(frame, "session") is { } session && HoopJson.Text(session, "state") is { } sessionState)
            current = HostState(current, sessionState);
        if (HoopJson.Object(frame, "prompt") is { } prompt
            && HoopJson.Text(prompt, "id") is { } promptId)
            current = PromptReceived(current, promptId, HoopJson.Text(prompt, "state"));
        // A relay error is shown as a notice line and leaves the phase as it was.
        if (HoopJson.Text(frame, "error") is { } error) current = Note(current, $"Hoop 报告：{error}");
        if (HoopJson.Object(frame, "done") is { } done)
        {
            // A done object with no state in either itself or the frame means the session ended
            // without a verdict.
            if (HoopJson.Text(done, "state") is null && HoopJson.Text(frame, "state") is null)
            {
                // Expire changes only entries, so whether the run was active is judged on the
                // phase it had before the end.
                var wasActive = current.Active;
                current = Expire(current);
                // An explicit stopped flag settles to Stopped whether or not the run was active.
                if (HoopJson.Flag(done, "stopped"))
                    return current with { Phase = TerminalRunPhase.Stopped, Notice = string.Empty };
                // An end that arrives while the run is inactive keeps the phase it already had.
                if (!wasActive) return current;
                // An end that arrives while the run is still working becomes Failed, with the
                // reason added in parentheses when the frame gives one.
                return current with
                {
                    Phase = TerminalRunPhase.Failed,
                    Notice = "Hoop for Terminal 会话在工作中结束了" + (HoopJson.Text(done, "reason") is { } reason ? $"（{reason}）" : string.Empty) + "。",
                };
            }
        }
        // A done frame with a verdict settles the phase from that verdict.
        if (HoopJson.Present(frame, "done"))
        {
            // This block is reached only when the block above did not return: the done value
            // carries a state, the frame does, or done is not an object.
            var doneObject = HoopJson.Object(frame, "done");
            // A state on the frame takes precedence over the one inside done.
            var verdict = HoopJson.Text(frame, "state") ?? (doneObject is { } doneElement ? HoopJson.Text(doneElement, "state") : null);
            // In the switch, current.Phase is read before this assignment. "running" and
            // "resuming" keep that phase but still expire open requests. Any other verdict,
            // including a missing one, becomes Done, or Stopped if a stop was requested.
            current = Expire(current) with
            {
                Phase = verdict switch
                {
                    "stopped" => TerminalRunPhase.Stopped,
                    "failed" or "interrupted" => TerminalRunPhase.Failed,
                    "running" or "resuming" => current.Phase,  // stays busy
                    _ => current.StopRequested ? TerminalRunPhase.Stopped : TerminalRunPhase.Done,
                },
            };
        }
        // The run after every part of the frame that was present has been applied.
        return current;
    }

    // MARK: Event vocabulary

    public static TerminalRun Event(TerminalRun run, JsonElement value)
    {
        // An event whose sequence was already folded is not applied twice,
        // unless it is marked pending; events without a sequence always apply.
        var seq = HoopJson.Number(value, "seq");
        // Repeats are skipped only once LastSeq is above 0. For example, with LastSeq 12, seq 12
        // is skipped, seq 13 is applied, and a pending seq 10 is applied.
        if (seq is { } sequence && run.LastSeq > 0 && sequence <= run.LastSeq && !HoopJson.Flag(value, "pending"))
            return run;
        // LastSeq only moves forward, so a pending older event leaves it at 12. The cast truncates
        // a fractional sequence.
        var current = seq is { } bookmark && bookmark > run.LastSeq ? run with { LastSeq = (long)bookmark } : run;
        switch (HoopJson.Text(value, "type"))
        {
            // Known runner keys map to display names, a null or empty runner and the local runner
            // keys map to one default name, and any other value is shown as it came. The result is
            // a notice line.
            case "compaction" or "guest.compaction":
                {
                    // The runner the event is about, for the line; an unknown
                    // runner is named as it comes.
                    var runner = HoopJson.Text(value, "runner") switch
                    {
                        "claude" => "Claude",
                        "codex" => "Codex",
                        null or "" or "hoop" or "hcode" => "Hoop",
                        { } other => other,
                    };
                    return Note(current, $"对话太长了，{runner} 把前面的部分压缩成摘要，接着做");
                }
            case "rewind":
                // A rewind adds a notice line and changes no other state.
                return Note(current, "在终端里退回到了更早的一步，从那里接着说");
            case "turn.start":
                // TurnHasText is reset so that this turn's message item can be shown if no text
                // streams in. A Stopping phase survives the start of a turn.
                current = current with
                {
                    TurnHasText = false,
                    Phase = current.Phase == TerminalRunPhase.Stopping ? TerminalRunPhase.Stopping : TerminalRunPhase.Thinking,
                };
                // The prompt that started a turn is the owner's line.
                var prompt = HoopJson.Text(value, "prompt");
                // When the prompt is missing, ownerPrompt is null and StartMeter takes the latest
                // eligible owner line. When OwnerText yields an empty string, no owner line is
                // added and StartMeter looks only for an owner line whose trimmed text is empty.
                var ownerPrompt = prompt is not null ? HoopPromptImages.OwnerText(prompt) : null;
                if (ownerPrompt is { Length: > 0 })
                    current = Owner(current, ownerPrompt);
                // The meter starts at the event's timestamp, or at the current time when the event
                // has none.
                return StartMeter(current, ownerPrompt, Stamp(value));
            case "usage":
                {
                    // The meter shows the total the turn has reported so far.
                    if (Total(value) is not { } used) return current;
                    // Each usage event overwrites Tokens with the latest total rather than adding
                    // to it. A total of zero or below yields null, and the event is then ignored.
                    return Meter(current, (entry) => entry with { Tokens = used });
                }
            case "text":
                // Streamed text keeps a waiting or stopping phase and otherwise shows Thinking.
                // The delta extends the last Hoop line when that is the last entry.
                return Text(
                    (current with { TurnHasText = true, Phase = Busy(current.Phase, TerminalRunPhase.Thinking) }),
                    HoopJson.Text(value, "delta") ?? string.Empty
                );
            case "item" when HoopJson.Object(value, "item") is { } item:
                return Item(current, item);
            case "approval" when HoopJson.Text(value, "itemId") is { } itemId:
                // A missing decision is recorded as "allow".
                return Resolve(current, itemId, HoopJson.Text(value, "decision") ?? "allow");
            case "owner-decision.required" when HoopJson.Text(value, "itemId") is { } asked:
                return Ask(current, asked, value);
            case "owner-decision.resolved" when HoopJson.Text(value, "itemId") is { } decided:
                return Resolve(current, decided, HoopJson.Text(value, "decision") ?? "allow");
            case "owner-question.required" when HoopJson.Text(value, "itemId") is { } questionId:
                return Question(current, questionId, value);
            case "owner-question.resolved" or "owner-answer"
                when HoopJson.Text(value, "itemId") is { } answered:
                {
                    // The recorded answer comes from "text", then "answer", and otherwise a fixed
                    // label.
                    var replied = Answered(current, answered, HoopJson.Text(value, "text") ?? HoopJson.Text(value, "answer") ?? "已回答");
                    // The last open question ends a wait for an answer; an open approval takes over.
                    if (replied.Phase == TerminalRunPhase.WaitingAnswer && !replied.OpenQuestions.Any())
                        return replied with { Phase = replied.OpenApprovals.Any() ? TerminalRunPhase.WaitingApproval : TerminalRunPhase.Thinking };
                    // In every other case a waiting or stopping phase is kept, and anything else
                    // shows Thinking.
                    return replied with { Phase = Busy(replied.Phase, TerminalRunPhase.Thinking) };
                }
            case "prompt.received" when HoopJson.Text(value, "id") is { } received:
                return PromptReceived(current, received, HoopJson.Text(value, "state"));
            case "prompt.delivered" when HoopJson.Text(value, "id") is { } promptId:
                // Unlike prompt.received, a delivered prompt never moves the phase.
                return Prompt(current, promptId, HoopPromptState.Delivered);
            case "error":
                // Errors coded "recovered" add no line; any other error becomes a notice with the
                // host's message or a default text.
                if (HoopJson.Text(value, "code") != "recovered")
                    return Note(current, $"工作需要处理：{HoopJson.Text(value, "message") ?? "Hoop for Terminal 没有说明原因。"}");
                return current;
            case "turn.end":
                {
                    // The turn's reported usage, when present, replaces the
                    // running count when the meter stops.
                    var usedAtEnd = HoopJson.Object(value, "usage") is { } usage
                        ? Total(usage)
                        : null;
                    // A missing timestamp falls back to the current time in Unix milliseconds.
                    var endedAt = Stamp(value);
                    // The turn's end time is stamped on the metered owner line, and its reported
                    // usage replaces the running count when present. MeteredOwner is then cleared
                    // so that later usage events do not change this line.
                    current = Meter(current, (entry) =>
                        entry with { EndedAt = endedAt, Tokens = usedAtEnd ?? entry.Tokens }
                    ) with { MeteredOwner = -1 };
                    // Open requests expire when the turn ends. Outcome checks StopRequested first,
                    // then any error, then the reason.
                    return Expire(current) with
                    {
                        TurnHasText = false,
                        Phase = Outcome(current, HoopJson.Text(value, "reason"), HoopJson.Text(value, "error")),
                    };
                }
            case "turn.finished":
                {
                    // turn.finished can follow turn.end for the same turn. In that case
                    // MeteredOwner is already -1 and Meter changes nothing; otherwise an existing
                    // EndedAt is kept.
                    var finishedAt = Stamp(value);
                    current = Meter(current, (entry) =>
                        entry with { EndedAt = entry.EndedAt ?? finishedAt }
                    ) with { MeteredOwner = -1 };
                    var status = HoopJson.Text(value, "status");
                    var folded = Expire(current) with
                    {
                        TurnHasText = false,
                        Phase = Outcome(current, status, HoopJson.Text(value, "error")),
                    };
                    // Only a "failed" status adds a notice, worded from the error, the reason or a
                    // default text.
                    if (status != "failed") return folded;
                    return Note(folded, $"工作没有完成：{HoopJson.Text(value, "error") ?? HoopJson.Text(value, "reason") ?? "Hoop for Terminal 没有说明原因。"}");
                }
            case "protocol.error":
                // An instruction the host rejected is shown as a notice with its message, or with
                // nothing after the prefix when there is none.
                return Note(current, $"Hoop for Terminal 没有接受这条指令：{HoopJson.Text(value, "message") ?? string.Empty}");
            default:
                return current;
        }
    }

    /// <summary>
    /// Applies one item object. Kinds it does not know leave the run unchanged.
    /// </summary>
    private static TerminalRun Item(TerminalRun run, JsonElement item)
    {
        switch (HoopJson.Text(item, "kind"))
        {
            case "message" when HoopJson.Text(item, "role") == "user":
                // A user message is only acted on when it is steering; the owner's line is already
                // on screen otherwise.
                var prompt = Content(item);
                // A user message that is not a steering prompt is the owner's
                // own line, already on screen.
                if (!prompt.StartsWith(SteeringPrefix, StringComparison.Ordinal)) return run;
                // The owner's lines follow the steering prompt's first line; a
                // numbered list of them becomes one owner line per item.
                var steering = prompt.Contains('\n') ? prompt[(prompt.IndexOf('\n') + 1)..].Trim() : string.Empty;
                // Steering text with nothing after its first line adds no owner line.
                if (steering.Length == 0) return run;
                var lines = steering.Split('\n').Select((line) => line.Trim()).ToList();
                // A list becomes separate owner lines only when there is more than one line and
                // every line carries a number. For example, "1. a\n2. b" gives owner lines "a" and
                // "b", while "1. a\nb" stays as one line. Each item goes through Owner, so it can
                // claim an existing bubble.
                if (lines.Count > 1 && lines.All((line) => StripNumber(line) != line))
                    return lines.Select(StripNumber).Aggregate(run, Owner);
                return Owner(run, steering);
            case "message":
                // The model's own line: when text already streamed in, the item
                // repeats it and is not shown again.
                if (run.TurnHasText) return run;
                {
                    // Content joins string or piece content. An empty message adds nothing, and a
                    // missing id becomes the empty string.
                    var text = Content(item);
                    return text.Length == 0
                        ? run
                        : run with
                        {
                            Entries = new List<TerminalRunEntry>(run.Entries) { new()
                            {
                                Kind = TerminalRunEntryKind.Hoop,
                                Id = HoopJson.Text(item, "id") ?? string.Empty,
                                Text = text,
                            } },
                        };
                }
            case "tool_call":
                // A tool call without an id is tracked under the empty string.
                return Tool(run, HoopJson.Text(item, "id") ?? string.Empty, item);
            case "tool_result" when HoopJson.Text(item, "callId") is { } callId:
                {
                    // Only an explicit false marks the result as failed; a missing ok counts as
                    // success.
                    var ok = HoopJson.OptionalFlag(item, "ok") != false;
                    // Output is cut to 4000 characters plus an ellipsis.
                    var output = Clip(Output(item), 4000);
                    // Every tool entry with this call id gets the output and a done or failed
                    // state. A waiting or stopping phase is kept, and any other phase becomes
                    // Thinking.
                    var resolved = run with
                    {
                        Entries = Replace(run.Entries, (entry) => entry.Kind == TerminalRunEntryKind.Tool && entry.Id == callId, (entry) => entry with { Output = output, State = ok ? "done" : "failed" }),
                        Phase = Busy(run.Phase, TerminalRunPhase.Thinking),
                    };
                    // An approval still open under the same id is closed by the result. keepPhase
                    // stops Resolve from moving the phase set just above.
                    return Resolve(resolved, callId, ok ? "allow" : "deny", true);
                }
            default:
                return run;
        }
    }

    /// A tool call: added once, its state updated as it moves on.
    private static TerminalRun Tool(TerminalRun run, string id, JsonElement item)
    {
        // A missing state is treated as the empty string; the first time the tool is seen, that
        // shows as "running".
        var state = HoopJson.Text(item, "state") ?? string.Empty;
        TerminalRun current;
        // The call id decides whether the tool line is added or updated, so repeated tool_call
        // items never add a second line.
        var hasEntry = run.Entries.Any((entry) => entry.Kind == TerminalRunEntryKind.Tool && entry.Id == id);
        if (!hasEntry)
        {
            // The tool name comes from "tool", then "name", and otherwise a fixed label.
            var tool = HoopJson.Text(item, "tool") ?? HoopJson.Text(item, "name") ?? "工具";
            var inputValue = HoopJson.Object(item, "input");
            current = run with { Entries = new List<TerminalRunEntry>(run.Entries)
            {
                new()
                {
                    // The summary is one short line picked from the input, while the full input is
                    // pretty-printed and cut to 4000 characters.
                    Kind = TerminalRunEntryKind.Tool,
                    Id = id,
                    Tool = tool,
                    Summary = inputValue is { } summaryValue ? Summary(summaryValue) : string.Empty,
                    Input = inputValue is { } rawValue ? Clip(Pretty(rawValue), 4000) : string.Empty,
                    State = state.Length == 0 ? "running" : state,
                },
            } };
        }
        else current = run with
        {
            Entries = Replace(
                run.Entries,
                (entry) => entry.Kind == TerminalRunEntryKind.Tool && entry.Id == id,
                (entry) => entry with { State = state.Length == 0 ? entry.State : state }
            )
        };
        // For an existing entry, an empty state keeps its last state. Any state not listed below
        // only updates the entry and leaves the phase alone.
        switch (state)
        {
            // Without PendingMeansDecision, a pending tool counts as ordinary work. With it, the
            // pending tool opens an approval through Ask.
            case "pending" when !run.PendingMeansDecision:
                return current with { Phase = Busy(current.Phase, TerminalRunPhase.Running) };
            case "pending":
                return Ask(current, id, item);
            case "approved":
                {
                    // Resolve may already have moved WaitingApproval to Running or WaitingAnswer.
                    // Busy then keeps the waiting and stopping phases, and anything else becomes
                    // Running.
                    var resolved = Resolve(current, id, "allow");
                    return resolved with { Phase = Busy(resolved.Phase, TerminalRunPhase.Running) };
                }
            case "denied":
                // A denial closes the approval, and Resolve decides the next phase.
                return Resolve(current, id, "deny");
            case "running" or "":
                return current with { Phase = Busy(current.Phase, TerminalRunPhase.Running) };
            default:
                return current;
        }
    }

    private static TerminalRun Ask(TerminalRun run, string id, JsonElement asked)
    {
        // A request that is already on screen is not added a second time.
        var existing = run.Entries.FirstOrDefault((entry) => entry.Kind == TerminalRunEntryKind.Approval && entry.Id == id);
        // A repeated request re-asserts WaitingApproval only while it is still open and no stop is
        // in progress; otherwise the run is unchanged.
        if (existing is not null)
            return existing.Open && run.Phase != TerminalRunPhase.Stopping
                ? run with { Phase = TerminalRunPhase.WaitingApproval }
                : run;
        // A tool line with the same id, when there is one, supplies the summary and tool name.
        var tool = run.Entries.FirstOrDefault((entry) => entry.Kind == TerminalRunEntryKind.Tool && entry.Id == id);
        var (title, detail) = HoopApproval.Describe(asked);
        // The tool call's summary leads the detail, and the title names the
        // tool when the request did not.
        if (tool is not null && detail.Length > 0 && tool.Summary.Length > 0 && !detail.Contains(tool.Summary, StringComparison.Ordinal))
            detail = tool.Summary + "\n" + detail;
        else if (tool is not null && detail.Length == 0)
            detail = tool.Summary;
        // The title is replaced with one that names the tool only when the request carries no
        // "tool" text of its own.
        if (tool is not null && HoopJson.Text(asked, "tool") is null)
            title = $"允许 Hoop for Terminal 使用 {tool.Tool} 吗？";
        // During a stop, the new approval is recorded but the phase stays Stopping.
        return run with { Entries = new List<TerminalRunEntry>(run.Entries)
        {
            new() { Kind = TerminalRunEntryKind.Approval, Id = id, Title = title, Detail = detail },
        }, Phase = run.Phase == TerminalRunPhase.Stopping ? run.Phase : TerminalRunPhase.WaitingApproval };
    }

    private static TerminalRun Question(TerminalRun run, string id, JsonElement asked)
    {
        // A repeated question re-asserts WaitingAnswer only while it is still open and no stop is
        // in progress.
        var existing = run.Entries.FirstOrDefault((entry) => entry.Kind == TerminalRunEntryKind.Question && entry.Id == id);
        if (existing is not null)
            return existing.Open && run.Phase != TerminalRunPhase.Stopping
                ? run with { Phase = TerminalRunPhase.WaitingAnswer }
                : run;
        // The title falls back to a fixed text when the question is missing. During a stop, the
        // question is recorded but the phase stays Stopping.
        return run with { Entries = new List<TerminalRunEntry>(run.Entries)
        {
            new()
            {
                Kind = TerminalRunEntryKind.Question,
                Id = id,
                Title = HoopJson.Text(asked, "question") ?? "Hoop for Terminal 有一个问题",
                Options = HoopJson.Strings(asked, "options"),
            },
        }, Phase = run.Phase == TerminalRunPhase.Stopping ? run.Phase : TerminalRunPhase.WaitingAnswer };
    }

    /// <summary>
    /// Only approval entries that are still open are changed, so a late decision never overwrites
    /// one already recorded, and questions are never touched here.
    /// </summary>
    private static TerminalRun Resolve(TerminalRun run, string id, string decision, bool keepPhase = false)
    {
        var entries = Replace(
            run.Entries,
            (entry) => entry.Kind == TerminalRunEntryKind.Approval && entry.Id == id && entry.Open,
            (entry) => entry with { Resolution = decision ?? "allow" }
        );
        var resolved = run with { Entries = entries };
        // Once the last approval is closed, WaitingApproval becomes WaitingAnswer if a question is
        // still open, and Running otherwise. For example, with one approval open and no questions,
        // allowing it leaves the run in Running.
        if (!keepPhase && resolved.Phase == TerminalRunPhase.WaitingApproval && !resolved.OpenApprovals.Any())
            return resolved with { Phase = resolved.OpenQuestions.Any() ? TerminalRunPhase.WaitingAnswer : TerminalRunPhase.Running };
        return resolved;
    }

    // MARK: Folding

    private static TerminalRun Owner(TerminalRun run, string text)
    {
        // Prefer the earliest unmatched owner bubble with the same text.
        var index = -1;
        // The scan runs from the oldest entry and compares trimmed text.
        for (var position = 0; position < run.Entries.Count; position++)
        {
            var entry = run.Entries[position];
            if (entry.Kind != TerminalRunEntryKind.Owner || entry.Matched) continue;
            if (entry.Text.Trim() != text.Trim()) continue;
            index = position;
            break;
        }
        // When nothing matches, a new owner line is appended as already matched, with no id.
        if (index < 0) return run with { Entries = new List<TerminalRunEntry>(run.Entries) { new()
        {
            Kind = TerminalRunEntryKind.Owner,
            Text = text,
            Matched = true,
        } } };
        var entries = new List<TerminalRunEntry>(run.Entries);
        // A claimed bubble is marked Delivered, since the host has now started a turn with it.
        entries[index] = entries[index] with { Matched = true, Delivery = HoopPromptState.Delivered };
        return run with { Entries = entries };
    }

    private static TerminalRun Text(TerminalRun run, string delta)
    {
        // An empty delta changes nothing and creates no empty Hoop line.
        if (delta.Length == 0) return run;
        // Text joins the last entry only when that entry is a Hoop line. A tool line or notice in
        // between starts a new Hoop line, so "Hi", a tool call, then "Done" gives two Hoop lines.
        if (run.Entries.Count > 0
            && run.Entries[^1] is { Kind: TerminalRunEntryKind.Hoop } last)
        {
            var entries = new List<TerminalRunEntry>(run.Entries);
            entries[^1] = last with { Text = last.Text + delta };
            return run with { Entries = entries };
        }
        return run with { Entries = new List<TerminalRunEntry>(run.Entries) { new()
        {
            Kind = TerminalRunEntryKind.Hoop,
            Text = delta,
        } } };
    }

    /// <summary>
    /// A notice is appended and the phase is left alone.
    /// </summary>
    private static TerminalRun Note(TerminalRun run, string text) => run with
    {
        Entries = new List<TerminalRunEntry>(run.Entries) { new() { Kind = TerminalRunEntryKind.Notice, Text = text } },
    };

    /// <summary>
    /// The fallback uses the current time in Unix milliseconds, so "ts" is read as the same unit.
    /// </summary>
    private static double Stamp(JsonElement value) =>
        HoopJson.Number(value, "ts") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// The token total of a usage object — input (or its reported total),
    /// cache writes and reads, and output.
    public static long? UsageTotal(JsonElement usage) =>
        usage.ValueKind == JsonValueKind.Object ? Total(usage) : null;

    /// <summary>
    /// For example, input 100, cacheRead 50 and out 20 give 170. If inputTotal is 300, it is used
    /// instead of input and the cache figures, and the output is added to it.
    /// </summary>
    private static long? Total(JsonElement usage)
    {
        var input = HoopJson.Number(usage, "inputTotal")
            ?? (HoopJson.Number(usage, "input") ?? HoopJson.Number(usage, "in") ?? 0)
                + (HoopJson.Number(usage, "cacheWrite") ?? 0)
                + (HoopJson.Number(usage, "cacheRead") ?? 0);
        var output = HoopJson.Number(usage, "output") ?? HoopJson.Number(usage, "out") ?? 0;
        var total = (long)(input + output);
        // A total of zero or less becomes null, so callers treat it as no usage at all.
        return total <= 0 ? null : total;
    }

    // MARK: The living meter

    /// Starts the meter on the latest owner bubble that has no meter yet and is
    /// not queued, matching the turn's prompt when it is known.
    private static TerminalRun StartMeter(TerminalRun run, string? prompt, double at)
    {
        // The scan runs from the newest entry backwards and stops at the first hit.
        var index = -1;
        for (var position = run.Entries.Count - 1; position >= 0 && index < 0; position--)
        {
            var entry = run.Entries[position];
            if (entry.Kind != TerminalRunEntryKind.Owner) continue;
            // Lines that already carry a meter, and queued lines, are skipped.
            if (entry.StartedAt is not null || entry.Delivery == HoopPromptState.Queued) continue;
            // With no prompt, the newest eligible owner line is taken. With a prompt, the trimmed
            // texts must match.
            if (prompt is null || entry.Text.Trim() == prompt.Trim()) index = position;
        }
        // When no line matches, the meter is cleared so that usage and turn.end events do not
        // touch an earlier turn's line.
        if (index < 0) return run with { MeteredOwner = -1 };
        var entries = new List<TerminalRunEntry>(run.Entries);
        // Starting a meter clears any earlier end time and token count on the line.
        entries[index] = entries[index] with { StartedAt = at, EndedAt = null, Tokens = null };
        return run with { Entries = entries, MeteredOwner = index };
    }

    private static TerminalRun Meter(TerminalRun run, Func<TerminalRunEntry, TerminalRunEntry> change)
    {
        // An index of -1 or one past the end leaves the run unchanged. The index stays valid
        // because the helpers here append entries or replace them in place.
        if (run.MeteredOwner < 0 || run.MeteredOwner >= run.Entries.Count) return run;
        var entries = new List<TerminalRunEntry>(run.Entries);
        entries[run.MeteredOwner] = change(entries[run.MeteredOwner]);
        return run with { Entries = entries };
    }

    /// <summary>
    /// Every open approval and question is resolved as "expired", so no request stays answerable
    /// after its turn.
    /// </summary>
    private static TerminalRun Expire(TerminalRun run) => run with
    {
        Entries = Replace(run.Entries, (entry) => entry.Kind is TerminalRunEntryKind.Approval or TerminalRunEntryKind.Question && entry.Open, (entry) => entry with { Resolution = "expired" }),
    };

    private static TerminalRunPhase Outcome(TerminalRun run, string? reason, string? error)
    {
        // A requested stop wins even over an error.
        if (run.StopRequested) return TerminalRunPhase.Stopped;
        // Any error text means Failed, whatever the reason.
        if (error is not null) return TerminalRunPhase.Failed;
        return reason switch
        {
            "cancelled" or "stopped" or "canceled" => TerminalRunPhase.Stopped,
            "failed" or "error" or "interrupted" => TerminalRunPhase.Failed,
            _ => TerminalRunPhase.Done,
        };
    }

    /// <summary>
    /// Idle, Stopped, Done, Failed, Disconnected and Offline are already settled and are returned
    /// unchanged.
    /// </summary>
    private static TerminalRunPhase Settled(TerminalRunPhase phase) => phase switch
    {
        TerminalRunPhase.Stopping => TerminalRunPhase.Stopped,
        TerminalRunPhase.Connecting or TerminalRunPhase.Running or TerminalRunPhase.Thinking or TerminalRunPhase.WaitingApproval or TerminalRunPhase.WaitingAnswer
            or TerminalRunPhase.Starting => TerminalRunPhase.Done,
        _ => phase,
    };

    /// <summary>
    /// Activity never overrides a phase that waits on the owner or is stopping.
    /// </summary>
    private static TerminalRunPhase Busy(TerminalRunPhase phase, TerminalRunPhase next) =>
        phase is TerminalRunPhase.WaitingApproval or TerminalRunPhase.WaitingAnswer or TerminalRunPhase.Stopping ? phase : next;

    /// <summary>
    /// Always returns a new list with the same order and length, changing every entry that matches.
    /// </summary>
    private static IReadOnlyList<TerminalRunEntry> Replace(
        IReadOnlyList<TerminalRunEntry> entries,
        Func<TerminalRunEntry, bool> match,
        Func<TerminalRunEntry, TerminalRunEntry> change
    )
    {
        var result = new List<TerminalRunEntry>();
        result.AddRange(entries.Select((entry) => match(entry) ? change(entry) : entry));
        return result;
    }

    /// <summary>
    /// The keys are tried in this order, and the first one with non-blank text supplies the
    /// summary.
    /// </summary>
    private static readonly string[] SummaryKeys =
    {
        "command", "cmd", "pattern", "query", "path", "file", "file_path", "url", "target",
    };

    /// <summary>
    /// The summary is the trimmed first line of that value, cut to 160 characters plus an ellipsis.
    /// An input with none of the keys gives an empty summary.
    /// </summary>
    private static string Summary(JsonElement input)
    {
        foreach (var key in SummaryKeys)
        {
            var value = HoopJson.Text(input, key);
            if (value is not null && value.Trim().Length > 0)
                return Clip(value.Trim().Split('\n')[0], 160);
        }
        return string.Empty;
    }

    /// Message content is a string or the Anthropic-style list of pieces.
    private static string Content(JsonElement item)
    {
        // String content is returned as it is. Otherwise only the text pieces are joined, with no
        // separator.
        if (HoopJson.Text(item, "content") is { } direct) return direct;
        return string.Concat(
            HoopJson.Array(item, "content")
                .Where((piece) => HoopJson.Text(piece, "type") == "text")
                .Select((piece) => HoopJson.Text(piece, "text") ?? string.Empty)
        );
    }

    private static string Output(JsonElement item)
    {
        // A missing output gives the empty string.
        if (!item.TryGetProperty("output", out var output)) return string.Empty;
        switch (output.ValueKind)
        {
            case JsonValueKind.String: return output.GetString() ?? string.Empty;
            // List pieces are joined with newlines. Each piece is a string, its "text" field, or
            // its raw JSON.
            case JsonValueKind.Array:
                return string.Join("\n", output.EnumerateArray().Select((piece) =>
                    piece.ValueKind == JsonValueKind.String ? piece.GetString()! : HoopJson.Text(piece, "text") ?? piece.GetRawText()
                ));
            case JsonValueKind.Undefined or JsonValueKind.Null: return string.Empty;
            default:
                // Objects, numbers and booleans are shown as indented JSON.
                return Pretty(output);
        }
    }

    private static string Pretty(JsonElement value)
    {
        // The writer is disposed before the stream is read, because disposing flushes its buffered
        // output.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            value.WriteTo(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string StripNumber(string line)
    {
        // Removes a leading "N. " of one to three ASCII digits. For example, "12. x" gives "x",
        // while "1234. x", ". x" and "a. x" stay as they are.
        var separator = line.IndexOf(". ", StringComparison.Ordinal);
        if (separator <= 0 || separator > 3) return line;
        if (!line[..separator].All(char.IsAsciiDigit)) return line;
        return line[(separator + 2)..];
    }

    /// <summary>
    /// A clipped value is one character longer than the limit because of the ellipsis.
    /// </summary>
    private static string Clip(string value, int limit) =>
        value.Length <= limit ? value : value[..limit] + "…";
}
