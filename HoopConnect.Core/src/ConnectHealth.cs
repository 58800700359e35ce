namespace HoopConnect.Core;

/// <summary>What the three connectivity checks saw on this attempt.</summary>
public sealed record ConnectHealth(bool ProxyFetch, bool SystemResolver, bool DirectFetches);
