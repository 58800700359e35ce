/*
 * Drives a network-connection page. Each action sends a named command through
 * shell.Network.RunAsync and merges the reply into shared fields with Apply, then Render rebuilds
 * the whole view from those fields. Two 2-second timers run alongside the commands: one samples
 * throughput while the page is visible, and one polls status while a connection is still settling.
 * AskAsync first awaits sampleTask, so a command never overlaps a sample or poll. Each command
 * bumps generation, and any async continuation whose captured token no longer matches drops its
 * reply. Stop bumps it as well.
 */
using HoopConnect.Core;
using HoopCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static Hoop.PageLayout;

namespace Hoop;

/// <summary>The 网络 page: connection status, live throughput and saved profiles.</summary>
public sealed class NetworkPage
{
    private readonly IHoopShell shell;
    /// <summary>
    /// Build returns this one element every time; Render only swaps its Content, so the caller's
    /// reference stays valid across re-renders.
    /// </summary>
    private readonly ContentControl root = new();
    public const string MyHoop = "我的 Hoop";
    /// <summary>
    /// Ticks only while the phase is transient; PollAsync stops it after 30 ticks, which is about
    /// one minute at this interval.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Drives SampleTick, which stops this timer itself once the shell leaves the Network page;
    /// Appear starts it again.
    /// </summary>
    private readonly DispatcherTimer sample = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly ThroughputMeter throughput = new();
    /// <summary>
    /// True while a throughput request is outstanding, so SampleTick never starts a second one.
    /// </summary>
    private bool sampling;
    /// <summary>
    /// Unix seconds, as the preview value in RenderLiveValues shows; Render clears it whenever the
    /// meter is not connected, so a later connection never shows a stale duration.
    /// </summary>
    private double? connectionStartedAt;
    private TextBlock? liveLabel, durationLabel;
    /// <summary>
    /// generation is the staleness token described above; polls counts poll ticks against the
    /// 30-tick budget.
    /// </summary>
    private int generation, polls;
    /// <summary>
    /// busy is set while a command runs: Button disables every control and the command entry points
    /// return early; a superseded command never clears it, so its successor or Stop must.
    /// </summary>
    private bool busy, loaded, canConnect, showOther, autoStart;
    private string? selectedId;
    /// <summary>
    /// Holds the most recent throughput request or status poll so that AskAsync can wait for it and
    /// never send a command while a sample or poll is still in flight.
    /// </summary>
    private Task sampleTask = Task.CompletedTask;
    private string message = string.Empty;
    /// <summary>
    /// Starting at "unknown" matters: the connect button treats "unknown" as connectable even while
    /// canConnect is false.
    /// </summary>
    private string phase = "unknown";
    private string detail = string.Empty;
    private IReadOnlyList<HoopNetworkProfile> profiles = [];

    public NetworkPage(IHoopShell shell)
    {
        this.shell = shell;
        // The awaited lambda keeps PollAsync exceptions on the dispatcher. PollAsync catches
        // NetworkException itself. A poll that is still reading is held like a sample, so AskAsync
        // waits for it.
        poll.Tick += async (_, _) => { var polling = PollAsync(); if (!polling.IsCompleted) { sampleTask = polling; } await polling; };
        // SampleTick stays synchronous; it stores SampleAsync's task in sampleTask instead of
        // awaiting it.
        sample.Tick += (_, _) => SampleTick();
    }

    public FrameworkElement Build()
    {
        // The loaded flag makes the preview seed run only once, so later Builds keep any preview
        // state.
        if (shell.Preview && !loaded)
        {
            phase = "connected"; canConnect = false; profiles =
            [
                new HoopNetworkProfile("preview", "工作网络"),
            ];
            selectedId = "preview"; autoStart = true; loaded = true;
        }
        Render();
        return root;
    }

    public void Appear()
    {
        // Preview mode renders fixed data and never starts timers or sends commands.
        if (shell.Preview) { Render(); return; }
        sample.Start();
        // The first appearance loads status and profiles; RefreshAsync renders and starts polling
        // by itself, so it is not awaited.
        if (!loaded) { RefreshAsync(false); return; }
        if (Transient) { StartPolling(); }
    }

