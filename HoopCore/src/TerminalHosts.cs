using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace HoopCore;

/// <summary>One terminal the Terminal program is running on your computer.</summary>
public sealed record TerminalHostSession(
    string Id,
    string Cwd,
    string? Conv,
    string Title,
    string State,
    string Agency,
    string Origin,
    int Pid)
{
    /// <summary>Whether the terminal is still running: any state but exited or empty.</summary>
    public bool Alive => State is not ("exited" or "");

    public static TerminalHostSession? FromJson(JsonElement value)
    {
        var id = HoopJson.Text(value, "id");
        // A session without an id is dropped, so callers never see an empty id.
        if (string.IsNullOrEmpty(id)) return null;
        return new TerminalHostSession(
            id,
            HoopJson.Text(value, "cwd") ?? string.Empty,
            HoopJson.Text(value, "conv"),
            HoopJson.Text(value, "title") ?? string.Empty,
            HoopJson.Text(value, "state") ?? string.Empty,
            HoopJson.Text(value, "agency") ?? "full",
            HoopJson.Text(value, "origin") ?? "local",
            (int)(HoopJson.Number(value, "pid") ?? 0));
    }
}

/// <summary>Something the Terminal program refused, worded for people.</summary>
public sealed class TerminalHostException : Exception
{
    public TerminalHostException(string code, string message)
        : base(message) { Code = code; }

    /// <summary>The stable code.</summary>
    public string Code { get; }

    /// <summary>A judgement Terminal could read and decline. It never acted, so
    /// the person may retry without anything being in doubt.</summary>
    public bool Refused => Code.Length > 0 && Code is not
        ("disconnected" or "err.prompt_unconfirmed" or "err.start_timeout");

    public static TerminalHostException Disconnected()
        => new("disconnected", "与这台电脑的 Hoop for Terminal 的连接中断了。");

    public static string Describe(string code) => code switch
    {
        // The terminal is too old to know this operation. Retrying cannot help;
        // updating it can.
        "err.unknown_op" => "这台电脑的 Hoop for Terminal 版本太旧，请先更新 Terminal。",
        "err.cwd_outside_roots" => "这个文件夹不在允许的目录里。",
        "err.cwd" or "err.cwd_missing" or "err.bad_cwd" => "这个文件夹不存在或无法打开。",
        "err.cwd_not_absolute" => "工作文件夹要写完整路径。",
        "err.no_session" or "err.unknown_session" => "这个会话已不在这台电脑的 Hoop for Terminal 里。",
        "err.session_not_running" => "这个会话已经结束了。再发一次会接着它重新开始。",
        "err.session_locked" => "这个会话正在另一个 Hoop for Terminal 里打开，先关掉那边。",
        "err.start_failed" => "Hoop for Terminal 没能启动这个会话。",
        "err.start_timeout" => "Hoop for Terminal 启动这个会话没有按时回话，结果不确定。",
        "err.prompt_unconfirmed" => "Hoop for Terminal 没有确认收到这条，结果不确定。",
        "err.bad_agency" => "这个权限模式 Hoop for Terminal 不认识。",
        "err.busy" => "Hoop for Terminal 正忙，请稍后再试。",
        "err.not_connected" or "err.login" => "这台电脑的 Hoop for Terminal 还没有在你的 Hoop 上确认。",
        _ => $"Hoop for Terminal 没有接受这个请求（{code}）。",
    };
}

/// <summary>A live, authenticated connection to one computer's Terminal.
///
/// Requests carry a request id and are answered by that id, so several usages
/// may be in flight at once; the attention stream is separate and continuous.
/// If the connection dies, every waiting request fails with
/// <see cref="TerminalHostException"/> rather than hanging.</summary>
public sealed class TerminalHostClient : IAsyncDisposable
{
    private readonly Stream stream;
    private readonly StreamReader reader;
    private readonly Action<JsonElement> onMessage;
    private readonly Action<Exception?> onClosed;
    private Task? loop;
    private int closed;

    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly Dictionary<string, TaskCompletionSource<JsonElement>> waiting = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource life = new();

    private TerminalHostClient(Stream stream, Action<JsonElement> onMessage, Action<Exception?> onClosed)
    {
        this.stream = stream;
        // BOM-less UTF-8 with a 16 KiB buffer. leaveOpen is true because the stream is disposed
        // separately.
        reader = new StreamReader(stream, new System.Text.UTF8Encoding(false), false, 16 * 1024, true);
        this.onMessage = onMessage;
        this.onClosed = onClosed;
    }

