using HoopCore;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using System.IO;
namespace Hoop;

/// <summary>
/// The app's link to this computer's terminal host. It opens a private local connection to the app's terminal host,
/// starting it first if it isn't.
/// </summary>
public sealed class LocalHost
{
    private readonly LocalTerminal terminal;
    public string Status { get; private set; } = "";
    public TerminalHostHello? Hello { get; private set; }
    /// <summary>
    /// False both before the first connection and after the host closes it.
    /// </summary>
    public bool Connected => client is { } live && !live.Closed;
    /// <summary>A frame from the host that the app did not solicit — the remote-control status.</summary>
    public Action<JsonElement>? Message { get; set; }
    /// <summary>
    /// Raised on the dispatcher when the current connection ends unasked, after the client is
    /// cleared.
    /// </summary>
    public Action? Lost { get; set; }
    /// <summary>Fires after any state change so a view can redraw it.</summary>
    public Action? Changed { get; set; }

    private TerminalHostClient? client;
    /// <summary>
    /// Shared by overlapping callers so only one connection attempt runs at a time.
    /// </summary>
    private Task<TerminalHostClient>? connecting;
    /// <summary>
    /// Null outside a WPF application; callbacks then run on whatever thread delivers them.
    /// </summary>
    private readonly Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;

    public LocalHost(LocalTerminal terminal) => this.terminal = terminal;

