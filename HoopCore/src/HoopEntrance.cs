namespace HoopCore;

/// <summary>界面共同使用的入口状态规则。</summary>
public static class HoopEntrance
{
    /// <summary>只有凭证真正失效，或没有任何可用登录状态时才重新要求登录。</summary>
    /// <remarks>连接故障不是账户问题；遇到故障时仍显示登录界面会引导用户做无意义的重试。</remarks>
    public static bool NeedsAuthentication(
        bool authenticationExpired,
        bool signedIn,
        bool connected
    ) => authenticationExpired || (!signedIn && !connected);

    /// <summary>侧栏左下角的入口文案。</summary>
    public static string AccountSummary(
        bool connecting,
        bool authenticationExpired,
        bool signedIn,
        bool hasAuthenticated,
        bool connected,
        string identity
    ) => connecting
        ? "正在连接 Hoop…"
        : authenticationExpired
            ? hasAuthenticated ? "登录已过期 · 重新登录" : "登录 Hoop"
            : signedIn || connected
                ? connected ? $"已登录 · {identity}" : "已登录 · 暂时无法连接"
                : "登录 Hoop";
}