    public void Stop()
    {
        // Bumping generation makes any in-flight command, sample or poll discard its reply; busy
        // is reset here because those stale continuations return without clearing it.
        generation++; poll.Stop(); sample.Stop();
        throughput.Reset(); polls = 0; busy = false;
    }

    /// <summary>Shows a message reported from elsewhere.</summary>
    public void Report(string value) { message = value; Render(); }

    // MARK: - Display

    /// <summary>The one status line.</summary>
    public static string PhaseText(string phase, string detail)
    {
        // Matching is case-insensitive and any unlisted phase reads as not connected, e.g.
        // PhaseText("Failed", "timeout") gives "连接失败 · timeout" and PhaseText("idle", "") gives
        // "未连接".
        var label = phase.ToLowerInvariant() switch
        {
            "connected" => "已连接",
            "connecting" or "prepared" => "正在连接…",
            "recovering" => "正在恢复连接…",
            "failed" or "error" or "recovery-failed" or "blocked" => "连接失败",
            "unknown" => "状态未知",
            _ => "未连接",
        };
        if (detail.Length > 0) { return label + " · " + detail; }
        // A connected phase with no detail gets its own longer text rather than the bare label.
        return phase.ToLowerInvariant() == "connected" ? "已连接 · 当前连接配置未知" : label;
    }

    /// <summary>
    /// Decides whether the card offers disconnect (active) or connect.
    /// </summary>
    private bool Active => phase.ToLowerInvariant() is "connected" or "connecting"
        or "recovering" or "prepared";
    /// <summary>
    /// The subset of Active that still needs polling; "connected" is excluded, so polling ends once
    /// the connection settles.
    /// </summary>
    private bool Transient => phase.ToLowerInvariant() is "connecting" or "recovering"
        or "prepared";
    private ThroughputState ThroughputNow =>
        shell.Preview ? ThroughputState.Live(new ThroughputRate(24_500, 1_180_000))
            : throughput.State;

