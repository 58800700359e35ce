/*
 * Manages preview pages, prepares project sessions and attaches local images to prompts.
 * HoopPreviewApi checks ids and content before sending page requests under "/api/preview/v1"
 * through HoopWorkspaceApi, and checks that each link it returns points back at the same origin.
 * HoopProjectWorkspace starts a "/mode auto" job on a conversation and reads its stream until a
 * successful mode result arrives, a 12-second deadline passes or the stream reports done.
 * HoopPromptImages downloads Inbox images into a cache folder keyed by origin, conversation and
 * prompt, names each file by its content hash and appends their paths to the prompt; OwnerText
 * cuts that appended section off again.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

public sealed class HoopPreviewApi
{
    /// <summary>
    /// Compared in PublishAsync with the UTF-8 byte count of the content, not its character count:
    /// 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    public const long MaximumContentBytes = 2 * 1024 * 1024;
    private readonly HoopApi origin;
    private readonly HoopWorkspaceApi api;
    /// <summary>
    /// The raw origin is kept for DeleteAsync, which calls DataAsync with the full path instead of
    /// going through the workspace wrapper, and for the origin comparison in Link.
    /// </summary>
    public HoopPreviewApi(HoopApi origin) { this.origin = origin; api = new(origin, "/api/preview/v1"); }
    public Task<JsonObject> ListAsync(CancellationToken cancellation = default) =>
        api.ReadAsync("/pages", cancellation);
    public Task<JsonObject> AuditAsync(CancellationToken cancellation = default) =>
        api.ReadAsync("/audit?limit=80", cancellation);
    private static string Id(string id)
    {
        // Accepts 1 to 100 ASCII letters, digits, '-' or '_', so an empty id, "a/b" or "a.b"
        // throws before the id is placed into a URL path.
        if (id.Length is <= 0 or > 100 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) throw new ArgumentException("预览编号无效。");
        return id;
    }

    public Task<JsonObject> ShareAsync(string id) => api.WriteAsync($"/pages/{Id(id)}/share", "POST");
    public Task<JsonObject> RevokeAsync(string id) => api.WriteAsync($"/pages/{Id(id)}/revoke", "POST");
    public async Task DeleteAsync(string id) => await origin.DataAsync($"/api/preview/v1/pages/{Id(id)}", "DELETE");
    /// <summary>
    /// Throws before any request when the format is not one of the three listed or the content is
    /// over the byte limit; ownerOnly chooses between "owner" and "capability" access.
    /// </summary>
    public Task<JsonObject> PublishAsync(string title, string content, string format, bool ownerOnly)
    { if (format is not ("html" or "markdown" or "text") || Encoding.UTF8.GetByteCount(content) > MaximumContentBytes) throw new ArgumentException("预览内容格式无效或超过 2 MB。"); return api.WriteAsync("/pages", "POST", new() { ["title"] = title, ["content"] = content, ["format"] = format, ["access"] = ownerOnly ? "owner" : "capability" }); }
    /// <summary>
    /// Returns the url unchanged only if it is absolute and its scheme, host and port equal
    /// origin.Origin. It must have no user info and its path must be "/p/" plus exactly 43 letters,
    /// digits, '-' or '_'. A path such as "/p/x/y" fails because '/' is not in that set.
    /// </summary>
    public string Link(JsonObject value)
    {
        var raw = HoopWorkspaceApi.Text(value, "url");
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.GetLeftPart(UriPartial.Authority) != origin.Origin ||
            uri.UserInfo.Length != 0 || !uri.AbsolutePath.StartsWith("/p/", StringComparison.Ordinal) ||
            uri.AbsolutePath[3..].Length != 43 || !uri.AbsolutePath[3..].All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            throw new InvalidOperationException("预览服务未返回有效的本 Hoop 链接。");
        return raw;
    }
    /// <summary>
    /// The extension is lowercased first, so "Notes.MD" gives "markdown"; an unlisted extension
    /// such as ".png" gives null.
    /// </summary>
    public static string? Format(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "html", ".md" or ".markdown" => "markdown",
        ".json" or ".txt" or ".csv" or ".css" or ".svg" or ".mjs" or ".nix" or ".js" or ".py" or ".sh" => "text",
        _ => null
    };
}

public static class HoopProjectWorkspace
{
    /// <summary>
    /// Snapshot events are scanned before the live event, and the first "mode" command.result
    /// decides the outcome. It throws if that result is not ok or lacks the auto-permission text,
    /// and returns true otherwise. With no such result, a message marked done throws and any other
    /// message returns false, which means keep waiting.
    /// </summary>
    public static bool Confirmed(JsonElement message)
    {
        var events = new List<JsonElement>();
        if (HoopJson.Object(message, "snap") is { } snap) events.AddRange(HoopJson.Array(snap, "events"));
        if (HoopJson.Object(message, "ev") is { } live) events.Add(live);
        foreach (var item in events.Where(e => HoopJson.Text(e, "type") == "command.result" && HoopJson.Text(e, "name") == "mode"))
        {
            if (!HoopJson.Flag(item, "ok") || !(HoopJson.Text(item, "text") ?? "").Contains("permission for this session: auto", StringComparison.Ordinal))
                throw new InvalidOperationException("设备没有确认这次会话的项目修改模式。");
            return true;
        }
        if (HoopJson.Flag(message, "done")) throw new InvalidOperationException("准备会话已结束，尚未执行原任务。");
        return false;
    }

    public static async Task PrepareAsync(HoopApi api, string conversation, string cwd, string host, string promptId,
        CancellationToken cancellation = default, string? effort = null)
    {
        // Null effort is allowed and leaves "effort" out of the request.
        if (effort is not null and not ("fast" or "standard" or "deep")) throw new ArgumentException("思考程度无效。", nameof(effort));
        if (!HoopTarget.CwdAcceptable(HoopTarget.Device(host), cwd)) throw new ArgumentException("项目目录必须是设备上的绝对路径。");

        var confirmed = false;
        // The linked source stops both the start call and the stream when the caller cancels or 12
        // seconds pass; the stream callback also cancels it once the mode is confirmed.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            var request = new JsonObject { ["conv"] = conversation, ["prompt"] = "/mode auto", ["promptId"] = $"{promptId}:mode", ["cwd"] = cwd, ["host"] = host, ["runner"] = "codex", ["agency"] = "ask" };
            if (effort != null) request["effort"] = effort;
            var job = HoopJson.Object(await api.JsonAsync("/api/mind/code/start", "POST", request, deadline.Token), "job");
            // The start response must echo the same conversation id, otherwise the stream would be
            // read for a different session.
            if (job is null || HoopJson.Text(job.Value, "conv") != conversation) throw new InvalidOperationException("准备过程没有保持同一个会话，尚未执行原任务。");
            // Cancelling the deadline after setting confirmed ends the stream with an
            // OperationCanceledException, which the first catch filter turns into a normal return.
            // If the caller cancelled, neither filter matches and the exception propagates; if the
            // timeout fired, the exception becomes the timeout error.
            await api.CodeStreamAsync(conversation, frame =>
            {
                if (!Confirmed(frame)) return;
                confirmed = true;
                deadline.Cancel();
            }, null, deadline.Token);
        }
        catch (OperationCanceledException) when (confirmed) { return; }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new InvalidOperationException("项目会话准备超时，尚未执行原任务。请核对设备后再发送。"); }
        // Reached when the stream finishes on its own without any frame confirming the mode.
        if (!confirmed) throw new InvalidOperationException("项目会话未确认，尚未执行原任务。");
    }
}

public static class HoopPromptImages
{
    /// <summary>
    /// LocalPromptAsync appends this marker and OwnerText searches for it, so both depend on the
    /// exact same text.
    /// </summary>
    private const string LocalSection = "\n\n[主人附带的本机图片]\n请使用图片查看工具逐张读取以下确切文件；不能依据文件名或路径猜测图片内容。如果无法查看，请明确说明。\n";
    /// <summary>The owner's own words: the local image section LocalPromptAsync appends is cut off.</summary>
    public static string OwnerText(string prompt)
    {
        // Cuts at the last occurrence, so everything the owner wrote before the appended image
        // list is kept.
        var index = prompt.LastIndexOf(LocalSection, StringComparison.Ordinal);
        return index < 0 ? prompt : prompt[..index];
    }

    public static string[] References(IEnumerable<string>? paths)
    {
        // Null becomes empty and exact duplicates are dropped before the count of 8 is checked, so
        // nine copies of one path pass as one.
        var values = (paths ?? []).Distinct(StringComparer.Ordinal).ToArray();
        // Each path must be "files/Inbox/" followed by one file name with no slash, backslash or
        // control character, at most 240 characters before a png, jpg, jpeg, gif or webp extension
        // in any case. "files/Inbox/a.PNG" passes; "files/Inbox/sub/a.png" fails. Any ".." fails.
        if (values.Length > 8 || values.Any(p => !System.Text.RegularExpressions.Regex.IsMatch(p,
            @"^files/Inbox/[A-Za-z0-9_\-\u0080-\uFFFF][^/\\\x00-\x1f]{0,239}\.(?:png|jpe?g|gif|webp)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase) || p.Contains("..", StringComparison.Ordinal)))
            throw new ArgumentException("图片引用无效，原草稿已保留。");
        return values;
    }

    public static async Task<string> LocalPromptAsync(
        HoopApi api, string text, IEnumerable<string>? references, string cacheRoot,
        string conversation, string promptId, CancellationToken cancellation = default)
    {
        var paths = HoopPromptImages.References(references);
        if (paths.Length == 0) return text;
        // Both ids become folder names below, so they are limited to these character sets and
        // lengths.
        if (!System.Text.RegularExpressions.Regex.IsMatch(conversation, "^[A-Za-z0-9_-]{1,40}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(promptId, "^[a-f0-9]{32}$"))
            throw new ArgumentException("图片任务标识无效。");
        // The first 24 hex characters of the origin's SHA-256 separate caches for different
        // servers under the same cacheRoot.
        var originHash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(api.Origin));
        var folder = Path.Combine(Path.GetFullPath(cacheRoot), Convert.ToHexString(originHash)[..24],
            conversation, promptId);
        // Walks from the target folder up to cacheRoot and stops once a path is shorter than the
        // root; any existing directory that is a link aborts before anything is created or
        // written.
        for (var current = new DirectoryInfo(folder);
             current != null && current.FullName.Length >= Path.GetFullPath(cacheRoot).Length;
             current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("图片缓存目录是链接，未执行任务。");
        }
        Directory.CreateDirectory(folder);
        var inputs = new List<string>();
        long total = 0;
        foreach (var reference in paths)
        {
            // Each download gets a unique temporary name; the finally block deletes it, and after
            // a successful move there is nothing left to delete.
            var temporary = Path.Combine(folder, ".download-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The "files/" prefix is dropped and the rest is query-escaped; each download is
                // capped at 5 MiB.
                await api.DownloadBoundedAsync("/api/mind/files/get?path=" +
                    HoopApi.Query(reference["files/".Length..]), temporary,
                    5L * 1024 * 1024, cancellation).ConfigureAwait(false);
                var bytes = await File.ReadAllBytesAsync(temporary, cancellation).ConfigureAwait(false);
                // A running total across all images: three 5 MiB images make 15 MiB, and a fourth
                // makes 20 MiB and throws. Images already moved into the cache stay there.
                total += bytes.Length;
                if (total > 18L * 1024 * 1024)
                    throw new ArgumentException("本次图片总量超过 18 MiB，未执行任务。");
                // The extension comes from the file's leading bytes, not from the name in the
                // reference.
                var extension = HoopPromptImages.Format(bytes);
                var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
                // Naming by content hash means the same image referenced twice maps to one target,
                // which is then listed twice.
                var target = Path.Combine(folder, $"input-{digest}{extension}");
                if (File.Exists(target))
                {
                    // An existing file is reused only if it is not a link and its SHA-256 equals
                    // the hash of the newly downloaded bytes.
                    var reused = (File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0 &&
                        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                            System.Security.Cryptography.SHA256.HashData(
                                await File.ReadAllBytesAsync(target, cancellation).ConfigureAwait(false)),
                            System.Security.Cryptography.SHA256.HashData(bytes));
                    if (!reused) throw new IOException("本机图片缓存已变化，未执行任务。");
                }
                else File.Move(temporary, target);
                inputs.Add(target);
            }
            finally
            {
                try { File.Delete(temporary); } catch (IOException) { }
            }
        }
        // Each path is written as a JSON string literal, so quotes and backslashes in it are
        // escaped, one path per line after the marker.
        return text + LocalSection + string.Join("\n", inputs.Select(p =>
            $"- {JsonValue.Create(p)!.ToJsonString()}"));
    }

    /// <summary>
    /// Checks the PNG, JPEG, GIF87a/GIF89a and RIFF/WEBP signatures at fixed offsets, each with its
    /// own minimum length; anything else throws, so an unrecognised file stops the whole prompt.
    /// </summary>
    public static string Format(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 24 && bytes[..8].SequenceEqual(new byte[]
        { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 })) return ".png";
        if (bytes.Length >= 4 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff) return ".jpg";
        if (bytes.Length >= 10 && bytes[..6].SequenceEqual("GIF87a"u8) ||
            bytes.Length >= 10 && bytes[..6].SequenceEqual("GIF89a"u8)) return ".gif";
        if (bytes.Length >= 16 && bytes[..4].SequenceEqual("RIFF"u8) && bytes[8..12].SequenceEqual("WEBP"u8)) return ".webp";
        throw new ArgumentException("上传的文件不是可识别的图片，未执行任务。");
    }
}
