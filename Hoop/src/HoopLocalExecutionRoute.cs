using HoopCore;

namespace Hoop;

/// <summary>
/// Why a local task cannot go out: it is routed through Hoop as this computer's device, so the
/// host's remote control must be on, confirmed and connected to the Hoop being used.
/// </summary>
public static class HoopLocalExecutionRoute
{
    /// <summary>The first unmet requirement, checked from least to most specific.</summary>
    public static string Refusal(TerminalHostHello? hello, HoopAddress address)
    {
        if (hello is null) return "本机执行尚未配置：本机工具 → 本机应用与 Terminal。任务没有开始。";
        if (!hello.RemoteEnabled) return "本机远程开关已关闭，任务没有开始。";
        if (TerminalWebControl.NeedsConfirmation(hello.RemoteError))
            return "设备需要重新确认：本机工具 → 本机应用与 Terminal。任务没有开始。";
        if (string.IsNullOrWhiteSpace(hello.RemoteHoop))
            return "尚未确认本机服务属于当前 Hoop：本机工具 → 本机应用与 Terminal。任务没有开始。";
        if (!TerminalWebControl.SameHoop(hello.RemoteHoop, address))
            return "本机服务连接的是另一个 Hoop，任务没有开始。";
        return hello.RemoteError is { } error
            ? $"本机服务连接当前 Hoop 时出错（{error}），任务没有开始。"
            : "本机服务还没有连上当前 Hoop，任务没有开始。请稍后重试。";
    }
}
