/*
 * Wraps HoopApi calls to /api/hoop routes behind three fixed allow-lists. ReadAsync accepts only
 * object routes and ListAsync only array routes; WriteAsync accepts only mutation routes and posts
 * them through a HoopWorkspaceApi bound to the same prefix. Static helpers validate peer ids,
 * text, messages and USDC amounts, and check share URLs, throwing ArgumentException on bad input
 * before any request is built. HoopTalkDraft holds unsent text and attachments, round-trips them
 * as JSON, fingerprints their content and classifies errors that show a send was refused.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace HoopCore;

/// Talk 并非只是普通聊天。此类以只读/静态写入路由表保持所有消息和钱包原语显式；
/// 不在路由表中的路径一律拒绝。
public sealed class HoopTalkApi
{
    private HoopApi origin;
    private readonly HoopWorkspaceApi writes;

    /// <summary>
    /// Routes accepted by WriteAsync. A path such as /me or /posts may also sit in another set;
    /// which set applies depends on the calling method.
    /// </summary>
    private static readonly HashSet<string> Mutations = new()
    {
        "/me", "/me/profile", "/me/recovery", "/me/rotate", "/contacts/add",
        "/contacts/accept", "/contacts/block", "/contacts/unblock", "/contacts/remove", "/contacts/rename",
        "/groups", "/send", "/read", "/retry", "/link", "/link/off", "/posts", "/posts/delete",
        "/follow", "/unfollow", "/shares", "/shares/revoke",
        "/introduce", "/schedule/ask", "/schedule/allow", "/schedule/propose", "/schedule/confirm",
        "/schedule/decline", "/schedule/calendar", "/money/request", "/money/send", "/money/pay",
        "/money/decline", "/shop/items", "/shop/items/delete", "/orders", "/orders/accept",
        "/orders/ship", "/orders/received", "/orders/cancel", "/call/invite", "/call/answer",
        "/call/end",
    };

    private static readonly HashSet<string> Objects = new()
    {
        "/me", "/thread", "/preview", "/shop/items", "/shop/browse", "/updates", "/call/ice",
    };

    private static readonly HashSet<string> Arrays = new()
    {
        "/contacts", "/posts", "/feed", "/follows", "/shares", "/schedule", "/money",
        "/orders", "/intros", "/call/active",
    };

    public HoopTalkApi(HoopApi origin)
    {
        this.origin = origin;
        writes = new HoopWorkspaceApi(this.origin, "/api/hoop");
    }

    /// <summary>
    /// Only the part before the first '?' is matched, so reads may carry a query string, while '#',
    /// CR or LF anywhere is refused. For example, "/thread?peer=x" passes against Objects but
    /// "/thread#x" throws.
    /// </summary>
    private static void Route(string route, HashSet<string> allowed)
    {
        if (
            !allowed.Contains(route.Split('?')[0])
            || route.Contains('#')
            || route.Contains('\r')
            || route.Contains('\n')
        )
            throw new ArgumentException("不支持的 Talk 操作。");
    }

    public async Task<JsonObject> ReadAsync(
        string route,
        CancellationToken cancellation = default
    )
    {
        Route(route, Objects);
        // The response element is serialized and reparsed into a mutable JsonObject; AsObject
        // throws when the parsed node is not an object.
        return JsonNode
            .Parse((await origin.JsonAsync("/api/hoop" + route, "GET", null, cancellation).ConfigureAwait(false)).GetRawText())!
            .AsObject();
    }

    public async Task<JsonArray> ListAsync(
        string route,
        CancellationToken cancellation = default
    )
    {
        Route(route, Arrays);
        return JsonNode
            .Parse((await origin.JsonArrayAsync("/api/hoop" + route, cancellation).ConfigureAwait(false)).GetRawText())!
            .AsArray();
    }

    public Task<JsonObject> WriteAsync(
        string route,
        JsonObject body,
        CancellationToken cancellation = default
    )
    {
        Route(route, Mutations);
        // Writes reject queries even though Route allows them, so every mutation parameter travels
        // in the POST body.
        if (route.Contains('?'))
            throw new ArgumentException("Talk 写入不接受查询参数。");
        return writes.WriteAsync(route, "POST", body, cancellation);
    }

    public static string Peer(string id)
    {
        // Accepts 64 lowercase hex characters, or g- or grp- followed by 16 lowercase hex
        // characters; uppercase hex fails.
        if (
            !Regex.IsMatch(
                id,
                "^(?:[a-f0-9]{64}|g-[a-f0-9]{16}|grp-[a-f0-9]{16})$"
            )
        )
            throw new ArgumentException("Talk 联系人标识无效。");
        return id;
    }

    public static string Text(string value, int maximum, bool empty = false)
    {
        // Trimming comes first, so the limit applies to the trimmed length: with maximum 5, "  abc
        // " returns "abc". Empty text passes only when empty is true, and NUL characters are
        // refused.
        var text = value.Trim();
        if ((!empty && text.Length == 0) || text.Length > maximum || text.Contains('\0'))
            throw new ArgumentException("请填写有效内容，最多 " + maximum + " 字。");
        return text;
    }

    public static JsonObject Message(
        string peer,
        string text,
        JsonArray? files = null
    )
    {
        Peer(peer);
        // Text may be empty only when at least one file is attached; files?.Count > 0 is false
        // when files is null.
        text = Text(text, 8000, files?.Count > 0);
        if (files?.Count > 10)
            throw new ArgumentException("一次最多添加十个附件。");
        foreach (var file in files ?? new JsonArray())
            if (!Regex.IsMatch(HoopWorkspaceApi.Text(file, "sha256"), "^[a-f0-9]{64}$"))
                throw new ArgumentException("附件尚未上传成功。");
        // Files are deep-cloned because a JsonNode can have only one parent; null files become an
        // empty array.
        return new JsonObject { ["to"] = peer, ["text"] = text, ["files"] = files?.DeepClone() ?? new JsonArray() };
    }

    public static string Amount(string input)
    {
        var value = input.Trim();
        // The pattern allows up to seven integer digits and two decimals, with no sign or
        // exponent, and the parse rejects zero. Formatting with 0.## drops trailing zeros: " 12.50
        // " becomes "12.5" and "3.00" becomes "3".
        if (
            !Regex.IsMatch(value, "^\\d{1,7}(?:\\.\\d{1,2})?$")
            || !decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var amount)
            || amount <= 0
        )
            throw new ArgumentException("请输入大于零的 USDC 金额，最多七位整数和两位小数。");
        return amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string? Capability(string origin, JsonObject response)
    {
        // Returns the absolute URI only if it is https, has the same authority (host and
        // non-default port) as origin, has no user info, query or fragment, and its path is /t/
        // followed by 43 letters, digits, '_' or '-'. Anything else returns null.
        if (
            !Uri.TryCreate(
                HoopWorkspaceApi.Text(response, "url"),
                UriKind.Absolute,
                out var value
            )
            || !Uri.TryCreate(origin, UriKind.Absolute, out var expected)
            || value.Scheme != "https"
            || value.Authority != expected.Authority
            || value.UserInfo.Length > 0
            || value.Query.Length > 0
            || value.Fragment.Length > 0
            || !Regex.IsMatch(
                value.AbsolutePath,
                "^/t/[A-Za-z0-9_-]{43}$"
            )
        )
            return null;
        return value.AbsoluteUri;
    }
}

public sealed record HoopTalkDraft(string Text, JsonArray Files, bool Uncertain = false)
{
    /// <summary>
    /// Hashes JSON of the trimmed text plus each file's sha256 and duration_ms, so drafts that
    /// differ only in surrounding whitespace or in other file fields share a fingerprint. The
    /// result is uppercase hex.
    /// </summary>
    public static string Fingerprint(string text, JsonArray files)
    {
        var value = new JsonObject { ["text"] = text.Trim(), ["files"] = new JsonArray([.. files.Select(file => new JsonObject { ["sha256"] = HoopWorkspaceApi.Text(file, "sha256"), ["duration_ms"] = file?["duration_ms"]?.DeepClone() })]) };
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.ToJsonString())));
    }

    /// <summary>
    /// Passing inFlight records the draft as uncertain even if Uncertain is false.
    /// </summary>
    public JsonObject ToJson(bool inFlight = false) =>
        new()
        {
            ["text"] = Text,
            ["files"] = Files.DeepClone(),
            ["uncertain"] = Uncertain || inFlight,
        };

    /// <summary>
    /// Enforces the same limits as Message except for emptiness: at most 8000 characters of
    /// untrimmed text and at most 10 files, each with a 64-character lowercase hex sha256. A
    /// violation throws FormatException, and the files are deep-cloned out of the input.
    /// </summary>
    public static HoopTalkDraft Read(JsonObject value)
    {
        if (
            value["text"] is not JsonValue textNode
            || !textNode.TryGetValue<string>(out var text)
            || text.Length > 8000
            || value["files"] is not JsonArray files
            || files.Count > 10
        )
            throw new FormatException("Talk 草稿损坏，原记录已保留。");
        foreach (var file in files)
            if (
                !Regex.IsMatch(
                    HoopWorkspaceApi.Text(file, "sha256"),
                    "^[a-f0-9]{64}$"
                )
            )
                throw new FormatException("Talk 附件记录无效，原记录已保留。");
        return new HoopTalkDraft(
            text,
            files.DeepClone().AsArray(),
            HoopWorkspaceApi.Flag(value, "uncertain")
        );
    }

    /// 仅由已列出的本地/签名边界返回，且 Kind 已证明请求未被接手。网络超时、响应
    /// 丢失或协议损坏都不能归入此处，因此调用方不会把可能的副作用重新排队。
    public static bool IsKnownRefusal(Exception error) =>
        error is HoopConnectionException
        {
            // Authentication and Busy kinds, or one of the listed HTTP statuses, count as
            // refusals; any other exception, including a status such as 500, yields false.
            Kind: HoopConnectionErrorKind.Authentication or HoopConnectionErrorKind.Busy,
        } || error is HoopConnectionException { Status: 400 or 403 or 404 or 409 or 413 or 422 or 429 };
}
