/*
 * Builds the WPF page for this computer's local tools: rows for web control, network status, Hoop
 * Connect, the terminal tool and its resident service, then launchers for executables in the
 * user's Apps folder. Button handlers start async helpers without awaiting them. Most helpers
 * finish by re-showing the Apps page if the shell is still on it, so the page is rebuilt from the
 * current model instead of being patched in place. In preview, the automatic network check and
 * host connection are skipped, and install or connect actions open the Door page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using HoopCore;

namespace Hoop;

/// <summary>「工作」——管理这台电脑上的 Hoop 工具。</summary>
public static class AppsPage
{
    /// <summary>
    /// This is recomputed on every read from the user profile folder plus the Hoop\Apps subfolders.
    /// </summary>
    public static string AppsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Hoop", "Apps");

    public static FrameworkElement Build(IHoopShell shell)
    {
        var model = shell.Model;
        // PageStack returns the outer scrollable element, which is what Build returns, and hands
        // out the inner stack that every row is added to.
        var scroll = PageLayout.PageStack(760, out var stack);

        PageLayout.Header(stack, "本机工具", "只管理这台电脑的连接、权限、Hoop Connect 和 Terminal；普通业务在共享网页中打开。");

        // The label switches to a progress text while a connection is running. The button is
        // disabled in preview, when signed out, during that connection, and while the local
        // terminal is in the Working phase.
        var webControl = PageLayout.PreferenceRow("连接网页控制", model.WebControlStatus,
            "desktopcomputer", "Hoop.Accent",
            new ActionButton(model.ConnectingWebControl ? "正在连接…" : "允许同账号网页控制这台电脑",
                () => ConnectWebControl(shell))
            {
                IsEnabled = !shell.Preview && model.SignedIn && !model.ConnectingWebControl
                    && model.LocalTerminal.State != LocalTerminal.Phase.Working,
            });
        PageLayout.AddGroup(stack, [webControl]);

        // This starts as a placeholder. Inspect overwrites it after the "inspect" command replies,
        // and it is placed under the connection group.
        var networkStatus = PageLayout.Text(shell.Preview ? "网络状态可在这里刷新" : "正在检查网络…", 12, 400, "Hoop.Secondary");
        var network = PageLayout.PreferenceRow("Hoop 连接", model.Connected ? "已连接" : "尚未连接",
            "network", "Hoop.Accent",
            new SymbolButton("arrow.clockwise", string.Empty, "刷新网络状态", () => Inspect(shell, networkStatus)) { Quiet = true });
        PageLayout.AddGroup(stack, [network]);
        PageLayout.Add(stack, networkStatus, 12);
        // The task is discarded so Build stays synchronous; Inspect catches NetworkException
        // itself.
        if (!shell.Preview) _ = Inspect(shell, networkStatus);

        // This is read once when the page is built, so the row text and the click target reflect
        // the file state at build time, not at click time.
        var installed = File.Exists(NetworkClient.ExecutablePath);
        var setup = PageLayout.PreferenceRow("Hoop Connect", "VPN 与网络连接 · " + (installed ? "已安装" : "需要重新安装"), "network", "Hoop.Accent",
            new SymbolButton("lock.shield", string.Empty, "管理 Hoop Connect 的系统权限", () => SystemShell.Settings("network-vpn")) { Quiet = true },
            new SymbolButton(installed ? "chevron.right" : "folder", string.Empty, installed ? "打开 Hoop Connect" : "查看安装位置",
                () => { if (installed) shell.Show(HoopPage.Network); else SystemShell.Reveal(AppContext.BaseDirectory); }) { Quiet = true });
        PageLayout.AddGroup(stack, [setup]);
        if (model.Notice.Length > 0) PageLayout.Add(stack, PageLayout.Text(model.Notice, 12, 400, "Hoop.Secondary"), 12);
        PageLayout.AddGroup(stack, TerminalRows(shell));

        // The "my works" section is added only when at least one executable was found.
        var apps = Apps();
        if (apps.Count > 0)
        {
            PageLayout.Add(stack, PageLayout.Text("我的作品", 14, 500, "Hoop.Label"), 20);
            PageLayout.AddGroup(stack, apps.Select(app => PageLayout.NavigationRow(
                Path.GetFileNameWithoutExtension(app), "在这台电脑上打开", "app", () => SystemShell.Open(app))));
        }
        return scroll;
    }

    /// <summary>
    /// Returns the terminal row. Once the terminal is Ready, it also returns the resident service,
    /// remote control and step approval rows.
    /// </summary>
    private static IReadOnlyList<FrameworkElement> TerminalRows(IHoopShell shell)
    {
        var model = shell.Model;
        var terminal = model.LocalTerminal;
        var summary = terminal.Ready
            ? "在这台电脑上工作" + (terminal.Version is null ? string.Empty : " · " + terminal.Version)
            : terminal.Status;
        var actions = new List<UIElement>();
        // Missing and Unavailable get an install button and NotConnected gets a connect button;
        // any other phase yields a row with no actions.
        switch (terminal.State)
        {
            case LocalTerminal.Phase.Missing:
            case LocalTerminal.Phase.Unavailable:
                actions.Add(new SymbolButton("square.and.arrow.down", "安装", "从你的 Hoop 安装 Hoop for Terminal",
                    () => _ = InstallAsync(shell)) { Selected = true, IsEnabled = !model.ConnectingWebControl });
                break;
            case LocalTerminal.Phase.NotConnected:
                actions.Add(new SymbolButton("checkmark.shield", "连接", "在你的 Hoop 上确认这台电脑",
                    () => _ = ConnectAsync(shell)) { Selected = true, IsEnabled = !model.ConnectingWebControl });
                break;
        }
        var rows = new List<FrameworkElement>
        {
            PageLayout.PreferenceRow("Hoop for Terminal", summary,
                "chevron.left.forwardslash.chevron.right", "Hoop.Accent", actions.ToArray()),
        };

        if (!terminal.Ready) return rows;
        var host = model.Host;
        // Connect rebuilds the page when it finishes. Requiring an empty Status means that once a
        // status has been recorded, that rebuild does not start yet another attempt.
        if (!shell.Preview && !host.Connected && host.Status.Length == 0) _ = Connect(shell);
        var hello = host.Hello;
        var serviceSummary = host.Connected && hello is not null
            ? "正在运行 · " + (hello.Version.Length > 0 ? hello.Version : "Hoop for Terminal") + " · 关闭窗口不会停止任务"
            : host.Status.Length > 0 ? host.Status : "正在连接…";
        rows.Add(PageLayout.PreferenceRow("常驻服务", serviceSummary,
            "arrow.triangle.2.circlepath", "Hoop.Accent",
            new SymbolButton("arrow.clockwise", string.Empty, "重新连接这台电脑的 Hoop for Terminal", () =>
            {
                // The current host connection is dropped first, then reconnected; Connect rebuilds
                // the page when done.
                model.Host.Drop();
                _ = Connect(shell);
            }) { Quiet = true, IsEnabled = !model.ConnectingWebControl }));
        // 远程控制：是这台电脑上常驻服务把自己暴露出去的开关，不是任何一个对话的开关。
        var remoteOn = hello?.RemoteEnabled ?? false;
        // This picks one of four texts: no hello yet, on and connected, on and still connecting,
        // or off.
        var remoteSummary = hello is null
            ? "开启后，你的 Hoop、手机和网页可以查看、控制这台电脑上的 Hoop for Terminal，并在这里开始新任务。"
            : remoteOn
                ? hello.RemoteConnected
                    ? "已开启 · 已连到你的 Hoop。手机和网页可以查看、控制这里的 Hoop for Terminal，并在这台电脑上开始新任务。"
                    : "已开启 · 正在连接你的 Hoop…"
                : "关闭 · 这台电脑上的 Hoop for Terminal 任务只在这里可见。开启后，你的 Hoop、手机和网页可以查看、控制它们。";
        // The button requests the opposite of the current state. It stays disabled until the host
        // has sent hello.
        rows.Add(PageLayout.PreferenceRow("远程控制", remoteSummary,
            "network", "Hoop.Accent",
            new ActionButton(remoteOn ? "关闭" : "开启",
                () => _ = SetRemote(shell, !remoteOn)) { IsEnabled = hello is not null && !model.ConnectingWebControl }));

        // 默认不问：直接执行。KnownApprovals() 没有结果时回退本机偏好。
        var approvals = LocalHost.KnownApprovals()
                        ?? (HoopSettings.Text("terminal-host-approvals") ?? HoopSettings.Text("hcode-host-approvals")) == "ask";
        rows.Add(PageLayout.PreferenceRow("逐步授权",
            approvals
                ? "开启 · 有风险的操作先问我。每个对话仍可在输入框下方单独选择。"
                : "关闭 · Hoop for Terminal 直接执行（默认）。每个对话仍可在输入框下方单独选择。",
            "hand.raised", "Hoop.Accent",
            new ActionButton(approvals ? "关闭" : "开启",
                () => _ = SetApprovals(shell, !approvals)) { IsEnabled = hello is not null && !model.ConnectingWebControl }));
        return rows;
    }

    private static async Task Connect(IHoopShell shell)
    {
        // Host errors are not reported here; the rebuilt page shows whatever status Host now
        // holds.
        try { await shell.Model.Host.EnsureAsync(); }
        catch (HoopCore.TerminalHostException) { }
        // The page is rebuilt only if the user is still on it, so a late completion does not pull
        // them back from another page.
        if (shell.Page == HoopPage.Apps) shell.Show(HoopPage.Apps);
    }

    private static async Task ConnectWebControl(IHoopShell shell)
    {
        if (shell.Preview) return;
        // Any page the model needs opened is passed on as path and query to the shell's Hoop view.
        await shell.Model.ConnectWebControlAsync(page => shell.OpenHoopPage(page.PathAndQuery));
        shell.Notify(shell.Model.WebControlStatus);
        if (shell.Page == HoopPage.Apps) shell.Show(HoopPage.Apps);
    }

    private static async Task SetRemote(IHoopShell shell, bool enabled)
    {
        try
        {
            // A false result means the host did not confirm the change, which gets its own notice
            // instead of a success message.
            var done = await shell.Model.Host.SetRemoteAsync(enabled);
            shell.Notify(done
                ? (enabled ? "远程控制已开启。" : "远程控制已关闭。")
                : "Hoop for Terminal 还没有确认这个改动，请稍后刷新再看。");
        }
        catch (HoopCore.TerminalHostException error) { shell.Notify("远程控制没有改：" + error.Message); }
        if (shell.Page == HoopPage.Apps) shell.Show(HoopPage.Apps);
    }

    private static async Task SetApprovals(IHoopShell shell, bool ask)
    {
        // Success sends no notice; the rebuilt page shows the new state.
        try { await shell.Model.Host.SetApprovalsAsync(ask); }
        catch (HoopCore.TerminalHostException error) { shell.Notify("没有改：" + error.Message); }
        if (shell.Page == HoopPage.Apps) shell.Show(HoopPage.Apps);
    }

    private static async Task InstallAsync(IHoopShell shell)
    {
        // In preview, or with no API client, the user is sent to the Door page instead.
        if (shell.Preview || shell.Model.Api is not { } api) { shell.Show(HoopPage.Door); return; }
        // A successful install leads straight into connecting.
        if (await shell.Model.LocalTerminal.InstallAsync(api)) await ConnectAsync(shell);
    }

    private static async Task ConnectAsync(IHoopShell shell)
    {
        if (shell.Preview || shell.Model.Api is not { } api) { shell.Show(HoopPage.Door); return; }
        // Unlike the other helpers, this re-shows the Apps page on success without checking which
        // page is current.
        if (await shell.Model.LocalTerminal.ConnectAsync(api.Address, page => shell.OpenHoopPage(page.PathAndQuery))) shell.Show(HoopPage.Apps);
    }

    private static IReadOnlyList<string> Apps()
    {
        try
        {
            if (!Directory.Exists(AppsFolder)) return Array.Empty<string>();
            var apps = new List<string>();
            // Only top-level .exe files are listed, sorted case-insensitively by full path, so
            // "alpha.exe" comes before "Beta.exe".
            apps.AddRange(Directory.EnumerateFiles(AppsFolder, "*.exe").OrderBy(path => path, StringComparer.OrdinalIgnoreCase));
            return apps;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static async Task Inspect(IHoopShell shell, TextBlock target)
    {
        if (shell.Preview) return;
        try
        {
            var reply = await shell.Network.RunAsync("inspect");
            // A successful reply is turned into phase text, defaulting to "unknown". A failed one
            // shows its error, then its detail, then a fixed retry message.
            target.Text = reply.Ok
                ? NetworkPage.PhaseText(reply.Phase ?? "unknown", reply.Detail ?? string.Empty)
                : reply.Error ?? reply.Detail ?? "暂时无法确认状态，请刷新后重试。";
        }
        catch (NetworkException error) { target.Text = error.Message; }
    }
}