    public TerminalHostHello Hello { get; private set; } = null!;
    public bool Closed => Volatile.Read(ref closed) != 0;

    /// <summary>Replies that are answered by request id, not by position.</summary>
    private static readonly HashSet<string> Replies = new(StringComparer.Ordinal)
    {
        "started", "error", "sessions", "runners", "workspace", "prompt.received", "decision.ack", "answer.ack",
        "stopped", "cancel.ack", "detached", "shutdown",
    };

    /// <summary>Connect and authenticate. The host answers with a hello that
    /// must arrive within ten seconds.</summary>
    public static async Task<TerminalHostClient> ConnectAsync(
        Stream stream, string token, string client,
        Action<JsonElement> onMessage, Action<Exception?> onClosed,
        CancellationToken cancellation = default)
    {
        var connection = new TerminalHostClient(stream, onMessage, onClosed);
        try
        {
            await connection.WriteAsync(TerminalHostProtocol.Hello(token, client), cancellation)
                .ConfigureAwait(false);

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The ten-second limit covers only the hello read. The caller's token can still cancel
            // earlier.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            var line = await connection.reader.ReadLineAsync(deadline.Token).ConfigureAwait(false);
            if (line is null || TerminalProtocol.Read(line) is not { } reply
                || TerminalHostHello.FromJson(reply) is not { } hello)
                throw new TerminalHostException("err.hello", "这台电脑的 Hoop for Terminal 没有接受连接。");
            connection.Hello = hello;
        }
        catch (Exception)
        {
            // On any failure during the handshake the client disposes the stream it was given. The
            // caller must not use that stream again.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // The read loop starts only after the hello has been consumed directly from the reader, so
        // the hello line never reaches onMessage.
        connection.loop = Task.Run(connection.ReadAsync);
        return connection;
    }

    /// <summary>Open a connection to the endpoint: a local named pipe when the
    /// endpoint names one, otherwise a Unix domain socket at that path.</summary>
    public static async Task<Stream> OpenAsync(string endpoint, CancellationToken cancellation = default)
    {
        if (TerminalHostEndpoint.LocalPipe(endpoint) is { } pipe)
        {
            // "." is the local machine. The 5-second limit below bounds the wait for the pipe
            // server.
            var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(5 * 1000, cancellation).ConfigureAwait(false);
                return client;
            }
            catch
            {
                await client.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        else
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(endpoint), cancellation).ConfigureAwait(false);
                // The stream owns the socket, so disposing the client also closes the socket.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    }

    public async Task<IReadOnlyList<TerminalHostSession>> SessionsAsync(CancellationToken cancellation = default)
    {
        var reply = await RequestAsync("sessions", TerminalHostProtocol.Sessions(), cancellation).ConfigureAwait(false);
        var result = new List<TerminalHostSession>();
        foreach (var value in HoopJson.Array(reply, "sessions"))
        {
            if (TerminalHostSession.FromJson(value) is { } session)
                result.Add(session);
        }
        return result;
    }

    public async Task<IReadOnlyList<HoopRunnerStatus>> RunnersAsync(
        bool refresh = false, CancellationToken cancellation = default)
    {
        var reply = await RequestAsync("runners", TerminalHostProtocol.Runners(refresh), cancellation)
            .ConfigureAwait(false);
        return HoopRunnerStatus.List(reply, "runners");
    }

    public async Task<string> WorkspaceAsync(string path, CancellationToken cancellation = default)
    {
        // Checked here so a relative path is refused before anything is sent.
        if (!Path.IsPathFullyQualified(path))
            throw new TerminalHostException("err.cwd_not_absolute", "工作文件夹要写完整路径。");
        var reply = await RequestAsync("workspace", TerminalHostProtocol.Workspace(path), cancellation)
            .ConfigureAwait(false);
        var capability = HoopJson.Text(reply, "cwd");
        // Only an opaque handle of the form "hoop-workspace:" followed by 32 lowercase hex digits
        // is accepted. Anything else, including a plain path, is treated as an incompatible host.
        return capability is not null && Regex.IsMatch(capability, "^hoop-workspace:[0-9a-f]{32}$")
            ? capability
            : throw new TerminalHostException("err.incompatible",
                "这台电脑的 Hoop for Terminal 不支持安全的工作区句柄，请先更新。");
    }

    /// <returns>The terminal's session id.</returns>
    public async Task<string> StartAsync(TerminalHostStart start, CancellationToken cancellation = default)
    {
        var reply = await RequestAsync("started:" + start.Req, TerminalHostProtocol.Start(start), cancellation)
            .ConfigureAwait(false);
        // Accepts either a plain "session" string or a "session" object that carries an "id".
        var session = HoopJson.Text(reply, "session")
            ?? (HoopJson.Object(reply, "session") is { } value ? HoopJson.Text(value, "id") : null);
        return session ?? throw new TerminalHostException("err.incompatible", "Hoop for Terminal 没有给出会话编号。");
    }

    /// <param name="after">The highest seq this client already has for the
    /// session, or none for everything the terminal still holds.</param>
    public Task AttachAsync(string session, long? after = null, CancellationToken cancellation = default)
        => SendAsync(TerminalHostProtocol.Attach(session, after), cancellation);

    public Task DetachAsync(string session, CancellationToken cancellation = default)
        => SendAsync(TerminalHostProtocol.Detach(session), cancellation);

    /// <returns>The state the terminal reports for the prompt, or
    /// <c>delivered</c> when it reports none.</returns>
    public async Task<string> PromptAsync(string session, string id, string text,
        CancellationToken cancellation = default)
    {
        var reply = await RequestAsync("prompt:" + session + ":" + id,
            TerminalHostProtocol.Prompt(session, id, text), cancellation).ConfigureAwait(false);
        return HoopJson.Text(reply, "state") ?? "delivered";
    }

    /// <returns><c>false</c> when the item was already answered, so the caller
    /// keeps the answer it has rather than reporting a delivery.</returns>
    public async Task<bool> DecisionAsync(string session, string itemId, string answer,
        CancellationToken cancellation = default)
    {
        var reply = await RequestAsync("decision:" + session + ":" + itemId,
            TerminalHostProtocol.Decision(session, itemId, answer), cancellation).ConfigureAwait(false);
        // Only an explicit false counts as already answered. A missing flag counts as accepted.
        return HoopJson.OptionalFlag(reply, "accepted") != false;
    }

    public async Task<bool> AnswerAsync(string session, string itemId, string text,
        CancellationToken cancellation = default)
    {
        var reply = await RequestAsync("answer:" + session + ":" + itemId,
            TerminalHostProtocol.Answer(session, itemId, text), cancellation).ConfigureAwait(false);
        return HoopJson.OptionalFlag(reply, "accepted") != false;
    }

    public Task CancelAsync(string session, CancellationToken cancellation = default)
        => SendAsync(TerminalHostProtocol.Cancel(session), cancellation);

    /// <returns><c>true</c> when the host confirmed the terminal processes are gone.</returns>
    public async Task<bool> StopAsync(string session, CancellationToken cancellation = default)
    {
        var reply = await RequestAsync("stopped:" + session,
            TerminalHostProtocol.Stop(session), cancellation).ConfigureAwait(false);
        // A missing "verified" flag is taken as not confirmed.
        return HoopJson.Flag(reply, "verified");
    }

    public Task RemoteAsync(bool enabled, CancellationToken cancellation = default)
        => SendAsync(TerminalHostProtocol.Remote(enabled), cancellation);

    public Task SettingsAsync(bool? approvals = null, IReadOnlyList<string>? roots = null,
        CancellationToken cancellation = default) => SendAsync(
            TerminalHostProtocol.Settings(approvals, roots), cancellation);

    public async Task ShutdownAsync(CancellationToken cancellation = default)
    {
        await RequestAsync("shutdown", TerminalHostProtocol.Shutdown(), cancellation).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        Close(null);
        // The stream is disposed before the loop is awaited so that a ReadLineAsync in progress
        // ends. The errors this provokes in the loop are expected and swallowed.
        await stream.DisposeAsync().ConfigureAwait(false);
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException) { }
        }
        // The reader was built with leaveOpen true, so disposing it here does not close the stream
        // a second time.
        reader.Dispose();
        writing.Dispose();
        life.Dispose();
    }

