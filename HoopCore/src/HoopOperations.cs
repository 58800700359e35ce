namespace HoopCore;

/// <summary>
/// Server operations that not every Hoop offers: the service version each first appeared in, and
/// the wire shapes they take.
/// </summary>
public static class HoopOperations
{
    static readonly IReadOnlyDictionary<string, string> Baselines = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["native-config-event"] = "1.0.0",
    };

    /// <summary>Trade event notifications, under the workspace prefix.</summary>
    public const string NotificationsConfigRoute = "/notifications/config";

    /// <summary>
    /// The always-on trade events, one bit each. Fills and daily notices are the person's choice
    /// and carry bits 8 and 9, which the caller adds; they have no bit here.
    /// </summary>
    static readonly string[] FixedEvents = ["orderFailed", "forceExit", "lowBalance", "serviceStopped", "selfReview"];

    /// <summary>The first service version that offers an operation; an unknown name throws.</summary>
    public static string BaselineVersion(string operation) => Baselines[operation];

    /// <summary>The mask of the named fixed events; names without a fixed bit add nothing.</summary>
    public static ulong NotificationBitmap(params string[] events) =>
        events.Select(name => Array.IndexOf(FixedEvents, name)).Where(bit => bit >= 0)
            .Aggregate(0ul, (mask, bit) => mask | 1ul << bit);
}
