/*
 * Routes free text to one of three outcomes by ordinal substring checks on its lower-cased form,
 * returning shared instances of which only Pc carries the hoop-connect capability.
 */
namespace HoopCore;

public readonly record struct HoopOutcome(HoopOutcomeKind Kind, string? Capability)
{
    public const string HoopConnect = "hoop-connect";

    public static HoopOutcome Hoop { get; } = new(HoopOutcomeKind.Hoop, null);
    public static HoopOutcome Create { get; } = new(HoopOutcomeKind.Create, null);
    public static HoopOutcome Pc { get; } = new(HoopOutcomeKind.Pc, HoopConnect);

    private static readonly string[] Creating =
        ["创建", "开发", "写一个", "做一个", "build an", "create ", "make an app", "make a small app", "改代码"];
    private static readonly string[] ThisComputer =
        ["这台", "本机", "这台电脑", "pc", "windows", "这台 windows"];
    private static readonly string[] VpnActions =
        ["连接", "断开", "导入", "编辑", "删除", "诊断", "修复", "connect", "disconnect", "import", "diagnose", "repair"];
    private static readonly string[] NotLocal =
        ["服务器", "远程", "原理", "解释", "什么是", "how does", "explain"];
    private static readonly string[] Network = ["vpn", "网络", "network"];

    public static HoopOutcome Route(string text)
    {
        var value = (text ?? string.Empty).ToLowerInvariant();
        // Creation words are tested first, so a request that also mentions this computer or a VPN
        // still routes to Create.
        if (Any(value, Creating)) return Create;

        var local = Any(value, ThisComputer);
        // Because vpnAction already requires "vpn", which is also in Network, a VPN action alone
        // always routes to Pc. Local text such as "my pc is slow" also needs a network word, or it
        // routes to Hoop.
        var vpnAction = value.Contains("vpn", StringComparison.Ordinal) && Any(value, VpnActions) && !Any(value, NotLocal);
        if (!local && !vpnAction) return Hoop;
        return Any(value, Network) ? Pc : Hoop;
    }

    private static bool Any(string text, string[] words) =>
        words.Any(word => text.Contains(word, StringComparison.Ordinal));
}