    /// <summary>The waiters a reply could be for, in the order they should be
    /// tried: a request-id reply by its cased id, then the positional op key.
    /// Extracted so the resolution rule is testable without a live connection.</summary>
    public static IReadOnlyList<string> ReplyKeys(JsonElement message)
    {
        var type = HoopJson.Text(message, "type");
        // Messages of any other type never resolve a waiter. The keys come back with the id key
        // first and the positional key second.
        if (type is null || !Replies.Contains(type)) return Array.Empty<string>();
        var keys = new List<string>(2);
        if (HoopJson.Text(message, "req") is { } req) keys.Add("req:" + req);
        if (ReplyKey(message) is { } by) keys.Add(by);
        return keys;
    }

    /// <summary>Which waiter a positional reply belongs to. One request of a
    /// given kind may be in flight, so the session (or the whole host) is a
    /// complete key. A request-id reply is always preferred over this.</summary>
    public static string? ReplyKey(JsonElement message)
    {
        // A message with no session still forms a key with an empty session part, for example
        // "stopped:".
        var session = HoopJson.Text(message, "session") ?? string.Empty;
        return HoopJson.Text(message, "type") switch
        {
            "sessions" => "sessions",
            "runners" => "runners",
            "workspace" => "workspace",
            "started" => "started:" + (HoopJson.Text(message, "req") ?? string.Empty),
            "error" when HoopJson.Text(message, "req") is { } req =>
                HoopJson.Text(message, "op") is "workspace" ? "workspace" : "started:" + req,
            "prompt.received" => "prompt:" + session + ":" + (HoopJson.Text(message, "id") ?? string.Empty),
            "decision.ack" => "decision:" + session + ":" + (HoopJson.Text(message, "itemId") ?? string.Empty),
            "answer.ack" => "answer:" + session + ":" + (HoopJson.Text(message, "itemId") ?? string.Empty),
            "stopped" => "stopped:" + session,
            "shutdown" => "shutdown",
            _ => null,
        };
    }

