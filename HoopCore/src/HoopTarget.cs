/*
 * Encodes a work target as a string: local, hoop, or device: followed by a host id. Display names,
 * sentence fragments, default directories and directory checks are all derived from that string.
 * HostId strips the device prefix and Device adds it back.
 */
using System.Text.RegularExpressions;
namespace HoopCore;

/// 工作目标（Hoop.md §Claude Code Hoop）。工作面板只使用这一类型，
/// 不在多个菜单中散落解析/显示规则。
public static class HoopTarget
{
    public const string Local = "local";
    public const string Hoop = "hoop";
    public const string DevicePrefix = "device:";

    /// <summary>
    /// The null check lets IsKnown and HostId take null without throwing; "device:" with nothing
    /// after it is not a device.
    /// </summary>
    public static bool IsDevice(string target) =>
        target is not null
        && target.StartsWith(DevicePrefix, StringComparison.Ordinal)
        && target.Length > DevicePrefix.Length;

    public static bool IsKnown(string target) => target is Local or Hoop || IsDevice(target);

    public static string? HostId(string target) =>
        IsDevice(target) ? target[DevicePrefix.Length..] : null;

    public static string Device(string hostId) => DevicePrefix + hostId;

    /// <summary>
    /// Matches only 32 lowercase hex characters after the prefix, independent of the current
    /// culture.
    /// </summary>
    private static readonly Regex OpaqueWorkspace = new(
        "^hoop-workspace:[0-9a-f]{32}$",
        RegexOptions.CultureInvariant
    );

    public static bool IsOpaqueWorkspace(string value) => OpaqueWorkspace.IsMatch(value);

    /// 不透明工作区标识不直接显示给用户。
    public static string DisplayCwd(string value) =>
        IsOpaqueWorkspace(value) ? "设备工作区" : value;

    /// 设备显示名取自当前主机清单；缺失时退回设备标识。
    public static string Name(string target, IReadOnlyList<HoopHost> hosts) =>
        target switch
        {
            Local => "这台电脑",
            Hoop => "Hoop",
            _ when HostId(target) is { } hostId =>
                hosts.FirstOrDefault(host => host.Id == hostId)?.Name is { Length: > 0 } n ? n : hostId,
            _ => "仅对话",
        };

    /// 介词形式，供句子使用（"在这台电脑上"、"在你的 Hoop 上"）。
    public static string? Place(string target, IReadOnlyList<HoopHost> hosts) =>
        target switch
        {
            Local => "在这台电脑上",
            Hoop => "在你的 Hoop 上",
            _ when IsDevice(target) =>
                "在「" + Name(target, hosts) + "」上",
            _ => null,
        };

    /// Hoop 目标默认为 "."，其他工作目标保持空白。
    public static string DefaultCwd(string target) => target == Hoop ? "." : string.Empty;

    /// 工作需要明确的目录。设备工作还接受 Hoop 回传的不透明已授权项目标识，
    /// 但绝不把它转换为真实路径。
    public static bool CwdAcceptable(string target, string cwd) =>
        (target == Hoop && cwd.Length > 0)
        || (
            cwd.Length > 0
            && (
                (IsDevice(target) && IsOpaqueWorkspace(cwd))
                || (cwd.Length >= 3 && char.IsAsciiLetter(cwd[0]) && cwd[1] == ':' && (cwd[2] == '\\' || cwd[2] == '/'))
                || cwd.StartsWith("\\\\", StringComparison.Ordinal)
                || cwd.StartsWith('/')
            )
        );

    /// <summary>
    /// Any agency other than "ask", including an empty one, is shown as direct execution.
    /// </summary>
    public static string AgencyName(string agency) => agency == "ask" ? "逐步授权" : "直接执行";

    public static string AgencyHelp(string agency) => agency == "ask" ? "有风险的操作先问我" : "不逐步询问";
}
