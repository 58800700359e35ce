/*
 * Wraps a workspace API client with mailbox-scoped mail operations, adding the mailbox query
 * parameter to every route except the account-creation post. JMAP work goes through CallAsync,
 * which sends one method call tagged "native", finds the matching response and throws on a
 * mismatch or on per-item errors. Folder creation, message updates and message loads build their
 * arguments, call it, and then check the returned payload against what they asked for. Where
 * arguments are validated, this happens before any request, so bad input throws ArgumentException
 * without contacting the server.
 */
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>Signed mail helpers without desktop UI or document state.</summary>
public sealed class HoopMailApi(HoopWorkspaceApi api, string mailbox)
{
    /// <summary>Adds the required mailbox selector while preserving route query text.</summary>
    public string Route(string route) =>
        route + (route.Contains('?') ? "&" : "?") + "mailbox=" + HoopApi.Query(mailbox);

    /// <summary>Loads JMAP session metadata and authorised account capabilities.</summary>
    public Task<JsonObject> SessionAsync(CancellationToken cancellation = default) =>
        api.ReadAsync(Route("/jmap/session"), cancellation);

    /// <summary>Loads the complete remote account-scoped draft list.</summary>
    public Task<JsonObject> DraftsAsync(CancellationToken cancellation = default) =>
        api.ReadAsync(Route("/drafts"), cancellation);

    /// <summary>Creates or updates a server-side draft.</summary>
    public Task<JsonObject> ComposeAsync(JsonObject body) =>
        api.WriteAsync(Route("/mail/compose"), "POST", body);

    /// <summary>Sends or discards a draft by immutable UID.</summary>
    public Task<JsonObject> DraftActionAsync(string action, JsonNode? uid)
    {
        // Only these two names pass, so the route segment can never be arbitrary caller text.
        if (action is not ("send" or "discard")) throw new ArgumentException("Unknown draft action", nameof(action));
        // The uid is deep-cloned because a JsonNode can belong to only one parent, and attaching
        // the caller's node directly would fail if it already sits in another tree.
        return api.WriteAsync(Route("/drafts/" + action), "POST",
            new JsonObject { ["uid"] = uid?.DeepClone() });
    }

    /// <summary>Runs one method call and returns its native response, rejecting
    /// mismatched responses and per-item errors.</summary>
    public async Task<JsonObject> CallAsync(string method, JsonObject arguments,
        CancellationToken cancellation = default)
    {
        // The single invocation is the triple [method, arguments, "native"], and its third element
        // is the call id that the response is matched on.
        JsonObject document = await api.WriteAsync(Route("/jmap"), "POST", new JsonObject
        {
            ["methodCalls"] = new JsonArray(new JsonArray(method, arguments.DeepClone(), "native")),
        }, cancellation);
        JsonArray? responses = document["methodResponses"] as JsonArray;
        // Takes the first response row with at least three elements whose call id is "native",
        // skipping any row that is not an array.
        JsonArray? match = responses?.OfType<JsonArray>()
            .FirstOrDefault((row) => row.Count >= 3 && row[2]?.GetValue<string>() == "native");
        // Any other response name, such as a method-level error, or a payload that is not an
        // object, is treated as an incompatible server.
        if (match is null || match[0]?.GetValue<string>() != method
                || match[1] is not JsonObject payload)
            throw HoopConnectionException.Incompatible();
        // Per-item failures come back in these maps, and the first entry's type becomes the
        // rejection reason. For example, notUpdated {"m1":{"type":"notFound"}} throws
        // Rejected(409, "notFound").
        foreach (string field in new[] { "notCreated", "notUpdated", "notDestroyed" })
            if (payload[field] is JsonObject errors && errors.Count > 0)
                throw HoopConnectionException.Rejected(409,
                    errors.First().Value?["type"]?.ToString());
        return payload;
    }