    private async Task<JsonElement> RequestAsync(string key, string line, CancellationToken cancellation)
    {
        // The request id correlates the reply, so a second in-flight request of
        // the same kind cannot be answered by the first one's reply. A caller
        // supplying its own id keeps it.
        var req = Guid.NewGuid().ToString("n")[..12];
        if (TerminalProtocol.Read(line) is { } request && HoopJson.Text(request, "req") is { } supplied)
            req = supplied;
        else
            line = $"{line[..^1]},\"req\":\"{req}\"}}";

        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var byReq = "req:" + req;
        lock (waiting)
        {
            // This check and the registration sit under the same lock that Close uses when it
            // drains. A request therefore either sees the connection closed, or is registered in
            // time to be failed by Close, and never waits forever.
            if (Closed) throw new TerminalHostException("unsent", "与这台电脑的 Hoop for Terminal 的连接已断开，这条没有发出。");
            // The same completion is registered under both the positional key and "req:" plus the
            // id, so either kind of reply finishes it. A second request with the same positional
            // key overwrites the first under that key, but the first can still be answered by its
            // own id.
            waiting[key] = reply;
            waiting[byReq] = reply;
        }

        try
        {
            await SendAsync(line, cancellation).ConfigureAwait(false);
            // Registered only after the send, so cancelling while the write is under way cancels
            // the write itself. Cancelling later leaves the request possibly already acted on by
            // the host.
            using var registration = cancellation.Register(() => reply.TrySetCanceled(cancellation));
            var message = await reply.Task.ConfigureAwait(false);
            if (HoopJson.Text(message, "type") == "error")
            {
                var code = HoopJson.Text(message, "code") ?? "err.unknown";
                var detail = HoopJson.Text(message, "message")?.Trim();
                throw new TerminalHostException(code,
                    TerminalHostException.Describe(code) +
                    (string.IsNullOrEmpty(detail) ? string.Empty : $"（the terminal：{detail}）"));
            }
            return message;
        }
        finally
        {
            lock (waiting)
            {
                // Removes an entry only while it still maps to this request's completion, so a
                // newer request that has since taken the same positional key keeps its waiter.
                foreach (var candidate in new[] { key, byReq })
                {
                    if (waiting.TryGetValue(candidate, out var owner) && owner == reply)
                        waiting.Remove(candidate);
                }
            }
        }
    }

