/*
 * Pairs an outgoing network request with the agent action that answers it, and turns a JSON reply
 * body into a typed record. Decode maps each known key to an optional field and leaves that field
 * null when the key is absent or its value fails a range check, so callers can tell a missing
 * value from false or zero. Any problem with the reply's shape yields a null reply rather than an
 * exception.
 */
namespace HoopCore;

using System.Text.Json;

public sealed record HoopNetworkRequest(string Id, string Origin, string Conversation)
{
    /// <summary>
    /// Each call makes a new random id, so two requests for the same origin and conversation never
    /// share an Id.
    /// </summary>
    public static HoopNetworkRequest Mint(string origin, string conversation) =>
        new(Guid.NewGuid().ToString(), origin, conversation);

    /// <summary>
    /// An action counts only when all three values match by ordinal string equality, so an action
    /// carrying the right id from another conversation is rejected.
    /// </summary>
    public bool Matches(HoopNetworkAgentAction action, string origin, string conversation) =>
        Id == action.RequestId && Origin == origin && Conversation == conversation;

    public string Instructions(string profiles) => HoopNetworkAgentAction.Instructions(Id, profiles);
}

public sealed record HoopNetworkReply
{
    /// <summary>
    /// Upper bound in bytes on a reply body; longer input is rejected before any parsing.
    /// </summary>
    public const int Limit = 2_000_000;

    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? Phase { get; init; }
    public bool? CanConnect { get; init; }
    public IReadOnlyList<HoopNetworkProfile>? Profiles { get; init; }
    public string? SelectedId { get; init; }
    public bool? NeedsAccess { get; init; }
    public string? Detail { get; init; }
    public bool? VerificationPassed { get; init; }
    public string? Name { get; init; }
    public string? ProtocolName { get; init; }
    public bool? AutoStart { get; init; }
    public string? ProblemCode { get; init; }
    public string? SuggestedName { get; init; }
    public string? Server { get; init; }
    public int? ServerPort { get; init; }
    public double? ConnectionStartedAt { get; init; }
    public ulong? Received { get; init; }
    public ulong? Sent { get; init; }

    public static HoopNetworkReply? Decode(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0 || bytes.Length > Limit) return null;

        try
        {
            // A repeated key makes parsing throw, and the catch below turns that into a null
            // reply, so a second "ok" cannot override the first.
            using var document = JsonDocument.Parse(bytes, new() { AllowDuplicateProperties = false });
            var root = document.RootElement;
            // The ok flag is the only required field: a non-object root or a missing ok flag means
            // no reply.
            if (root.ValueKind != JsonValueKind.Object || HoopJson.OptionalFlag(root, "ok") is not { } ok)
                return null;

            IReadOnlyList<HoopNetworkProfile>? profiles = null;
            // Profiles stay null when the key is absent or is not an array, and entries that
            // FromJson rejects are dropped, so an array of three profiles with one bad entry
            // yields two.
            if (root.TryGetProperty("profiles", out var items) && items.ValueKind == JsonValueKind.Array)
                profiles = HoopJson.Array(root, "profiles")
                    .Select(HoopNetworkProfile.FromJson)
                    .Where(profile => profile is not null)
                    .Select(profile => profile!)
                    .ToList();

            // Ports outside 1 to 65535, such as 70000, and start times of zero or less become null
            // rather than clamped.
            return new()
            {
                Ok = ok,
                Error = HoopJson.Text(root, "error"),
                Phase = HoopJson.Text(root, "phase"),
                CanConnect = HoopJson.OptionalFlag(root, "canConnect"),
                Profiles = profiles,
                SelectedId = HoopJson.Text(root, "selectedID"),
                NeedsAccess = HoopJson.OptionalFlag(root, "needsAccess"),
                Detail = HoopJson.Text(root, "detail"),
                VerificationPassed = HoopJson.OptionalFlag(root, "verificationPassed"),
                Name = HoopJson.Text(root, "name"),
                ProtocolName = HoopJson.Text(root, "protocolName"),
                AutoStart = HoopJson.OptionalFlag(root, "autoStart"),
                ProblemCode = HoopJson.Text(root, "problemCode"),
                SuggestedName = HoopJson.Text(root, "suggestedName"),
                Server = HoopJson.Text(root, "server"),
                ServerPort = HoopJson.Number(root, "serverPort") is { } port && port is >= 1 and <= 65535 ? (int)port : null,
                ConnectionStartedAt = HoopJson.Number(root, "connectionStartedAt") is { } start && start > 0 ? start : null,
                Received = Counter(root, "received"),
                Sent = Counter(root, "sent"),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only JSON numbers that fit an unsigned 64-bit integer, so -1 or 1.5 give null.
    /// </summary>
    private static ulong? Counter(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetUInt64(out var number)
            ? number
            : null;
}