    private void RenderLiveValues()
    {
        // The labels exist only after the first Render, and the sample timer can tick before that.
        if (liveLabel is null || durationLabel is null) { return; }
        var now = ThroughputNow;
        var on = shell.Preview || throughput.IsConnected;
        liveLabel.Text = now.ValueText;
        // A fault colour takes precedence, then normal colour while connected, otherwise the
        // dimmed colour.
        liveLabel.SetResourceReference(TextBlock.ForegroundProperty,
            now.IndicatesFault ? "Hoop.Warning" : on ? "Hoop.Label" : "Hoop.Secondary");
        // Preview pretends the connection started 754 seconds ago so the duration label has
        // something to show.
        var started = shell.Preview ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 754 : connectionStartedAt;
        durationLabel.Text = on ? "已连接 " + ConnectionDuration.Text(started) : string.Empty;
        durationLabel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Requires the host window to be visible and not minimized, so no throughput requests are sent
    /// for a hidden page.
    /// </summary>
    private bool OnScreen => shell.Page == HoopPage.Network
        && shell.Host is { IsVisible: true, WindowState: not System.Windows.WindowState.Minimized };

    private void SampleTick()
    {
        if (shell.Page != HoopPage.Network) { sample.Stop(); return; }
        RenderLiveValues();
        // Labels refresh on every tick so the duration keeps advancing even when no request is
        // sent this time.
        if (!OnScreen || !throughput.IsConnected || busy || sampling) { return; }
        sampleTask = SampleAsync();
    }

    private async Task SampleAsync()
    {
        sampling = true;
        // The token is captured without incrementing, so a sample never invalidates a running
        // command.
        var token = generation;
        try
        {
            var reply = await shell.Network.RunAsync("throughput");
            if (token != generation) { return; }
            throughput.NoteReply(reply.Ok, reply.Received, reply.Sent, DateTimeOffset.UtcNow);
            RenderLiveValues();
        }
        catch (NetworkException e)
        {
            // A Busy error is ignored rather than recorded as unreadable, so a command in progress
            // does not flag the meter as faulty.
            if (e.Kind == NetworkErrorKind.Busy || token != generation) { return; }
            throughput.NoteUnreadable();
            RenderLiveValues();
        }
        finally { sampling = false; }
    }

    private async Task<HoopNetworkReply> AskAsync(string command,
        IReadOnlyDictionary<string, string?>? payload = null)
    {
        // Waits for any sample or poll still in flight before sending, so two requests are never
        // outstanding at once.
        await sampleTask;
        return await shell.Network.RunAsync(command, payload);
    }

    // MARK: - Rendering

    private void Render()
    {
        // The meter learns the phase on every render; preview forces "connected" so the live row
        // shows.
        throughput.NotePhase(shell.Preview ? "connected" : phase);
        if (!throughput.IsConnected) { connectionStartedAt = null; }
        var scroll = PageStack(760, out var stack);
        // The back button is added only when this page is the shell's current page.
        if (shell.Page == HoopPage.Network)
        {
            var back = new SymbolButton("chevron.left", "返回", "返回上一页", () =>
                shell.Show(HoopPage.Apps)) { HorizontalAlignment = HorizontalAlignment.Left };
            Add(stack, back, 0);
        }
        Add(stack, Text("网络", 27, 600, "Hoop.Label"), 16);
        Add(stack, Text("关闭窗口后仍保持连接；断开后系统代理恢复原样。", 14, 400, "Hoop.Secondary"), 8);

        var card = Card();
        var inner = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(18, 16, 18, 16),
        };
        inner.Children.Add(Text("Hoop Connect", 16, 600, "Hoop.Label"));
        var status = Text(PhaseText(phase, detail), 13, 400, "Hoop.Secondary");
        status.Margin = new Thickness(0, 10, 0, 0);
        inner.Children.Add(status);
        // The live labels are recreated on each render and filled right away at RenderLiveValues
        // below, instead of waiting for the next tick.
        liveLabel = Text(string.Empty, 14, 500, "Hoop.Label");
        liveLabel.FontFamily = HoopAppearance.Mono;
        durationLabel = Text(string.Empty, 12, 400, "Hoop.Secondary");
        durationLabel.FontFamily = HoopAppearance.Mono;
        durationLabel.Margin = new Thickness(12, 0, 0, 0);
        durationLabel.VerticalAlignment = VerticalAlignment.Bottom;
        var liveRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0),
        };
        liveRow.Children.Add(liveLabel);
        liveRow.Children.Add(durationLabel);
        inner.Children.Add(liveRow);
        RenderLiveValues();

        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(Button("arrow.clockwise", string.Empty, "刷新连接状态", () => RefreshAsync(false)));
        buttons.Children.Add(Button("checkmark.shield", "检查网络", "立即检查当前网络，不会自动运行", Verify));
        if (Active)
        {
            // Disconnect is never gated on any session: a signed-out saved
            // connection still needs a way out.
            buttons.Children.Add(Button("pause", "断开", "断开 Hoop Connect", ConfirmDisconnect));
        }
        else
        {
            // Connecting needs either a signed-in session for the user's own
            // 我的 Hoop profile or a chosen profile.
            var connect = Button("play", "连接", "用你的 Hoop 连接，配置自动取得", ConnectNow);
            // Example: phase "unknown", canConnect false, selectedId "a" gives an enabled button;
            // phase "disconnected" with canConnect false stays disabled whatever is selected.
            connect.IsEnabled = !busy && (canConnect || phase == "unknown")
                && (selectedId is not null || SignedIn);
            buttons.Children.Add(connect);
        }
        // Gives every button the same right and bottom spacing so wrapped rows line up.
        foreach (var child in buttons.Children.OfType<FrameworkElement>())
        {
            child.Margin = new Thickness(0, 0, 8, 8);
        }
        inner.Children.Add(buttons);

        var auto = Button(autoStart ? "checkmark.circle" : "circle", "开机后自动连接",
            "登录这台电脑后自动用已选配置连接一次，不弹窗、不安装服务。", ToggleAutoStart);
        auto.Selected = autoStart;
        // Auto-start cannot be toggled in preview because ToggleAutoStart returns early there.
        auto.IsEnabled = !busy && !shell.Preview;
        auto.Margin = new Thickness(0, 2, 0, 0);
        auto.HorizontalAlignment = HorizontalAlignment.Left;
        inner.Children.Add(auto);

        card.Child = inner;
        Add(stack, card, 16);

        if (message.Length > 0) { Add(stack, Text(message, 12, 400, "Hoop.Secondary"), 12); }

        // Profile management: import, rename, edit and delete stay reachable,
        // but collapsed underneath the connection action.
        var other = Button(showOther ? "chevron.down" : "chevron.right", "其他配置",
            "导入或管理不是来自你的 Hoop 的配置", () => { showOther = !showOther; Render(); });
        other.Margin = new Thickness(0, 16, 0, 0);
        other.HorizontalAlignment = HorizontalAlignment.Left;
        Add(stack, other, 16);

        if (showOther)
        {
            // Import with both arguments null opens the sheet for a new profile; the row's edit
            // button reuses it with a profile id.
            var commands = Rail([
                Button("plus", "导入", "从 JSON 文件导入配置", () => PresentImport(null, null)),
                Button("arrow.clockwise", string.Empty, "刷新配置列表", () => RefreshAsync(false)),
            ]);
            commands.HorizontalAlignment = HorizontalAlignment.Left;
            Add(stack, commands, 12);
            if (profiles.Count == 0)
            {
                Add(stack, Text("还没有其他配置。", 13, 400, "Hoop.Secondary"), 12);
            }
            foreach (var profile in profiles) { Add(stack, ProfileRow(profile), 12); }
        }

        root.Content = scroll;
    }

    private FrameworkElement ProfileRow(HoopNetworkProfile profile)
    {
        // Three columns: selection mark, name stretching to fill, and the action rail.
        var grid = new Grid { Height = 38 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chosen = profile.Id == selectedId;
        var mark = Glyph(chosen ? "checkmark.circle" : "circle", 18,
            chosen ? "Hoop.Accent" : "Hoop.Secondary");
        mark.Margin = new Thickness(4, 0, 10, 0);
        Grid.SetColumn(mark, 0);
        grid.Children.Add(mark);

        var name = Line(profile.Name, 14, chosen ? 500 : 400, "Hoop.Label");
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        var select = Button("checkmark", chosen ? "已选择" : "选择", $"选择 {profile.Name} 作为下一次连接配置",
            () => Select(profile));
        select.Selected = chosen;
        var actions = Rail([
            select,
            Button("textformat", string.Empty, $"重命名 {profile.Name}", () => Rename(profile)),
            Button("pencil", string.Empty, $"编辑 {profile.Name}", () => PresentImport(null, profile.Id)),
            Button("trash", string.Empty, $"删除 {profile.Name}", () => Remove(profile)),
        ]);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        return grid;
    }

    /// <summary>
    /// An empty title makes an icon-only quiet button; every button is disabled while busy, which
    /// is why each busy change is followed by Render.
    /// </summary>
    private SymbolButton Button(string symbol, string title, string help, Action action) =>
        new(symbol, title, help, action) { Quiet = title.Length == 0, IsEnabled = !busy };

    // MARK: - Commands

    private async Task RefreshAsync(bool keepMessage)
    {
        // Only one command runs at a time; a refresh requested while busy is dropped rather than
        // queued.
        if (busy || shell.Preview) { return; }
        var previous = message;
        var token = ++generation;
        // canConnect is cleared during the read so the connect button is not pressed against stale
        // state.
        busy = true; canConnect = false; message = "正在读取连接状态…"; Render();
        try
        {
            var status = await AskAsync("inspect");
            var list = await AskAsync("profiles");
            // Both replies are read before the staleness check, so they are applied together or
            // not at all.
            if (token != generation) { return; }
            Apply(status);
            Apply(list);
            // This overrides what Apply set: both replies must succeed and the status must say
            // CanConnect true.
            canConnect = status.Ok && list.Ok && status.CanConnect == true;
            // A failed status with no phase falls back to "unknown", which keeps the connect
            // button available.
            if (!status.Ok && status.Phase == null) { phase = "unknown"; }
            // Each failed reply contributes its Error, else its Detail, else the fallback; e.g.
            // status ok and list failing with Error "x" gives the message "x".
            var faults = new[] { status, list }
                .Where(reply => !reply.Ok)
                .Select(reply => reply.Error ?? reply.Detail ?? "暂时无法确认状态，请刷新后重试。")
                .ToList();
            loaded = true;
            // keepMessage restores the text captured before the loading message, so a command's
            // result survives the follow-up refresh; this also overrides any error Apply put into
            // message.
            message = faults.Count == 0 ? (keepMessage ? previous : string.Empty) : string.Join("\n", faults);
        }
        catch (NetworkException e)
        {
            if (token != generation) { return; }
            phase = "unknown"; canConnect = false; detail = string.Empty;
            message = keepMessage && previous.Length > 0 ? previous : e.Message;
        }
        if (token != generation) { return; }
        // busy is released only when this refresh still owns the current generation.
        busy = false; Render();
        if (Transient) { StartPolling(); }
    }

    private void Apply(HoopNetworkReply reply)
    {
        // A new phase resets detail and start time together, so a detail from an older phase does
        // not linger.
        if (reply.Phase is { } value) { phase = value; detail = reply.Detail ?? string.Empty; connectionStartedAt = reply.ConnectionStartedAt; }
        if (reply.CanConnect is { } connect) { canConnect = connect; }
        if (reply.Detail is { Length: > 0 } d) { detail = d; }
        // Fields absent from a reply keep their current values; only the parts a command returns
        // are merged.
        if (reply.Profiles is { } list)
        {
            profiles = list;
            if (list.Count == 0) { selectedId = null; }
            else if (selectedId is null || !list.Any(item => item.Id == selectedId))
            { selectedId = reply.SelectedId ?? list[0].Id; }
        }
        // An explicit SelectedId wins even when the reply carries no profile list.
        if (reply.SelectedId is { } chosen) { selectedId = chosen; }
        if (reply.AutoStart is { } auto) { autoStart = auto; }
        if (reply.Error is { Length: > 0 } fault) { message = fault; }
    }

    /// <summary>
    /// Button handlers cannot await, so this marks busy and renders synchronously before starting
    /// the async work.
    /// </summary>
    private void Run(string command, IReadOnlyDictionary<string, string?>? payload, string success,
        Func<HoopNetworkReply, string?>? describe = null)
    {
        if (shell.Preview || busy) { return; }
        busy = true; message = "正在处理…"; Render();
        RunAsync(command, payload, success, describe);
    }

    private async Task RunAsync(string command, IReadOnlyDictionary<string, string?>? payload, string success,
        Func<HoopNetworkReply, string?>? describe)
    {
        var token = ++generation;
        try
        {
            var reply = await AskAsync(command, payload);
            if (token != generation) { return; }
            Apply(reply);
            busy = false;
            // The describe callback wins; otherwise success shows Detail or the success text and
            // failure shows Error, Detail or a fallback. Verify's callback always returns text, so
            // its verdict is shown whatever Ok says.
            message = describe?.Invoke(reply) ?? (reply.Ok ? reply.Detail ?? success
                : reply.Error ?? reply.Detail ?? "操作没有完成。");
            if (!reply.Ok) { canConnect = false; }
            Render();
            // Success is followed by a refresh that keeps this message unless the refresh itself
            // reports a fault.
            if (reply.Ok) { await RefreshAsync(true); }
        }
        catch (NetworkException)
        {
            if (token != generation) { return; }
            // A transport failure leaves the outcome unknown, so the phase is reset and connecting
            // stays off until a refresh.
            busy = false; canConnect = false; phase = "unknown";
            message = "操作结果尚未确认，请刷新状态后再决定。"; Render();
        }
    }

    private void StartPolling()
    {
        // A running timer is not restarted; each fresh start gets a new budget of 30 ticks.
        if (shell.Preview || poll.IsEnabled) { return; }
        polls = 0;
        poll.Start();
    }

    private async Task PollAsync()
    {
        // Polling ends when the budget is spent, the phase has settled, or the user left the page.
        if (polls >= 30 || !Transient || shell.Page != HoopPage.Network)
        {
            poll.Stop();
            return;
        }
        polls++;
        // A busy tick, or one that finds the last read still pending, still uses up the budget, so
        // 30 ticks bound the wall time even when commands keep running.
        if (busy || !sampleTask.IsCompleted) { return; }
        // Like a sample, a poll does not bump generation, so it cannot invalidate a command.
        var token = generation;
        try
        {
            var reply = await AskAsync("inspect");
            // A newer command superseded this read; that command starts polling again itself if
            // the phase is still transient.
            if (token != generation) { poll.Stop(); return; }
            Apply(reply);
            canConnect = reply.Ok && reply.CanConnect == true;
            if (!reply.Ok) { message = reply.Error ?? reply.Detail ?? "状态尚未确认。"; }
            else if (!Transient) { message = string.Empty; }
            Render();
        }
        catch (NetworkException) { poll.Stop(); }
    }

    /// <summary>
    /// Changes only the saved selection for the next connection; the current connection is not
    /// touched.
    /// </summary>
    private void Select(HoopNetworkProfile profile) =>
        Run("select", new Dictionary<string, string?> { ["id"] = profile.Id },
            $"已选择 {profile.Name}。下次连接时使用。");

    // MARK: - User actions

    /// <summary>Whether a signed-in session is available.</summary>
    private bool SignedIn => shell.Model.Api is not null && shell.Model.Connected;

    /// <summary>
    /// Primary action. Uses the user's own 我的 Hoop profile when it can be
    /// fetched, otherwise the chosen profile.
    /// </summary>
    private void ConnectNow()
    {
        // Same early exits as Run: preview does nothing and a second press while busy is ignored.
        if (shell.Preview || busy) { return; }
        busy = true; message = "正在连接…"; Render();
        ConnectNowAsync();
    }

    private async Task ConnectNowAsync()
    {
        var token = ++generation;
        try
        {
            // The user's own 我的 Hoop profile comes first; without one the
            // current selection is used.
            var target = await ProvisionAsync() ?? selectedId;
            if (token != generation) { return; }
            // No provisioned profile and no selection; the message tells a signed-out user to sign
            // in.
            if (target is null)
            {
                busy = false;
                message = SignedIn ? "你的 Hoop 还没有开启 VPN。" : "请先登录你的 Hoop。";
                Render(); return;
            }
            // The service's selection is changed first when the target differs, so the saved
            // selection matches the profile being connected.
            if (target != selectedId)
            {
                var selected = await AskAsync("select", new Dictionary<string, string?> { ["id"] = target });
                if (token != generation) { return; }
                Apply(selected);
            }
            message = "正在连接…第一次连接时 Windows 会请求管理员许可。"; Render();
            var first = await AskAsync("connect", new Dictionary<string, string?> { ["id"] = target });
            if (token != generation) { return; }
            Apply(first);
            busy = false;
            message = first.Ok ? string.Empty : first.Error ?? first.Detail ?? "连接没有完成。";
            Render();
            // A successful connect is followed by a full refresh, which starts polling if the
            // phase is still settling.
            if (first.Ok) { await RefreshAsync(false); }
        }
        catch (Exception e) when (e is NetworkException or HoopConnectionException or HoopImportException)
        {
            if (token != generation) { return; }
            busy = false; phase = "unknown";
            // Network errors carry their own message; connection and import errors are worded by
            // HoopVpnImport.Message.
            message = e is NetworkException n ? n.Message : HoopVpnImport.Message(e);
            Render();
        }
    }

    /// <summary>
    /// Fetch the signed-in user's own 我的 Hoop VPN profile and upsert it
    /// locally alongside saved configs. Returns the managed profile id, or
    /// null for a signed-out or profile-less account.
    /// </summary>
    public async Task<string?> ProvisionAsync()
    {
        // Returns null for preview or when no signed-in API session exists, which makes
        // ConnectNowAsync fall back to the selection.
        if (shell.Preview || shell.Model.Api is not { } api || !shell.Model.Connected)
        {
            return null;
        }
        string content;
        try { content = await api.VpnProfileAsync(default); }
        catch (HoopConnectionException e) when (e.Kind == HoopConnectionErrorKind.Incompatible)
        {
            // An unsupported profile schema: keep using an existing 我的 Hoop profile.
            if (profiles.FirstOrDefault(item => item.Name == MyHoop)?.Id is { } existing)
            { return existing; }
            // With no existing 我的 Hoop profile the incompatibility propagates to ConnectNowAsync,
            // which shows it.
            throw;
        }
        // After any await the user may have signed out or switched accounts;
        // never persist another subscription under a stale capture.
        if (!ReferenceEquals(shell.Model.Api, api) || !shell.Model.Connected)
        {
            // Raised as an authentication failure so ConnectNowAsync reports it instead of saving
            // the fetched content.
            throw HoopConnectionException.Authentication(0);
        }
        // Before the first load the list is empty; fetching it first lets an existing 我的 Hoop
        // entry be edited rather than imported a second time.
        if (profiles.Count == 0 && !loaded) { Apply(await AskAsync("profiles")); }
        // The fetched profile is always upserted.
        var mine = profiles.FirstOrDefault(item => item.Name == MyHoop);
        var payload = new Dictionary<string, string?> { ["content"] = content };
        // An existing entry is edited by id; otherwise a new one is imported under the fixed name.
        if (mine is not null) { payload["id"] = mine.Id; } else { payload["name"] = MyHoop; }
        // The ids before the import let the new profile be found below even if the service stored
        // it under another name.
        var before = profiles.Select(item => item.Id).ToHashSet();
        var result = await AskAsync(mine is null ? "import" : "edit", payload);
        // A failed save throws HoopImportException, which ConnectNowAsync catches and shows.
        if (!result.Ok)
        {
            throw new HoopImportException(result.Error ?? result.Detail
                ?? "VPN 配置没有保存成功。请重新读取后重试。");
        }
        Apply(result);
        // Resolution order: the edited id, then any profile now named 我的 Hoop, then the first id
        // absent before; e.g. before {a} and after [a, n] gives n.
        return mine?.Id ?? profiles.FirstOrDefault(item => item.Name == MyHoop)?.Id
            ?? profiles.FirstOrDefault(item => !before.Contains(item.Id))?.Id;
    }

    private void Verify() => Run("verify", null, "网络检查已完成。",
        reply => reply.VerificationPassed == true
            ? "网络检查通过。"
            : reply.VerificationPassed == false
                ? "网络检查未通过，当前连接仍保留。"
                : "未取得网络检查结果。");

    /// <summary>
    /// The flag flips only when the service's reply carries AutoStart, which Apply then merges.
    /// </summary>
    private void ToggleAutoStart()
    {
        if (shell.Preview || busy) { return; }
        var next = !autoStart;
        Run("set-auto-start", new Dictionary<string, string?> { ["content"] = next ? "on" : "off" },
            next ? "开机后会自动连接。" : "开机后不再自动连接。");
    }

    private void ConfirmDisconnect()
    {
        if (shell.Preview) { return; }
        if (HoopDialog.Confirm(shell.Host, "断开 Hoop Connect？", "当前网络连接会停止，配置不会被删除。", "断开", "取消"))
        {
            Run("disconnect", null, "已断开 Hoop Connect。");
        }
    }

    private void Rename(HoopNetworkProfile profile)
    {
        if (shell.Preview || busy) { return; }
        // A cancelled prompt or a name that is empty after trimming sends nothing.
        var name = HoopDialog.Prompt(shell.Host, "重命名配置", string.Empty, profile.Name, "保存", "取消")?.Trim();
        if (string.IsNullOrEmpty(name)) { return; }
        Run("rename", new Dictionary<string, string?> { ["id"] = profile.Id, ["name"] = name }, "已重命名配置。");
    }

    private void Remove(HoopNetworkProfile profile)
    {
        if (shell.Preview || busy) { return; }
        if (HoopDialog.Confirm(shell.Host, $"删除配置“{profile.Name}”？",
            "这个操作只删除配置，不会改变正在运行的连接。", "删除", "取消"))
        {
            Run("remove", new Dictionary<string, string?> { ["id"] = profile.Id }, "已删除配置。");
        }
    }

    /// <summary>Present the import/edit sheet.</summary>
    public void PresentImport(string? source, string? profileId)
    {
        if (shell.Preview) { return; }
        // ShowDialog pumps the dispatcher, so the poll timer would otherwise keep ticking while
        // the sheet is open.
        poll.Stop();
        var sheet = new NetworkImportDialog(shell.Network, profileId, source);
        if (shell.Host is { } owner) { sheet.Owner = owner; }
        // A saved sheet triggers a refresh, which restarts polling itself; a cancelled one resumes
        // polling if the phase is still transient.
        if (sheet.ShowDialog() == true) { RefreshAsync(false); return; }
        if (Transient) { StartPolling(); }
    }
}
