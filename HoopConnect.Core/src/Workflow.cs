/*
 * Builds the home screen's headline, detail text, action and button label from the saved
 * connection and the current status. The checks run in a fixed order: active phases first, then an
 * empty saved connection or one that needs access, then recovering, then reported problems, then
 * readiness to connect, and otherwise a recheck. A null status is treated as phase "unknown".
 * Every branch sets Enabled to true.
 */
namespace HoopConnect.Core;

public sealed record Workflow
{
    public Workflow(SavedConnection connection, ConnectionStatus? status)
    {
        string phase = status?.Phase ?? "unknown";
        bool active = phase == "connected" || phase == "connecting" || phase == "prepared";
        if (active)
        {
            bool connected = phase == "connected";
            // Comparing with false means a null verification or a null Passed never warns; only an
            // explicit failed check does.
            bool warning = connected && status?.Verification?.Passed == false;
            Title = warning ? "已连接，上次检查未通过" : connected ? "已连接到 Hoop" : "正在连接…";
            Detail = warning
                ? "连接仍在运行。可以再次检查是否能上网；如果仍不通，先断开，再选择其他配置连接。"
                : connected
                    ? "国内和局域网直接访问，其他流量通过你的 Hoop。"
                    : "正在建立连接。你可以取消，配置会保留。";
            Action = WorkflowAction.Disconnect;
            Button = connected ? "断开" : "取消连接";
            Enabled = true;
            return;
        }
        // This check comes after the active phases, so a running connection still offers
        // Disconnect even when no saved connection exists.
        if (connection == SavedConnection.Empty)
        {
            Title = "连接你的 Hoop";
            Detail =
                "打开你的 Hoop 网页 → VPN → 导入到 Hoop Connect。也可以在这里粘贴链接或选择文件。"
                + Notice(status);
            Action = WorkflowAction.Add;
            Button = "导入配置…";
            Enabled = true;
            return;
        }
        if (connection == SavedConnection.NeedsAccess)
        {
            Title = "读取已保存的配置";
            Detail = "请点“允许读取配置”完成授权。原配置会保留，不需要重新导入。" + Notice(status);
            Action = WorkflowAction.Authorize;
            Button = "允许读取配置";
            Enabled = true;
            return;
        }
        if (phase == "recovering")
        {
            Title = "正在断开…";
            Detail = "正在恢复连接前的网络设置。配置已保留；可重新检查进度。";
            Action = WorkflowAction.Recheck;
            Button = "检查进度";
            Enabled = true;
            return;
        }
        // Only the first problem's message is shown; any others wait for a later recheck.
        if (status is not null && status.Problems.Count > 0)
        {
            Title = "连接前还有一步";
            Detail = status.Problems[0].Message;
            Action = WorkflowAction.Recheck;
            Button = "我已处理，重新检查";
            Enabled = true;
            return;
        }
        // Needs both CanConnect and Ok; a null status skips this branch and falls through to the
        // generic recheck.
        if (status?.CanConnect == true && status.Ok)
        {
            Title = "准备连接";
            Detail = "连接已保存在这台电脑。按“连接”开始；首次使用需要 Windows 管理员批准安装网络服务。";
            Action = WorkflowAction.Connect;
            Button = "连接";
            Enabled = true;
            return;
        }
        // For example, phase "unknown" with no problems and CanConnect false gets the "暂时无法确认连接状态"
        // title.
        Title = phase == "recovery-failed" ? "确认后再连接" : "暂时无法确认连接状态";
        Detail = "配置已保留。请重新检查当前状态；也可以选择其他配置或查看处理步骤。";
        Action = WorkflowAction.Recheck;
        Button = "重新检查";
        Enabled = true;
    }

    public string Title { get; }

    public string Detail { get; }

    public WorkflowAction Action { get; }

    public string Button { get; }

    public bool Enabled { get; }

    /// <summary>
    /// Adds the first problem's message after a blank line, or nothing when there are no problems,
    /// so Detail is then unchanged.
    /// </summary>
    private static string Notice(ConnectionStatus? status) =>
        status is not null && status.Problems.Count > 0
            ? "\n\n配置可以先保存。" + status.Problems[0].Message
            : string.Empty;
}