    /// <summary>Creates or attaches an account and returns its immediate status.</summary>
    public Task<JsonObject> AddAccountAsync(JsonObject data)
    {
        string mode = HoopWorkspaceApi.Text(data, "mode");
        var body = new JsonObject { ["mode"] = mode };
        if (mode == "create")
        {
            string local = HoopWorkspaceApi.Text(data, "localPart").Trim();
            // Accepts 1 to 64 characters that start and end with a lowercase letter or digit.
            // "a.b" passes, "A" fails, and "a..b" matches the pattern but is caught by the
            // double-dot check.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                local, "^[a-z0-9](?:[a-z0-9._-]{0,62}[a-z0-9])?$")
                || local.Contains("..", StringComparison.Ordinal))
                throw new ArgumentException(
                    "邮箱名称使用小写字母、数字、点、下划线或短横线，并以字母或数字开头和结尾。");
            body["localPart"] = local;
        }
        else if (mode == "connect")
        {
            foreach (string key in new[] { "address", "username", "password" })
            {
                string value = HoopWorkspaceApi.Text(data, key);
                // Each field must be non-empty, contain no CR or LF, and be at most 254 characters
                // long, or 1024 for the password; a 255-character address is rejected.
                if (value.Length == 0 || value.Length > (key == "password" ? 1024 : 254)
                    || value.Contains('\r') || value.Contains('\n'))
                    throw new ArgumentException("请填写有效邮箱地址、登录名和密码。");
                body[key] = value;
            }
        }
        else throw new ArgumentException("Unknown account mode");
        // Posts to a route without the mailbox selector, unlike the other calls here.
        return api.WriteAsync("/mail/accounts", "POST", body);
    }

    /// <summary>Creates a top-level mailbox in an account.</summary>
    public async Task<string> CreateFolderAsync(string account, string label)
    {
        // NFC normalisation comes first, so a letter with a combining accent that has a
        // precomposed form counts as one rune toward the 40 limit.
        label = label.Normalize(System.Text.NormalizationForm.FormC).Trim();
        if (label.Length == 0 || label.EnumerateRunes().Count() > 40
            || label.Any(char.IsControl))
            throw new ArgumentException("文件夹名称需要1至40字，不能含控制字符。");
        // The creation key "native" is also where the server reports the new mailbox id, under
        // created.native.
        JsonObject result = await CallAsync("Mailbox/set", new JsonObject
        {
            ["accountId"] = account,
            ["create"] = new JsonObject { ["native"] = new JsonObject { ["name"] = label } },
        });
        string id = HoopWorkspaceApi.Text(result["created"]?["native"], "id");
        if (id.Length == 0) throw HoopConnectionException.Incompatible();
        return id;
    }

    /// <summary>Applies one authoritative message mutation independently to each item.</summary>
    public async Task<JsonObject> UpdateMessagesAsync(string account,
        IEnumerable<string> ids, string action, string destination = "")
    {
        // Duplicates are removed before the 1–200 limit is checked, so 201 ids containing one
        // repeat are still accepted.
        string[] selected = ids.Distinct().ToArray();
        if (selected.Length is < 1 or > 200 || selected.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("每次操作1至200封邮件；较长会话请逐封操作。");
        if (action is not ("read" or "unread" or "star" or "unstar" or "move"))
            throw new ArgumentException("不支持的邮件操作。");
        if (action == "move" && string.IsNullOrWhiteSpace(destination))
            throw new ArgumentException("请选择目标文件夹。");
        var changes = new JsonObject();
        // "unread" produces {"keywords/$seen": null}, which removes the keyword, and "star"
        // produces {"keywords/$flagged": true}. "move" replaces mailboxIds with the destination
        // alone.
        foreach (string id in selected) changes[id] = action switch
        {
            "move" => new JsonObject { ["mailboxIds"] = new JsonObject { [destination] = true } },
            _ => new JsonObject
            {
                ["keywords/" + (action is "read" or "unread" ? "$seen" : "$flagged")] =
                    action is "read" or "star" ? true : null,
            },
        };
        JsonObject result = await CallAsync("Email/set", new JsonObject
        {
            ["accountId"] = account,
            ["update"] = changes,
        });
        // Every selected id must appear in updated, so a partial result is treated as
        // incompatible.
        if (result["updated"] is not JsonObject changed
            || selected.Any((id) => !changed.ContainsKey(id)))
            throw HoopConnectionException.Incompatible();
        return result;
    }

    /// <summary>Loads full message bodies for the given IDs, ordered by receipt time.</summary>
    public async Task<JsonObject[]> MessagesAsync(string account, IEnumerable<string> ids,
        CancellationToken cancellation = default)
    {
        string[] selected = ids.Distinct().ToArray();
        if (selected.Length is < 1 or > 20)
            throw new ArgumentException("每次最多读取20封邮件。");
        // Each fetched body value is limited to 500000 bytes.
        JsonObject result = await CallAsync("Email/get", new JsonObject
        {
            ["accountId"] = account,
            ["ids"] = new JsonArray(selected.Select((s) => (JsonNode?)s).ToArray()),
            ["properties"] = new JsonArray((JsonNode?)"id", "threadId", "mailboxIds", "from",
                "to", "cc", "replyTo", "subject", "receivedAt", "messageId", "references",
                "textBody", "htmlBody", "bodyValues", "attachments", "keywords", "preview"),
            ["fetchTextBodyValues"] = true,
            ["fetchHTMLBodyValues"] = true,
            ["maxBodyValueBytes"] = 500000,
        }, cancellation);
        // A row with an id that was not requested fails, but returning fewer rows than requested
        // is accepted.
        if (result["list"] is not JsonArray rows ||
            rows.OfType<JsonObject>().Any((row) =>
                !selected.Contains(HoopWorkspaceApi.Text(row, "id"))))
            throw HoopConnectionException.Incompatible();
        // Sorts by the ordinal order of the receivedAt text, which is chronological only while
        // every value uses the same date-time format.
        return rows.OfType<JsonObject>().OrderBy((row) =>
            HoopWorkspaceApi.Text(row, "receivedAt"), StringComparer.Ordinal).ToArray();
    }
}