    private async Task SendAsync(string line, CancellationToken cancellation)
    {
        if (Closed)
            throw new TerminalHostException("unsent", "与这台电脑的 Hoop for Terminal 的连接已断开，这条没有发出。");
        try
        {
            await WriteAsync(line, cancellation).ConfigureAwait(false);
        }
        // A dead connection closes the client and is reported as a disconnect.
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
            Close(e);
            throw TerminalHostException.Disconnected();
        }
    }

    private async Task WriteAsync(string line, CancellationToken cancellation)
    {
        // Newline-delimited framing: one JSON object per line. The semaphore keeps concurrent
        // writers from interleaving lines.
        var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
        await writing.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(bytes, cancellation).ConfigureAwait(false);
            await stream.FlushAsync(cancellation).ConfigureAwait(false);
        }
        finally
        {
            writing.Release();
        }
    }

    /// <summary>Read every line until the connection ends. A malformed line is
    /// skipped; end of stream or an I/O failure closes the client and
    /// fails everything waiting, so nothing is left hanging.</summary>
    private async Task ReadAsync()
    {
        try
        {
            while (!life.IsCancellationRequested)
            {
                string? line;
                try { line = await reader.ReadLineAsync(life.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (IOException e) { Close(e); return; }
                if (line is null) { Close(null); return; }
                if (TerminalProtocol.Read(line) is not { } message) continue;

                string? waiter;
                lock (waiting)
                {
                    // A reply with an id answers only the request with that id, so the late reply
                    // of a request that gave up finds nothing. The positional key serves a host
                    // that answers without an id.
                    waiter = HoopJson.Text(message, "req") is { } req
                        ? "req:" + req
                        : ReplyKey(message);
                }
                if (waiter is not null)
                {
                    lock (waiting)
                    {
                        // Removing the entry inside the lock means at most one reply ever
                        // completes a given waiter. A reply that arrives after its request gave up
                        // finds nothing and only goes on to onMessage.
                        if (waiter is not null && waiting.Remove(waiter, out var pending))
                            pending.TrySetResult(message);
                    }
                }

                // Every message, replies included, still goes to onMessage. A throwing handler is
                // logged and does not end the read loop.
                try { onMessage(message); }
                catch (Exception e) { System.Diagnostics.Trace.TraceError(e.ToString()); }
            }
        }
        finally { Close(null); }
    }

    private void Close(Exception? failure)
    {
        // Only the first call does the work, so DisposeAsync, the read loop and a failed write can
        // all call Close without failing the waiters twice or calling onClosed twice.
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        List<TaskCompletionSource<JsonElement>> pending;
        lock (waiting)
        {
            // The waiters are copied and cleared inside the lock, but they are failed outside it.
            // Then continuations never run while the lock is held. They are asynchronous anyway,
            // because each completion was created with RunContinuationsAsynchronously.
            pending = waiting.Values.ToList();
            waiting.Clear();
        }
        foreach (var reply in pending)
            reply.TrySetException(TerminalHostException.Disconnected());
        try { life.Cancel(); } catch (ObjectDisposedException) { }
        onClosed(failure);
    }
}

/// <summary>When Hoop may replace the Terminal program, and when it tries to
/// connect to it again, waiting longer after each failure.</summary>
public sealed class TerminalHostMaintenance
{
    private readonly TimeProvider clock;
    private bool running;
    private int failures;
    private DateTimeOffset retryAfter = DateTimeOffset.MinValue;

    /// <summary>
    /// Replaceable only when no session is alive. An empty list counts as idle.
    /// </summary>
    public static bool CanReplaceIdleHost(IEnumerable<TerminalHostSession> sessions)
        => !sessions.Any(session => session.Alive);

    public TerminalHostMaintenance(TimeProvider? clock = null) => this.clock = clock ?? TimeProvider.System;

    public async Task TickAsync(bool authenticated, bool installed, bool configuring,
        bool connected, Func<Task> connect)
    {
        // The running flag keeps ticks from overlapping. It is not thread-safe, so ticks are
        // assumed to come from one context.
        if (running || !authenticated || !installed || configuring) return;
        // Being connected resets the backoff, so the next drop retries at once.
        if (connected) { failures = 0; retryAfter = DateTimeOffset.MinValue; return; }
        if (clock.GetUtcNow() < retryAfter) return;

        running = true;
        // Yields so a caller's synchronous tick returns before connect runs.
        await Task.Yield();
        try { await connect(); failures = 0; retryAfter = DateTimeOffset.MinValue; }
        catch (Exception e) when (e is TerminalHostException or IOException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            int[] waits = [5, 15, 30, 60];
            // The wait grows with the failure count: 5, 15, 30, then 60 seconds for the fourth and
            // every later failure. Exceptions outside the caught kinds propagate and leave the
            // backoff unchanged.
            retryAfter = clock.GetUtcNow().AddSeconds(waits[Math.Min(failures, waits.Length - 1)]);
            ++failures;
        }
        finally { running = false; }
    }
}
