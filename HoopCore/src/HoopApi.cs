/*
 * Talks to one paired HTTPS service over a single HttpClient whose handler neither stores cookies
 * nor follows redirects. Every call builds its message through Request, which confines the URL to
 * the paired host and port over https and attaches Origin, Referer, marker headers and a Cookie
 * header taken from the caller's cookie source. Responses pass through SendAsync, which turns
 * deadline expiry and transport errors into HoopConnectionException, and through Validate, which
 * maps status codes. DataAsync and its JSON wrappers carry most typed endpoints, StreamAsync reads
 * server-sent events, and the file methods stream between disk and the service. UiPreferences is
 * the only mutable state, refreshed by ComposerAsync.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace HoopCore;

/// <summary>
/// Owns its HttpClient, and Dispose releases it together with its handler because the client is
/// built with disposeHandler true, and that includes a handler passed in by the caller.
/// </summary>
public sealed class HoopApi : IHoopFiles, IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// Called with each request's absolute URI; the pairs it yields become that request's Cookie
    /// header through HoopCookieJar.Header, and a missing source yields none.
    /// </summary>
    private readonly Func<Uri, IEnumerable<(string Name, string Value)>> cookieSource;

    public HoopAddress Address { get; }

    public string Origin => Address.Origin;

    /// <summary>
    /// Holds HoopUiPreferences.Default until ComposerAsync reads the service config; only that
    /// method replaces it.
    /// </summary>
    public HoopUiPreferences UiPreferences { get; private set; } = HoopUiPreferences.Default;

    public HoopApi(
        HoopAddress address,
        Func<Uri, IEnumerable<(string Name, string Value)>>? cookieSource = null,
        HttpMessageHandler? handler = null)
    {
        Address = address;
        this.cookieSource = cookieSource ?? (_ => []);
        // The client-wide timeout is disabled because each method sets its own deadline with a
        // linked CancellationTokenSource; a fixed client timeout would also cut off long event
        // streams and large uploads.
        client = new HttpClient(handler ?? Handler(), disposeHandler: true)
                { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Cookies are off so the only Cookie header is the one Request adds, and redirects are not
    /// followed so a 3xx reaches Validate as an authentication failure, or reaches
    /// ChangePasswordAsync, which reads its Location.
    /// </summary>
    public static HttpClientHandler Handler() => new()
    {
        UseCookies = false,
        AllowAutoRedirect = false
    };

    /// <summary>
    /// Percent-encodes every UTF-8 byte except ASCII letters and digits, so even '-', '.', '_' and
    /// '~' are escaped; for example "a b/é" becomes "a%20b%2F%C3%A9".
    /// </summary>
    public static string Query(string value)
    {
        var output = new StringBuilder();
        foreach (var raw in Encoding.UTF8.GetBytes(value))
        {
            // A byte cast to char stays in the 0–255 range, so every byte of a multi-byte sequence
            // (0x80 and up) misses the ASCII ranges and is escaped.
            var character = (char)raw;
            var ordinary = character is >= 'A' and <= 'Z'
                       || character is >= 'a' and <= 'z'
                       || character is >= '0' and <= '9';
            if (ordinary) output.Append(character);
            else output.Append('%').Append(raw.ToString("X2", CultureInfo.InvariantCulture));
        }
        return output.ToString();
    }

    public HttpRequestMessage Request(string path, string method = "GET",
        JsonObject? body = null)
    {
        // The path must be rooted on the origin; a leading "//" would read as a protocol-relative
        // address naming another host.
        if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal))
            throw HoopConnectionException.Address();

        // The concatenated string is parsed again and must still be https on the paired host and
        // effective port, so no path can move the request elsewhere.
        if (!Uri.TryCreate(Origin + path, UriKind.Absolute, out var uri)
            || uri.Scheme != "https"
            || !string.Equals(uri.Host, Address.Host, StringComparison.OrdinalIgnoreCase)
            || uri.Port != Address.EffectivePort)
            throw HoopConnectionException.Address();

        var request = new HttpRequestMessage(new HttpMethod(method), uri);
        // Only the two task-control posts get these headers, and only when the body carries a
        // string "id"; the action is "stop" for the path ending in /stop and "takeover" for the
        // other.
        if (method == "POST" && TaskPaths.Contains(path)
            && Text(body, "id") is { } taskId)
        {
            request.Headers.TryAddWithoutValidation("X-Hoop-Task", taskId);
            request.Headers.TryAddWithoutValidation("X-Hoop-Action",
                path.EndsWith("/stop", StringComparison.Ordinal) ? "stop" : "takeover");
        }
        request.Headers.TryAddWithoutValidation("Origin", Origin);
        // Phone setup and forward rotation are marked as coming from a phone.
        if (method == "POST" && (path.StartsWith("/api/phone/setup", StringComparison.Ordinal)
            || path == "/api/phone/forward/rotate"))
            request.Headers.TryAddWithoutValidation("X-Hoop-Phone", "1");
        request.Headers.TryAddWithoutValidation("Referer", Origin + "/");
        // Cookies are looked up for this exact URI, and the header is left off entirely when the
        // source yields nothing.
        var cookies = HoopCookieJar.Header(cookieSource(uri));
        if (cookies.Length > 0) request.Headers.TryAddWithoutValidation("Cookie", cookies);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.ToJsonString(BodyFormat)));
            request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        }

        return request;
    }

    /// <summary>
    /// Maps statuses in a fixed order: 2xx passes; 301–399, 401 and 403 count as authentication
    /// failures; 404 as incompatible; 429 as busy; everything else, including 300 and 1xx, as a
    /// plain rejection with the status.
    /// </summary>
    public static void Validate(HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;
        if (status is >= 200 and < 300) return;
        if (status is >= 301 and < 400 or 401 or 403)
            throw HoopConnectionException.Authentication(status);
        if (status == 404) throw HoopConnectionException.Incompatible(404);
        if (status == 429) throw HoopConnectionException.Busy();
        throw HoopConnectionException.Rejected(status);
    }

    // --- Transport -------------------------------------------------------

    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(35);
    /// <summary>
    /// Quiet period for StreamAsync: the deadline is pushed forward by this much after each line
    /// read.
    /// </summary>
    public static readonly TimeSpan StreamTimeout = TimeSpan.FromSeconds(90);
    static readonly JsonSerializerOptions BodyFormat = new()
    {
        // Only JSON-required escaping is applied.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// The two task-control routes that Request recognises when adding the task headers.
    /// </summary>
    static readonly string[] TaskPaths = [
        "/api/mind/tasks/stop", "/api/mind/tasks/takeover"
    ];

    /// Sends a request within a 35-second deadline that covers reading the whole
    /// response body — the standard timeout applies only to SendAsync/headers,
    /// and a connection that stalls mid-body must not hang forever.
    public async Task<byte[]> DataAsync(string path, string method = "GET", JsonObject? body = null,
        CancellationToken cancellation = default)
    {
        using var request = Request(path, method, body);
        // Fires on the caller's cancellation or after RequestTimeout, whichever comes first; the
        // catch filters below tell the two apart by checking the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(RequestTimeout);
        // ResponseContentRead buffers the whole body inside SendAsync, so the deadline covers
        // headers and body alike.
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead,
            deadline.Token, cancellation).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        // Some non-2xx responses carry a meaningful error code in their body;
        // read it so the typed rejections are kept instead of being reduced
        // to a generic failure by Validate.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
            or HttpStatusCode.NotFound or HttpStatusCode.Conflict
            or HttpStatusCode.UnprocessableEntity or HttpStatusCode.GatewayTimeout)
        {
            byte[] errorBytes;
            // Deadline expiry while reading becomes Offline; the caller's own cancellation
            // propagates as OperationCanceledException.
            try { errorBytes = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            { throw HoopConnectionException.Offline(); }
            // `err.host_*` codes are always kept. The 403 bad-password code
            // is kept too; every other 403 still goes to Validate()'s
            // authentication path.
            var code = ErrorCode(errorBytes);
            // 400, 409 and 422 are always rejected with the body's code, even a null one. 403, 404
            // and 504 keep a code only if it starts with err.host_, or for 403 if it is err.badpw;
            // otherwise they fall through to Validate, so a 404 without such a code becomes
            // Incompatible(404) and a 504 becomes Rejected(504).
            if (status is 400 or 409 or 422 || code?.StartsWith("err.host_", StringComparison.Ordinal) == true
                || (status == 403 && code == "err.badpw"))
                throw HoopConnectionException.Rejected(status, code);
        }
        Validate(response);
        // Reached only for 2xx, since Validate throws for everything else; the body is already
        // buffered, so this read is bounded by the same deadline.
        try { return await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw HoopConnectionException.Offline(); }
    }

    public async Task DownloadAsync(string path, string destination,
        CancellationToken cancellation = default)
    {
        using var request = Request(path);
        // No deadline here, only the caller's token, and ResponseHeadersRead lets the body stream
        // straight to disk instead of being buffered.
        using var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation, cancellation).ConfigureAwait(false);
        // Validated before any file is created, so an error response leaves the disk untouched.
        Validate(response);
        var temporary = destination + ".partial";
        // Both streams close before File.Move, which could not rename a file still held open;
        // destination is replaced only once the copy has finished.
        await using (var target = File.Create(temporary))
        await using (var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false))
            await source.CopyToAsync(target, cancellation).ConfigureAwait(false);
        File.Move(temporary, destination, overwrite: true);
    }

    /// Raw file body on the service's binary-upload route. No deadline applies
    /// beyond the caller's cancellation, so a large file on a slow link is not
    /// cut off. A raw body is sent as one stream: no base64 inflation, no JSON
    /// arrays.
    public async Task UploadFileAsync(string directory, string localFile,
        CancellationToken cancellation = default)
    {
        // Only the file name, not the local folder, is sent; both query values go through Query,
        // so any character other than a letter or digit is percent-encoded.
        using var request = Request("/api/mind/files/upload?dir=" + Query(directory)
            + "&name=" + Query(Path.GetFileName(localFile)), "POST");
        await using var source = File.OpenRead(localFile);
        request.Content = new StreamContent(source);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The caller's token serves as both deadline and cancellation, so no expiry is turned into
        // Offline and a cancellation always propagates unchanged.
        using var response = await SendAsync(request,
            HttpCompletionOption.ResponseContentRead, cancellation, cancellation).ConfigureAwait(false);
        Validate(response);
        // The reply must be a JSON object; anything else becomes Incompatible(0) through Decode.
        var body = Decode(await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false),
            JsonValueKind.Object);
        // Only an explicit false counts as failure; a missing "ok" passes.
        if (HoopJson.OptionalFlag(body, "ok") is false
            // An `error` in a 200 body is a rejection as well, and it
            // carries the actual reason.
            || HoopJson.Text(body, "error") is not null)
            throw HoopConnectionException.Rejected(409, HoopJson.Text(body, "error"));
    }

    /// Private Talk attachment. The server returns its SHA-256 and metadata,
    /// which are copied into the result.
    public async Task<JsonObject> UploadTalkFileAsync(string localFile,
        CancellationToken cancellation = default)
    {
        // FileInfo.Length throws for a missing file; the accepted range is 1 to 52,428,800 bytes,
        // which is 50 × 1024 × 1024.
        var local = new FileInfo(localFile);
        if (local.Length is < 1 or > 52_428_800)
            throw new ArgumentException("Talk 附件应在 1 字节至 50 MiB 之间。");
        using var request = Request("/api/hoop/file", "POST");
        // Header values must be ASCII, so the name is escaped; for example "a b.pdf" is sent as
        // "a%20b.pdf".
        request.Headers.TryAddWithoutValidation(
            "X-Hoop-Name", Uri.EscapeDataString(Path.GetFileName(localFile)));
        await using var source = File.OpenRead(localFile);
        request.Content = new StreamContent(source);
        // Chosen by the lower-cased extension, so ".JPG" maps to image/jpeg; unknown extensions
        // fall back to application/octet-stream.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(localFile).ToLowerInvariant() switch
            {
                ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp", ".wav" => "audio/wav",
                ".webm" => "audio/webm", ".mp3" => "audio/mpeg",
                ".mp4" => "video/mp4", ".pdf" => "application/pdf",
                _ => "application/octet-stream"
            });
        // A three-minute ceiling for sending the file and reading the reply; SendAsync reports its
        // expiry as Offline.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        using var response = await SendAsync(request,
            HttpCompletionOption.ResponseContentRead, timeout.Token, cancellation)
            .ConfigureAwait(false);
        Validate(response);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellation)
            .ConfigureAwait(false);
        // Decode enforces an object root; the clone is reparsed into a JsonNode tree so fields can
        // be copied out with DeepClone.
        var body = JsonNode.Parse(Decode(bytes, JsonValueKind.Object).GetRawText())!.AsObject();
        // An explicit ok=false here is treated as an incompatible response, not as a rejection
        // with a reason.
        if (body["ok"] is JsonValue ok && ok.TryGetValue<bool>(out var success) && !success)
            throw HoopConnectionException.Incompatible(0);
        // A missing sha256 falls back to "" and fails the check; the hash must be exactly 64
        // lower-case hex digits.
        if (!Regex.IsMatch(HoopWorkspaceApi.Text(body, "sha256", ""), "^[a-f0-9]{64}$"))
            throw HoopConnectionException.Incompatible(0);
        // Copy to an independent object: the resolved tree also contains an
        // `ok` discriminator that is meaningful only for this endpoint.
        return new JsonObject {
            ["sha256"] = body["sha256"]?.DeepClone(),
            ["name"] = body["name"]?.DeepClone(),
            ["mime"] = body["mime"]?.DeepClone(),
            ["bytes"] = body["bytes"]?.DeepClone()
        };
    }

    /// Bounded download. A declared length is checked before anything is
    /// written, and the streaming copy catches senders that omit or
    /// understate Content-Length.
    public async Task DownloadBoundedAsync(string path, string destination,
        long maximumBytes, CancellationToken cancellation = default)
    {
        // A limit below one byte could never admit any body.
        if (maximumBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        using var request = Request(path);
        using var response = await SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellation, cancellation).ConfigureAwait(false);
        Validate(response);
        // A declared Content-Length over the limit fails before any file is created.
        if (response.Content.Headers.ContentLength is { } length && length > maximumBytes)
            throw new ArgumentException("文件超过内置阅读器大小限制。");
        // Each attempt writes its own temporary file, so concurrent downloads
        // stay independent, and an unpublished attempt is cleaned up.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // CreateNew fails rather than overwrite if the name already exists, and FileShare.None
            // keeps other openers out while writing.
            await using (var target = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            await using (var source = await response.Content.ReadAsStreamAsync(cancellation)
                .ConfigureAwait(false))
            {
                // Reads in 64 KiB chunks, so memory use stays fixed whatever the file size.
                var buffer = new byte[64 * 1024];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Checked before writing, so the temporary file never exceeds the limit: with
                    // a 100-byte limit and chunks of 64 then 40, the total reaches 104 and the
                    // call throws before the second chunk is written.
                    if (total > maximumBytes)
                        throw new ArgumentException("文件超过内置阅读器大小限制。");
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                }
            }
            // Runs after both streams close; after a successful move the temporary name no longer
            // exists, so the finally block has nothing to delete.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// Bounded string preview of a remote file — at most 200,000 characters,
    /// streamed so a large file never resides whole in memory.
    public async Task<string> FilePreviewAsync(string path,
        CancellationToken cancellation = default)
    {
        // Same route as GetFileAsync, but the body is streamed and cut off instead of being
        // buffered whole.
        using var request = Request("/api/mind/files/get?path=" + Query(path));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One deadline covers the headers and every read of the body.
        deadline.CancelAfter(RequestTimeout);
        using var response = await SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, deadline.Token, cancellation).ConfigureAwait(false);
        Validate(response);
        // One slot more than is kept: filling the 200,001st slot is what shows the file is longer.
        // A 250,000-character file stops at 200,001 and gets the notice; a file of exactly 200,000
        // reads 0 next and gets none.
        var buffer = new char[200_001];
        var count = 0;
        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var reader = new StreamReader(source, Encoding.UTF8);
            while (count < buffer.Length)
            {
                var read = await reader.ReadAsync(buffer.AsMemory(count), deadline.Token).ConfigureAwait(false);
                // A zero read means the end of the body, which ends the loop before the buffer is
                // full.
                if (read == 0) break;
                count += read;
            }
        }
        // As in DataAsync, only the deadline's expiry is reported as Offline.
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw HoopConnectionException.Offline(); }
        return new string(buffer, 0, Math.Min(count, 200_000))
            + (count > 200_000 ? "\n…（预览截断，请下载完整文件）" : "");
    }

    /// <summary>
    /// Generic JSON call: DataAsync's deadline and error mapping, plus a check that the root is an
    /// object.
    /// </summary>
    public async Task<JsonElement> JsonAsync(string path, string method = "GET",
        JsonObject? body = null, CancellationToken cancellation = default)
    {
        return Decode(await DataAsync(path, method, body, cancellation).ConfigureAwait(false),
            JsonValueKind.Object);
    }

    /// <summary>
    /// GET only, and the root must be an array.
    /// </summary>
    public async Task<JsonElement> JsonArrayAsync(string path,
        CancellationToken cancellation = default)
    {
        return Decode(await DataAsync(path, "GET", null, cancellation).ConfigureAwait(false),
            JsonValueKind.Array);
    }

    /// Consumes a server-sent event stream. The deadline is renewed after
    /// every line, so an active stream may run indefinitely while a dead
    /// socket is given up after a quiet period.
    public async Task StreamAsync(string path, string method = "GET", JsonObject? body = null,
        Action? onAccepted = null, Action<JsonElement>? onEvent = null,
        CancellationToken cancellation = default)
    {
        using var request = Request(path, method, body);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The first window covers connecting, the headers and the first line.
        deadline.CancelAfter(StreamTimeout);
        using var response = await SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, deadline.Token, cancellation)
            .ConfigureAwait(false);
        Validate(response);
        // 204 means there is nothing to stream; the call returns without invoking onAccepted.
        if (response.StatusCode == HttpStatusCode.NoContent) return;
        // Any other media type is taken as an incompatible server; onAccepted runs only once the
        // stream is confirmed and before any event is delivered.
        if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
            throw HoopConnectionException.Incompatible(0);
        onAccepted?.Invoke();

        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync(deadline.Token).ConfigureAwait(false) is { } line)
            {
                // Each line restarts the quiet-period timer, so a busy stream never expires while
                // a silent one fails after 90 seconds.
                deadline.CancelAfter(StreamTimeout);
                // Lines that HoopSseReader.Frame yields no message for are skipped; the loop ends
                // normally when the server closes the stream.
                if (HoopSseReader.Frame(line) is { } message)
                    onEvent?.Invoke(message);
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw HoopConnectionException.Offline();
        }
    }

    // --- Typed endpoints reusing the generic transport -------------------

    public async Task<HoopAuthState> AuthStateAsync(CancellationToken cancellation = default) =>
        HoopAuthState.FromJson(await JsonAsync("/auth/state", cancellation: cancellation).ConfigureAwait(false));

    /// The server's change-password route accepts only a form and answers with
    /// a redirect, so it does not share the JSON endpoint helpers. The body is
    /// never read.
    public async Task<HoopLoginOutcome> ChangePasswordAsync(string current, string next,
        string confirmation, CancellationToken cancellation = default)
    {
        // The new password is at most 1024 UTF-16 units but is counted in Unicode scalar values
        // for its minimum of 10, so a character outside the BMP counts once; it must also differ
        // from the current one and match the confirmation.
        if (current.Length is < 1 or > 1024 || next.Length > 1024
            || next.EnumerateRunes().Count() is < 10 || next == current
            || next != confirmation)
            throw new ArgumentException("请填写当前密码和两次一致的新密码。新密码至少10字，且应与当前密码不同。");

        using var request = Request("/change-password", "POST");
        // Form fields in the order the route takes them; "rd" names the page to redirect to on
        // success.
        var fields = new (string Name, string Value)[] {
            ("current", current), ("new", next), ("confirm", confirmation), ("rd", "/auth/state")
        };
        request.Content = new StringContent(string.Join("&", fields.Select(
            v => Uri.EscapeDataString(v.Name) + "=" + Uri.EscapeDataString(v.Value))),
            Encoding.UTF8, "application/x-www-form-urlencoded");
        request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(RequestTimeout);
        using var response = await SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, deadline.Token, cancellation)
            .ConfigureAwait(false);
        // A 3xx is the expected answer here, so only 400 and above go to Validate; Validate would
        // otherwise turn the redirect into an authentication failure.
        if ((int)response.StatusCode >= 400) Validate(response);

        var location = response.Headers.Location;
        IEnumerable<string> setCookies = response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values : [];
        // HoopLogin.Outcome judges success from the status, the Location and the Set-Cookie
        // values, with the request URI and the current UTC time as context.
        var outcome = HoopLogin.Outcome(
            (int)response.StatusCode, location, setCookies, request.RequestUri!, DateTimeOffset.UtcNow);
        if (outcome.Result == HoopLoginResult.Success) return outcome;

        // A relative Location is resolved against the request URI before its origin and path are
        // compared.
        var destination = location is null ? null
            : location.IsAbsoluteUri ? location : new Uri(request.RequestUri!, location);
        // A redirect back to this same origin's change-password page means the change was refused;
        // e=1 is reported with the same err.badpw code that DataAsync keeps for a 403.
        if (destination?.GetLeftPart(UriPartial.Authority) == Origin
            && destination.AbsolutePath == "/change-password")
        {
            if (HttpUtility.ParseQueryString(destination.Query)["e"] == "1")
                throw HoopConnectionException.Rejected(400, "err.badpw");
            // Any other rejection of the new password: give actionable local
            // guidance without claiming which rule failed.
            throw new ArgumentException("新密码没有通过校验，请核对长度、两次输入以及是否与原密码不同。");
        }
        // Neither success nor a recognised refusal: the password may or may not have changed, so a
        // distinct code is raised.
        throw HoopConnectionException.Rejected(502, "err.password_change_uncertain");
    }

    public async Task<HoopIdentity> IdentityAsync(CancellationToken cancellation = default) =>
        HoopIdentity.FromJson(await JsonAsync("/api/mind/identity", cancellation: cancellation).ConfigureAwait(false));

    public async Task<HoopConversationList> ConversationsAsync(CancellationToken cancellation = default) =>
        HoopConversationList.FromJson(await JsonAsync("/api/mind/conversations", cancellation: cancellation)
            .ConfigureAwait(false));

    /// Creates a conversation. `beside` lists the conversations already open,
    /// none of which may be returned as the new one; `activate` false asks the
    /// server not to switch to it.
    public async Task<HoopConversation> CreateConversationAsync(
        CancellationToken cancellation = default,
        IEnumerable<string>? beside = null,
        bool activate = true)
    {
        // Duplicates are removed before the limits apply: at most 128 ids, each 1–40 characters of
        // letters, digits, '_' or '-'.
        string[] open = beside?.Distinct(StringComparer.Ordinal).ToArray() ?? [];
        if (open.Length > 128 || open.Any(id => !Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,40}$")))
            throw new ArgumentException("已打开的对话标识无效或过多。");
        // The default call posts no body at all; an empty beside list still sends {"beside":[]},
        // and activate false adds "activate": false.
        var body = beside == null && activate ? null : new JsonObject();
        if (body != null && beside != null)
            body["beside"] = new JsonArray(open.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray());
        if (body != null && !activate) body["activate"] = false;
        // Refuse an oversized body locally rather than sending a request the
        // server would reject with a generic 400.
        if (body != null && Encoding.UTF8.GetByteCount(body.ToJsonString()) > 4096)
            throw new ArgumentException("已打开的对话超过服务端请求限制。");
        var conversation = HoopConversation.FromJson(
            await JsonAsync("/api/mind/conversations", "POST", body,
            cancellation: cancellation).ConfigureAwait(false));
        // An empty id is treated as an incompatible reply.
        if (conversation.Id.Length == 0) throw HoopConnectionException.Incompatible(0);
        // The server handed back a conversation the caller already has open, so it is refused with
        // a 409 code instead of being returned.
        if (open.Contains(conversation.Id, StringComparer.Ordinal))
            throw HoopConnectionException.Rejected(409, "err.conversation_reused");
        // A newly created conversation is always empty; mark it explicitly.
        return conversation with { Empty = true };
    }

    public Task SetConversationRunnerAsync(string id, string runner,
        CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/conversations/" + Query(id), "PATCH", new JsonObject { ["runner"] = runner }, cancellation: cancellation);

    public Task RenameConversationAsync(string id, string title,
        CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/conversations/" + Query(id), "PATCH",
            new JsonObject { ["title"] = title }, cancellation: cancellation);

    public Task MarkConversationAsync(string id, bool? pinned = null,
        bool? archived = null, CancellationToken cancellation = default)
    {
        var metadata = new JsonObject();
        if (pinned is { } isPinned) metadata["pinned"] = isPinned;
        if (archived is { } isArchived) metadata["archived"] = isArchived;
        // At least one of pinned or archived must be given, otherwise there is nothing to send.
        if (metadata.Count == 0) throw new ArgumentException("请选择置顶或归档操作。");
        return JsonAsync("/api/mind/conversations/" + Query(id), "PATCH",
            metadata, cancellation: cancellation);
    }

    public Task DeleteConversationAsync(string id,
        CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/conversations/" + Query(id), "DELETE", cancellation: cancellation);

    public async Task<HoopHistory> HistoryAsync(string conversation, double? before = null,
        CancellationToken cancellation = default)
    {
        // Without `before` the service returns the latest `n` turns.
        var path = "/api/mind/history?n=100&conv=" + Query(conversation)
            + (before is { } cursor ? "&before=" + cursor.ToString("R", CultureInfo.InvariantCulture) : null);
        return HoopHistory.FromJson(await JsonAsync(path, cancellation: cancellation).ConfigureAwait(false));
    }

    public async Task<HoopModels> ModelsAsync(CancellationToken cancellation = default) =>
        HoopModels.FromJson(await JsonAsync("/api/mind/models", cancellation: cancellation).ConfigureAwait(false));

    /// Reads the shared Composer setting from the service's Mind config and
    /// refreshes the UI preferences from the same response.
    public async Task<HoopSharedComposer> ComposerAsync(CancellationToken cancellation = default)
    {
        var config = await JsonAsync("/api/mind/config", cancellation: cancellation).ConfigureAwait(false);
        // Updated before returning, as a side effect of every successful call.
        UiPreferences = HoopUiPreferences.FromConfig(config);
        return HoopSharedComposer.FromConfig(config);
    }

    /// Partial PUT: only the fields present in `patch` are sent under
    /// `composer`; the host setting is never shared from here.
    public Task SaveComposerAsync(JsonObject patch, CancellationToken cancellation = default)
    {
        if (patch.ContainsKey("host"))
            throw new ArgumentException("host is not shared from Windows", nameof(patch));
        return JsonAsync("/api/mind/config", "PUT",
            new JsonObject { ["composer"] = patch }, cancellation: cancellation);
    }

    /// Per-conversation model/effort override; both values are always sent.
    public Task SetConversationModelAsync(string id, string model, string effort,
        CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/conversations/" + Query(id), "PATCH",
            new JsonObject { ["model"] = model, ["effort"] = effort }, cancellation: cancellation);

    public async Task<IReadOnlyList<HoopRunner>> RunnersAsync(
        CancellationToken cancellation = default) =>
        (await JsonArrayAsync("/api/mind/code/runners", cancellation).ConfigureAwait(false))
            .EnumerateArray().Select(HoopRunner.FromJson).ToList();

    public async Task<IReadOnlyList<JsonElement>> TasksAsync(CancellationToken cancellation = default)
    {
        var body = await JsonAsync("/api/mind/tasks", cancellation: cancellation).ConfigureAwait(false);
        // Entries from "records" come first, followed by those from "tasks".
        return [.. HoopJson.Array(body, "records"), .. HoopJson.Array(body, "tasks")];
    }

    /// <summary>
    /// Only "stop" and "takeover" are sent; any other action fails before a request is made. The
    /// result is true unless the reply says ok=false, and Request adds the task headers for these
    /// two routes.
    /// </summary>
    public async Task<bool> ControlTaskAsync(string id, string action,
        CancellationToken cancellation = default) =>
        action is "stop" or "takeover"
            ? HoopJson.OptionalFlag(
                await JsonAsync("/api/mind/tasks/" + action, "POST", new JsonObject { ["id"] = id },
                    cancellation: cancellation).ConfigureAwait(false), "ok") is not false
            : throw HoopConnectionException.Address();

    public Task ChatAsync(string conversation, string text, IEnumerable<string> images,
        string effort, string? model,
        Action? onAccepted = null, Action<JsonElement>? onEvent = null,
        CancellationToken cancellation = default,
        string runner = "hoop")
    {
        var body = new JsonObject
        {
            ["conv"] = conversation,
            ["text"] = text,
            ["images"] = new JsonArray(images.Select(image => (JsonNode)JsonValue.Create(image)!).ToArray()),
            ["effort"] = effort
        };
        // The model goes only to the hoop runner and only when non-empty; the runner name is
        // always sent.
        if (!string.IsNullOrEmpty(model) && runner == "hoop") body["model"] = model;
        body["runner"] = runner;
        return StreamAsync("/api/mind/chat", "POST", body, onAccepted, onEvent, cancellation);
    }

    public Task ChatStreamAsync(string conversation, Action<JsonElement>? onEvent = null,
        Action? onAccepted = null, CancellationToken cancellation = default) =>
        StreamAsync("/api/mind/chat/stream?conv=" + Query(conversation), "GET", onAccepted: onAccepted, onEvent: onEvent,
            cancellation: cancellation);

    public Task StopChatAsync(string conversation, CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/chat/stop", "POST", new JsonObject { ["conv"] = conversation }, cancellation: cancellation);

    /// `images` are relative per-room attachment references; an empty list
    /// is a plain start. `effort` is one of `fast`/`standard`/`deep` for
    /// every runner.
    public async Task<(string? promptId, string? state)> StartCodeAsync(
        string conversation, string prompt, string workspacePath,
        string? host = null, string? agency = null, string? promptId = null,
        string runner = "hoop", CancellationToken cancellation = default,
        IReadOnlyList<string>? images = null, string? effort = null, string? model = null)
    {
        // A null effort is allowed and simply leaves the field out of the body.
        if (effort is not (null or "fast" or "standard" or "deep"))
            throw new ArgumentException("思考程度无效。", nameof(effort));
        var body = new JsonObject
        {
            ["conv"] = conversation, ["prompt"] = prompt, ["cwd"] = workspacePath, ["runner"] = runner
        };
        if (host is not null) body["host"] = host;
        if (agency is not null) body["agency"] = agency;
        if (promptId is not null) body["promptId"] = promptId;
        if (effort is not null) body["effort"] = effort;
        // Only the Hoop runner is given a model selection.
        if (runner == "hoop" && !string.IsNullOrWhiteSpace(model))
            body["model"] = model;
        // Image references are converted by HoopPromptImages.References, and the images key is
        // sent only if that yields at least one.
        var attachments = HoopPromptImages.References(images);
        if (attachments.Length > 0)
            body["images"] = new JsonArray(attachments.Select(
                path => (JsonNode)JsonValue.Create(path)!).ToArray());
        // Returns the prompt's id and state, or two nulls when the reply has no prompt object.
        var promptReply = HoopJson.Object(await JsonAsync("/api/mind/code/start", "POST", body, cancellation: cancellation).ConfigureAwait(false), "prompt");
        return promptReply is { } value
            ? (HoopJson.Text(value, "id"), HoopJson.Text(value, "state"))
            : (null, null);
    }

    public async Task<JsonElement?> HostsAsync(CancellationToken cancellation = default)
    {
        try { return await JsonAsync("/api/mind/hosts", cancellation: cancellation).ConfigureAwait(false); }
        // Older compatible servers lack the route. Authentication and
        // transport failures remain actionable rather than disappearing.
        catch (HoopConnectionException exception) when (exception.Status == 404) { return null; }
    }

    public Task CodeStreamAsync(string conversation, Action<JsonElement>? onEvent = null,
        Action? onAccepted = null, CancellationToken cancellation = default) =>
        StreamAsync("/api/mind/code/stream?conv=" + Query(conversation), "GET", onAccepted: onAccepted, onEvent: onEvent,
            cancellation: cancellation);

    public async Task<bool> StopCodeAsync(string conversation,
        CancellationToken cancellation = default) =>
        HoopJson.Flag(await JsonAsync("/api/mind/code/stop", "POST",
            new JsonObject { ["conv"] = conversation }, cancellation: cancellation).ConfigureAwait(false), "verified");

    public Task AnswerCodeAsync(string conversation, string itemId, string text,
        CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/code/answer", "POST",
            new JsonObject { ["conv"] = conversation, ["itemId"] = itemId, ["text"] = text }, cancellation: cancellation);

    public Task ApproveAsync(string conversation, string itemId, string decision,
        CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/code/approve", "POST",
            new JsonObject { ["conv"] = conversation, ["itemId"] = itemId, ["decision"] = decision },
            cancellation: cancellation);

    /// <summary>
    /// The bytes travel base64-encoded inside JSON, about a third larger, and the whole exchange
    /// must fit DataAsync's 35-second deadline, unlike UploadFileAsync.
    /// </summary>
    public async Task<HoopUploadResult> UploadAsync(string name, byte[] data,
        CancellationToken cancellation = default) =>
        HoopUploadResult.FromJson(await JsonAsync("/api/mind/upload", "POST",
            new JsonObject { ["name"] = name, ["data"] = Convert.ToBase64String(data) },
            cancellation: cancellation).ConfigureAwait(false));

    public Task PutFileAsync(string dir, string name, byte[] data,
        CancellationToken cancellation = default) =>
        JsonAsync("/api/mind/files/put", "POST",
            new JsonObject { ["dir"] = dir, ["name"] = name, ["data"] = Convert.ToBase64String(data) },
            cancellation: cancellation);

    /// <summary>
    /// The whole file is held in memory and must arrive within DataAsync's deadline.
    /// </summary>
    public Task<byte[]> GetFileAsync(string path, CancellationToken cancellation = default) =>
        DataAsync("/api/mind/files/get?path=" + Query(path), cancellation: cancellation);

    /// A successful listing always carries `entries`, so its absence is an
    /// incompatible response rather than an empty directory.
    public async Task<IReadOnlyList<HoopFileEntry>> ListFilesAsync(string dir,
        CancellationToken cancellation = default)
    {
        var body = await JsonAsync("/api/mind/files/list?dir=" + Query(dir), cancellation: cancellation).ConfigureAwait(false);
        if (!HoopJson.Present(body, "entries")) throw HoopConnectionException.Incompatible(0);
        return [.. HoopJson.Array(body, "entries").Select(HoopFileEntry.FromJson)];
    }

    public async Task<HoopVpnSubscription> VpnSubscriptionAsync(
        CancellationToken cancellation = default)
    {
        // The default descriptor path is used unless whoami reports a member principal.
        var path = "/vpn-sub.json";
        try
        {
            var who = await JsonAsync("/api/mind/whoami", cancellation: cancellation).ConfigureAwait(false);
            if (HoopJson.Text(who, "principal") == "member")
                path = "/api/mind/vpn/sub";
        }
        catch (HoopConnectionException exception)
            when (exception.Kind is not (HoopConnectionErrorKind.Offline
                or HoopConnectionErrorKind.Authentication)) { }
        return HoopVpnSubscription.FromJson(
            await JsonAsync(path, cancellation: cancellation).ConfigureAwait(false));
    }

    /// Fetches the sing-box profile named by the subscription descriptor.
    public async Task<string> VpnProfileAsync(CancellationToken cancellation = default)
    {
        var subscription = await VpnSubscriptionAsync(cancellation).ConfigureAwait(false);
        if (VpnProfilePath(subscription) is not { } path)
            throw HoopConnectionException.Incompatible(0);
        var bytes = await DataAsync(path, "GET", null, cancellation).ConfigureAwait(false);
        // An empty or oversized body is not accepted as a profile.
        if (bytes.Length == 0 || bytes.Length > 2_000_000)
            throw HoopConnectionException.Incompatible(0);
        // HoopVpnImport.Validate produces the returned profile text from the fetched bytes.
        return HoopVpnImport.Validate(bytes);
    }

    /// Keeps only a profile URL on the exact paired host with an opaque
    /// `/vpn/sub/…/singbox.json` path: no other destination, userinfo, query
    /// or fragment.
    public string? VpnProfilePath(HoopVpnSubscription subscription)
    {
        // An unusable subscription, or a URL that does not parse as absolute, yields no path.
        if (!subscription.Usable
            || !Uri.TryCreate(subscription.SingboxUrl, UriKind.Absolute, out var uri)) return null;
        return uri.Scheme == "https" && uri.UserInfo.Length == 0
            && string.Equals(uri.Host, Address.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == Address.EffectivePort
            && uri.Query.Length == 0 && uri.Fragment.Length == 0
            && uri.AbsolutePath.StartsWith("/vpn/sub/", StringComparison.Ordinal)
            && uri.AbsolutePath.EndsWith("/singbox.json", StringComparison.Ordinal)
            ? uri.PathAndQuery
            : null;
    }

    // --- Infrastructure --------------------------------------------------

    public void Dispose() => client.Dispose();

    /// Extracts the machine error code from a non-2xx body. Null for any body
    /// that is not a JSON object.
    static string? ErrorCode(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Only a JSON object root is searched for "error"; an array or scalar yields null,
            // like unparsable text.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? HoopJson.Text(document.RootElement, "error") : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The deadline token goes to HttpClient; the caller's token is used only to tell whether a
    /// cancellation came from the caller or from the deadline.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        HttpCompletionOption completion,
        CancellationToken deadline,
        CancellationToken cancellation)
    {
        try
        {
            return await client.SendAsync(request, completion, deadline).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // A cancellation the caller did not request can only be the deadline, so it is
            // reported as Offline.
            throw HoopConnectionException.Offline();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A caller's cancellation is never classified and propagates unchanged; every other
            // failure is mapped by HoopConnectionException.Classify.
            throw HoopConnectionException.Classify(exception);
        }
    }

    static JsonElement Decode(byte[] bytes, JsonValueKind expected)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            // The Incompatible exception thrown here is not a JsonException, so the catch below
            // does not intercept it.
            if (document.RootElement.ValueKind != expected)
                throw HoopConnectionException.Incompatible(0);
            // Clone detaches the element from the document, which is disposed when the using scope
            // ends.
            return document.RootElement.Clone();
        }
        catch (JsonException) { throw HoopConnectionException.Incompatible(0); }
    }

    /// <summary>
    /// Yields only a JSON string value; a missing property, a number or a JSON null all give null.
    /// </summary>
    static string? Text(JsonObject? body, string name) =>
        body?.TryGetPropertyValue(name, out var value) == true
        && value is JsonValue scalar
        && scalar.TryGetValue<string>(out var result)
            ? result
            : null;
}
