namespace HoopCore;

/// <summary>Plain readiness problems; every message names a single fix.</summary>
public static class HoopSelfCheck
{
    public const string MissingExecutable = "这个副本不完整：找不到 Hoop.exe。请重新下载安装。";
    public const string MissingModule = "网络组件未安装，请重新安装 Hoop。";
    public const string MissingData = "本机数据目录不可用，草稿与回执暂时无法保存。请检查磁盘空间与权限。";

    /// <summary>Returns readiness problems in display order; empty means healthy.</summary>
    public static IReadOnlyList<string> Run(IHoopInstallProbe probe, HoopInstallPaths paths)
    {
        // Problems are added in check order, which is the display order; all checks run, so
        // several can be reported.
        var problems = new List<string>();
        if (!probe.FileExists(paths.Executable)) problems.Add(MissingExecutable);
        // A zero-length module file counts as missing, the same as an absent one.
        if (!probe.FileExists(paths.ConnectModule) || probe.FileSize(paths.ConnectModule) <= 0) problems.Add(MissingModule);
        if (!probe.EnsureDirectory(paths.DataRoot)) problems.Add(MissingData);
        return problems;
    }
}
