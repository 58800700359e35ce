namespace HoopConnect.Core;

public abstract record ThroughputState
{
    /// <summary>
    /// The private constructor keeps the variants closed to this type, so the switch in ValueText
    /// covers every case.
    /// </summary>
    private ThroughputState() {}

    private sealed record Unavailable(string Text, bool Fault) : ThroughputState;

    private sealed record LiveRate(ThroughputRate Rate) : ThroughputState;

    /// <summary>
    /// Each shared instance is immutable; callers compare states by value or reference without
    /// allocating new ones.
    /// </summary>
    public static readonly ThroughputState NotConnected =
        new Unavailable("连接后显示上传和下载速度", false);
    public static readonly ThroughputState StatusUnknown =
        new Unavailable("状态未知，暂不显示速度", false);
    public static readonly ThroughputState AwaitingCounters = new Unavailable("正在读取速度…", false);
    /// <summary>
    /// Missing interface and unreadable data are the only states flagged as faults; the others are
    /// ordinary waits or disconnected.
    /// </summary>
    public static readonly ThroughputState InterfaceMissing =
        new Unavailable("暂不可用 · 未读到隧道网卡", true);
    public static readonly ThroughputState Unreadable =
        new Unavailable("暂不可用 · 速度数据无法读取", true);
    public static readonly ThroughputState Resynchronizing =
        new Unavailable("重新采样速度…", false);

    public static ThroughputState Live(ThroughputRate rate) => new LiveRate(rate);

    // The enclosed variant distinguishes an actual rate from every annotated
    // state so callers need not inspect presentation text or tooltip content.
    public bool IsLive => this is LiveRate;

    // Quantitative display text is deliberately nonempty for live and diagnostic
    // states. Primary owners may hide it as user-facing noise while retaining
    // this model as the source of truth.
    public string ValueText => this switch
    {
        LiveRate rate =>
            "↑ "
                + ThroughputFormat.Rate(rate.Rate.UploadBytesPerSecond)
                + " · ↓ "
                + ThroughputFormat.Rate(rate.Rate.DownloadBytesPerSecond),
        Unavailable unavailable => unavailable.Text,
        _ => string.Empty,
    };

    // These states cover the remainder of the annotated display contract.
    // True identifies readings that should draw attention to the secondary
    // diagnostic message; false identifies ordinary transitional or disconnected
    // states.
    public bool IndicatesFault => this is Unavailable { Fault: true };
}
