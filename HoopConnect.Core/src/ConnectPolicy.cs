namespace HoopConnect.Core;

/// <summary>
/// The five constants the connection state machine relies on.
/// </summary>
public sealed record ConnectPolicy
{
    public int ProxyPort { get; init; } = 17891;
    public int HealthRounds { get; init; } = 3;
    /// <summary>
    /// This is a count of polls, not a time span.
    /// </summary>
    public int GuardWaitRounds { get; init; } = 300;
    public int RestoreHealthRounds { get; init; } = 3;
    /// <summary>
    /// This is compared case-insensitively against the default-route owner.
    /// </summary>
    public string OwnAdapterName { get; init; } = "Hoop Connect";
}