    /// <summary>The Hoop folder the app's terminal host belongs to, so this connection cannot switch to another install.</summary>
    public static string Home => TerminalHostEndpoint.Home(Environment.GetEnvironmentVariable, OperatingSystem.IsWindows(),
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), null);

    /// <summary>The folder a session is saved under — the host's, so one saved by the host is shown immediately.</summary>
    public static string SessionsFolder => Path.Combine(Home, "sessions");

    /// <summary>The identity of this computer's last terminal host, so sessions still running on an old one can be told apart.</summary>
    public static string? KnownHostId() => ReadInfo()?.HostId;

    /// <summary>The Hoop this computer's control was last known to serve, so the Hoop the user last chose can be corrected.</summary>
    public static string? KnownHoop() =>
        HostSetting("hoop") is { ValueKind: JsonValueKind.String } hoop ? hoop.GetString() : null;

    /// <summary>Whether this computer's host asks before risky steps, as its settings last recorded; null when it has not said.</summary>
    public static bool? KnownApprovals() =>
        HostSetting("approvals") is { ValueKind: JsonValueKind.True or JsonValueKind.False } approvals ? approvals.GetBoolean() : null;

    /// <summary>
    /// One value from the host's settings file. Any shape other than an object holding the key
    /// yields null rather than an error.
    /// </summary>
    static JsonElement? HostSetting(string name)
    {
        try
        {
            string path = Path.Combine(Home, "host-settings.json");
            if (!File.Exists(path)) return null;
            using JsonDocument value = JsonDocument.Parse(File.ReadAllBytes(path));
            return value.RootElement.ValueKind == JsonValueKind.Object
                && value.RootElement.TryGetProperty(name, out JsonElement item) ? item.Clone() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>The open connection, connecting (and starting this computer's host) first if there isn't one.</summary>
    public Task<TerminalHostClient> EnsureAsync()
    {
        // A closed client falls through so a new connection is made.
        if (client is { Closed: false } open) return Task.FromResult(open);
        if (connecting is { IsCompleted: false } pending) return pending;
        // A finished attempt, successful or faulted, is replaced by a new one.
        return connecting = ConnectAsync();
    }

    /// <summary>Forget a connection the caller has seen end, so the next one reconnects.</summary>
    public void Drop()
    {
        TerminalHostClient? one = client;
        client = null;
        // Disposal is not awaited; the field is cleared first so a close callback from this client
        // is not reported as a loss.
        if (one is not null) _ = one.DisposeAsync().AsTask();
    }

    /// <summary>Allows or disables control through the currently selected Hoop and reports the daemon's full state.</summary>
    public async Task<bool> SetRemoteAsync(bool enabled)
    {
        TerminalHostClient connection = await EnsureAsync().ConfigureAwait(true);
        await connection.RemoteAsync(enabled).ConfigureAwait(true);
        // Gives the host time to apply the change before a separate connection reads its state
        // back.
        await Task.Delay(300).ConfigureAwait(true);
        // A second connection is used because its hello reflects the host's state after the
        // change, not this connection's cached hello.
        LocalHost fresh = new(terminal);
        try
        {
            TerminalHostClient live = await fresh.EnsureAsync().ConfigureAwait(true);
            Hello = live.Hello;
            ObserveAuthorization();
            Changed?.Invoke();
            // False when the host reports a different remote state than requested.
            return live.Hello.RemoteEnabled == enabled;
        }
        finally { fresh.Drop(); }
    }

    public async Task SetApprovalsAsync(bool approvals)
    {
        TerminalHostClient connection = await EnsureAsync().ConfigureAwait(true);
        // The host first: a setting it cannot or will not apply must not be remembered as though it had.
        await connection.SettingsAsync(approvals).ConfigureAwait(true);
        // The app's own copy, for the page its settings window draws locally.
        HoopSettings.SetText("terminal-host-approvals", approvals ? "ask" : "full");
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the user; every refusal leaves the current
    /// connection in place.
    /// </summary>
    public async Task<string?> UpdateForWorkspaceAsync(string workspacePath)
    {
        TerminalHostClient live = await EnsureAsync().ConfigureAwait(true);
        IReadOnlyList<TerminalHostSession> before;
        try { before = await live.SessionsAsync().ConfigureAwait(true); }
        catch (TerminalHostException error)
        { return "暂时无法确认本机有没有正在工作的任务，已保留当前连接：" + error.Message; }
        // The host is replaced only while no session is running, so no live task is cut off.
        if (!TerminalHostMaintenance.CanReplaceIdleHost(before))
            return "这台电脑还有任务在运行，请等任务结束后再点允许控制。";
        if (!await terminal.UpdateAsync().ConfigureAwait(true))
            return terminal.Status;
        try
        {
            // Checked again because a task may have started during the update.
            IReadOnlyList<TerminalHostSession> after = await live.SessionsAsync().ConfigureAwait(true);
            if (!TerminalHostMaintenance.CanReplaceIdleHost(after))
                return "更新期间有新的本机任务开始，已保留任务和当前连接；任务完成后再点允许控制。";
        }
        catch (TerminalHostException error)
        {
            return "更新后无法再次确认本机任务状态，已保留当前连接：" + error.Message;
        }
        try { await live.ShutdownAsync().ConfigureAwait(true); }
        catch (TerminalHostException error)
        { return "控制程序已更新，但本机连接没有完成重启：" + error.Message; }
        // The old client is dropped before reconnecting so EnsureAsync starts the updated host
        // instead of returning the stale connection.
        Drop();
        await EnsureAsync().ConfigureAwait(true);
        try
        {
            if (!await SupportsWorkspaceAsync(workspacePath).ConfigureAwait(true))
                return "控制程序更新后仍不能安全使用本机任务，尚未开启本机控制。";
        }
        catch (TerminalHostException error)
        {
            return "控制程序更新后仍不能安全使用本机任务，尚未开启本机控制："
                + error.Message;
        }
        return null;
    }

    /// <summary>
    /// True when the host knows the workspace operation, even if it rejects this particular path;
    /// false only when the operation itself is unknown.
    /// </summary>
    public async Task<bool> SupportsWorkspaceAsync(string workspacePath)
    {
        TerminalHostClient connection = await EnsureAsync().ConfigureAwait(true);
        try
        {
            await connection.WorkspaceAsync(workspacePath).ConfigureAwait(true);
            return true;
        }
        catch (TerminalHostException error) when (error.Code == "err.unknown_op")
        {
            return false;
        }
        catch (TerminalHostException error) when (
            error.Code is "err.cwd_outside_roots" or "err.workspace_outside_roots"
                or "err.cwd" or "err.cwd_missing" or "err.bad_cwd")
        {
            // These codes mean the operation exists and only the folder was refused.
            return true;
        }
    }

    private async Task<TerminalHostClient> ConnectAsync()
    {
        try
        {
            if (!File.Exists(LocalTerminal.Executable))
                throw new TerminalHostException("err.no_terminal", "这台电脑还没有安装 Hoop for Terminal。到 apps 安装。");
            Set("正在启动这台电脑的 Hoop for Terminal…");
            (int code, string output, string error) =
                await LocalTerminal.RunAsync(LocalTerminal.Executable, ["host", "start"], TimeSpan.FromSeconds(40))
                    .ConfigureAwait(true);
            // Exit code 78 from "host start" means this computer is not yet confirmed on the
            // user's Hoop.
            if (code == TerminalProtocol.NotConnected)
            {
                terminal.MarkNotConnected();
                throw new TerminalHostException("err.not_connected", "这台电脑的 Hoop for Terminal 还没有在你的 Hoop 上确认。到 apps 点「连接」。");
            }
            TerminalHostInfo? started = code == 0 ? TerminalHostInfo.FromOutput(output) : null;
            if (started is null)
                throw new TerminalHostException("err.host_start",
                    "这台电脑的 Hoop for Terminal 没有启动常驻服务：" + LocalTerminal.FirstLine(error.Length > 0 ? error : output, "没有说明原因。")
                    + " 如果 Hoop for Terminal 版本较旧，到 apps 重新安装会更新它。");
            TerminalHostInfo? info = null;
            // Up to 10 reads 200 ms apart, about 2 seconds, waiting for the token to appear.
            for (int attempt = 0; attempt < 10 && info?.Token is null; attempt++)
            {
                // The host writes its endpoint first and its token a moment later, so a just-started host has the
                // first without the second. Two hosts exist while the new app restarts the old one, and the file
                // belongs to whichever finished last — so socket, token and identity are read as one record.
                info = ReadInfo(started.HostId);
                if (info?.Token is null) await Task.Delay(200).ConfigureAwait(true);
            }
            string? token = info?.Token;
            if (token is null)
                throw new TerminalHostException("err.host_token", "读不到这台电脑的 Hoop for Terminal 连接信息（host.json）。");
            // The endpoint printed by the start command wins; the file's endpoint is used only
            // when that is empty.
            string endpoint = started.Endpoint.Length > 0 ? started.Endpoint : info!.Endpoint;
            Stream stream;
            try { stream = await TerminalHostClient.OpenAsync(endpoint).ConfigureAwait(true); }
            catch (Exception failure) when (failure is IOException or TimeoutException or SocketException or UnauthorizedAccessException)
            {
                throw new TerminalHostException("err.host_connect", "连不上这台电脑的 Hoop for Terminal 常驻服务：" + failure.Message);
            }
            // Stays null until ConnectAsync returns, so a close reported during the handshake does
            // not match and is ignored.
            TerminalHostClient? made = null;
            TerminalHostClient live = await TerminalHostClient.ConnectAsync(
                stream, token, "hoop-windows/" + Program.Version(),
                message => Post(() =>
                {
                    Observe(message);
                    Message?.Invoke(message);
                }),
                _ => Post(() =>
                {
                    // Only the current client's close counts; an older dropped or replaced client
                    // closing later changes nothing.
                    if (client is not null && client == made)
                    {
                        client = null;
                        Set("与这台电脑的 Hoop for Terminal 的连接中断了。");
                        Lost?.Invoke();
                    }
                })).ConfigureAwait(true);
            made = live;
            client = made;
            Hello = made.Hello;
            ObserveAuthorization();
            // Clears the starting status now that the connection is up.
            Set("");
            return made;
        }
        catch (TerminalHostException error) { Set(error.Message); throw; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException or SocketException)
        {
            TerminalHostException mapped = new("err.host_connect", "连不上这台电脑的 Hoop for Terminal 常驻服务：" + error.Message);
            Set(mapped.Message);
            throw mapped;
        }
    }

    private void Observe(JsonElement message)
    {
        if (Hello is null || message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("type", out JsonElement type) || type.GetString() != "remote") return;
        // Fields missing from a "remote" frame turn the flags false and the error null, but keep
        // the previous Hoop name.
        Hello = Hello with
        {
            RemoteEnabled = Flag(message, "enabled"), RemoteConnected = Flag(message, "connected"),
            RemoteHoop = message.TryGetProperty("hoop", out JsonElement name) && name.ValueKind == JsonValueKind.String
                ? name.GetString() : Hello.RemoteHoop,
            RemoteError = message.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null
        };
        ObserveAuthorization();
        Changed?.Invoke();
    }

    private void ObserveAuthorization()
    {
        // A remote error needing confirmation takes priority over a connected flag.
        if (TerminalWebControl.NeedsConfirmation(Hello?.RemoteError)) terminal.MarkNotConnected();
        else if (Hello?.RemoteConnected == true) terminal.MarkConnected();
    }

    internal static bool Flag(JsonElement value, string name)
        => value.TryGetProperty(name, out JsonElement flag) && flag.ValueKind == JsonValueKind.True;

    /// <summary>The newest host record in this user's Hoop folders; probed microsoft-store roots may be inaccessible.</summary>
    private static TerminalHostInfo? ReadInfo(string? hostId = null)
    {
        TerminalHostInfo? fallback = null;
        foreach (string home in TerminalHostEndpoint.Homes(Environment.GetEnvironmentVariable, OperatingSystem.IsWindows(),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
        {
            try
            {
                string path = Path.Combine(home, "host.json");
                if (!File.Exists(path)) continue;
                TerminalHostInfo? info = TerminalHostInfo.Parse(File.ReadAllText(path));
                if (info is null) continue;
                // Without a wanted id the first readable record wins; with one, only a matching
                // record is accepted.
                if (hostId is null || info.HostId == hostId) return info;
                fallback ??= info;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        // A record from a different host is never returned when a specific host id was asked for.
        return hostId is null ? fallback : null;
    }

    private void Set(string status)
    {
        Status = status;
        Changed?.Invoke();
    }

    private void Post(Action action)
    {
        // Runs inline on the UI thread, otherwise queues without waiting so the host's reader
        // thread is not blocked.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.InvokeAsync(action);
    }
}
