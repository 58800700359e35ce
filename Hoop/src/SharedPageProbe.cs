/*
 * Runs a headless, off-screen WebView2 browser that loads pages named by newline-separated JSON
 * requests read from standard input. For each request it prints one JSON line to standard output
 * with the evaluation result, the element geometry and the screenshot file names. Run hosts a WPF
 * dispatcher and drives RunAsync on it under a 180-second limit. RunAsync uses the first request
 * to pick the browser profile, then validates, navigates, evaluates and captures each request in
 * turn. The page may only load resources from the current request's origin. Shell messages from
 * the page go to SharedPageShell, and replies are sent back as DOM events.
 */
using HoopCore;
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace Hoop;

public static class SharedPageProbe
{
    /// <summary>
    /// Names the step in progress so a failure report can say where it stopped. It is
    /// thread-static, so the catch in Run only sees what was written on the dispatcher thread.
    /// Awaits inside the dispatcher callback resume on that thread through WPF's synchronization
    /// context.
    /// </summary>
    [ThreadStatic] private static string? CurrentPhase;

    /// <summary>
    /// Returns the process exit code: 0 only when every request completed, 1 on any failure or
    /// timeout.
    /// </summary>
    public static int Run(string outputDirectory)
    {
        var app = new App
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown
        };
        var exit = 1;
        // The callback only runs once app.Run starts pumping the dispatcher. It stops that loop
        // itself in the finally block.
        app.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                CurrentPhase = "start";
                var work = RunAsync(outputDirectory);
                // Races the work against a 180-second delay. If the delay wins, the timeout is
                // reported and the work is abandoned rather than cancelled.
                if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(180))) != work)
                    throw new TimeoutException("probe exceeded 180 seconds");
                await work;
                exit = 0;
            }
            catch (Exception error)
            {
                // Unwraps an aggregate to its first inner exception so the report shows the real
                // failure type and HRESULT.
                var root = error is AggregateException aggregate
                    ? aggregate.Flatten().InnerExceptions.FirstOrDefault() ?? error
                    : error;
                Console.Error.WriteLine(
                    $"shared-page-probe failed: phase={CurrentPhase ?? "unknown"} type={root.GetType().FullName} hresult=0x{root.HResult:X8} message={root.Message}");
                Console.Error.WriteLine(root.StackTrace);
            }
            finally
            {
                app.Shutdown();
            }
        });
        app.Run();
        // Holds 0 only if the callback reached the end of the try before Shutdown made app.Run
        // return.
        return exit;
    }

    private static async Task RunAsync(string outputDirectory)
    {
        CurrentPhase = "read-input";
        Directory.CreateDirectory(outputDirectory);
        // Standard input is read to the end before anything else runs. The writer must close the
        // stream before the first request is processed.
        var input = await Console.In.ReadToEndAsync();
        // Only the first non-empty line is parsed here. Its profileId and cleanupProfileId apply
        // to the whole run, and the same line is parsed again and processed in the loop below.
        var first = input.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(Parse)
            .FirstOrDefault() ?? throw new InvalidDataException("probe request");
        // A cleanup request deletes a named profile folder, prints one result line and ends the
        // run, ignoring any later lines.
        if (first.CleanupProfileId is { } cleanupId)
        {
            ValidateProfile(cleanupId);
            var cleanupPath = Path.Combine(Path.GetTempPath(), "hoop-shared-page-probe-" + cleanupId);
            if (Directory.Exists(cleanupPath))
                Directory.Delete(cleanupPath, recursive: true);
            Console.WriteLine(JsonSerializer.Serialize(new { id = first.Id, ok = true, cleanup = new { profileId = cleanupId } }));
            return;
        }
        if (first.ProfileId is not null)
            ValidateProfile(first.ProfileId);
        // Rejects the first request when either dimension is outside 320..4096. A missing viewport
        // passes and falls back to 1020 by 768.
        if (first.Viewport is { Width: < 320 or > 4096, Height: < 320 or > 4096 } or
            { Width: < 320 or > 4096 } or
            { Height: < 320 or > 4096 })
            throw new InvalidDataException("viewport must be 320..4096");
        CurrentPhase = "create-profile";
        // A named profile reuses a folder under the temp directory across runs. Without one, a
        // 32-hex-digit GUID makes a throwaway folder that the finally block deletes.
        var profilePath = Path.Combine(
            Path.GetTempPath(),
            "hoop-shared-page-probe-" + (first.ProfileId ?? Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(profilePath);
        var width = first.Viewport?.Width ?? 1020.0;
        var height = first.Viewport?.Height ?? 768.0;
        // The window sits far off screen, is never activated and stays out of the taskbar, so it
        // never shows to the user.
        var host = new Window
        {
            Width = width,
            Height = height,
            Left = -10_000,
            Top = -10_000,
            ShowActivated = false,
            ShowInTaskbar = false
        };
        var web = new WebView2 { Width = width, Height = height };
        host.Content = web;
        host.Show();
        // Forces a layout pass so the control already has the requested size before the browser
        // core is attached to it.
        web.Measure(new Size(width, height));
        web.Arrange(new Rect(0, 0, width, height));
        host.UpdateLayout();
        web.UpdateLayout();
        string? origin = null;
        SharedClientDeviceInfo? clientDevice = null;
        try
        {
            CurrentPhase = "create-webview-environment";
            // Each browser startup step has its own 15-second limit, which surfaces as a
            // TimeoutException tagged with the current phase.
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: profilePath).WaitAsync(TimeSpan.FromSeconds(15));
            CurrentPhase = "ensure-webview";
            await web.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(15));
            var core = web.CoreWebView2;
            // Fixes the page's CSS viewport to the window size at a device scale factor of 2.
            await core.CallDevToolsProtocolMethodAsync(
                "Emulation.setDeviceMetricsOverride",
                JsonSerializer.Serialize(new
                {
                    width,
                    height,
                    deviceScaleFactor = 2,
                    mobile = false
                }));
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            // Intercepts every request of every resource type. Anything not under the current
            // origin gets an empty 403 reply, and while origin is still null everything is
            // blocked.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (origin is null ||
                    !e.Request.Uri.StartsWith(origin + "/", StringComparison.Ordinal))
                    e.Response = core.Environment.CreateWebResourceResponse(
                        null, 403, "blocked", "content-type: text/plain");
            };
            core.WebMessageReceived += async (_, e) =>
            {
                // Messages from frames or pages outside the current origin are dropped silently.
                // Origin is captured by reference, so it follows each new request.
                if (origin is null ||
                    !e.Source.StartsWith(origin + "/", StringComparison.Ordinal))
                    return;
                // Messages longer than 32768 UTF-16 characters, or ones the protocol parser
                // rejects, get no reply.
                if (e.WebMessageAsJson.Length <= 32768 &&
                    HoopShellProtocol.TryParse(e.WebMessageAsJson, out var request) &&
                    request is not null)
                {
                    // The window and session capabilities are stubbed here: the window state reports
                    // every OS feature false, window actions and theme changes do nothing, and logout
                    // is always confirmed. ClientDevice is read through a lambda, so each message
                    // sees the value set for the current request.
                    var response = await SharedPageShell.DispatchAsync(request, new(
                        origin,
                        Online: true,
                        WindowState: () => new
                        {
                            autostart = false,
                            notifications = false,
                            deepLinks = false,
                            tray = false
                        },
                        WindowAction: static (_, _) => { },
                        Logout: static () => Task.FromResult(true),
                        Theme: _ => { },
                        ClientDevice: () => clientDevice));
                    var json = JsonSerializer.Serialize(response);
                    // The serialized response is pasted in as a JavaScript object literal and
                    // delivered as a hoop-shell-message event. The script call is not awaited.
                    _ = core.ExecuteScriptAsync(
                        $"window.dispatchEvent(new CustomEvent('hoop-shell-message', {{ detail: {json} }}));");
                }
            };
            // Ids of the scripts injected for the previous request, kept so they can be removed
            // before the next navigation.
            string? initialScriptId = null;
            string? bootstrapId = null;
            // Every line, the first included, becomes one request, handled strictly in order. The
            // first request that throws ends the whole run, but lines already printed stay
            // printed.
            using var requests = input
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(Parse)
                .GetEnumerator();
            while (requests.MoveNext())
            {
                var request = requests.Current;
                CurrentPhase = "validate-request-url";
                // Accepts only absolute http or https URLs with no user info and no fragment. HTTP
                // must target a loopback host, and HTTPS must target shared.example in any letter
                // case.
                if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var target) ||
                    target.UserInfo.Length > 0 || target.Fragment.Length > 0 ||
                    target.Scheme is not ("https" or "http") ||
                    target.Scheme == "http" && !IsLoopback(target) ||
                    target.Scheme == "https" &&
                    !target.Host.Equals(
                        "shared.example",
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "probe URL must be HTTPS shared.example or loopback HTTP");
                // HTTPS pages require the first request to name a persistent profile.
                // Whitespace-only ids fail this check.
                if (target.Scheme == "https" && string.IsNullOrWhiteSpace(first.ProfileId))
                    throw new InvalidDataException("HTTPS probe requires profileId");
                // The cookie must be decimal digits, a dot, then exactly 64 lowercase hex
                // characters.
                if (request.SessionCookie is not null &&
                    !Regex.IsMatch(request.SessionCookie, "^[0-9]+\\.[0-9a-f]{64}$",
                        RegexOptions.CultureInvariant))
                    throw new InvalidDataException("invalid sessionCookie");
                origin = target.GetLeftPart(UriPartial.Authority);
                // The real client identity is only read for HTTPS. Loopback pages get none unless
                // the request supplies a fixture.
                clientDevice = target.Scheme == "https"
                    ? SharedClientDevice.Read(LocalHost.Home)
                    : null;
                if (request.FixtureClientDevice is { } fixtureDevice)
                {
                    // A fixture identity is only allowed on loopback HTTP and only with platform
                    // windows.
                    if (target.Scheme != "http" || !IsLoopback(target) ||
                        fixtureDevice.Platform != "windows")
                        throw new InvalidDataException("fixture client identity is loopback-only");
                    // Only hostId and the remote-control flag are put into the JSON handed to
                    // SharedClientDevice.Parse. Platform is checked above but not forwarded.
                    clientDevice = SharedClientDevice.Parse(JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        hostId = fixtureDevice.HostId,
                        remote = new
                        {
                            enabled = fixtureDevice.ControlEnabled
                        }
                    }));
                }
                if (request.SessionCookie is { } sessionValue)
                {
                    CurrentPhase = "set-session-cookie";
                    var cookie = core.CookieManager.CreateCookie(
                        "gram_session", sessionValue, target.Host, "/");
                    // The digits before the dot are read as Unix seconds. NumberStyles.None allows
                    // no sign or spaces, and a value too large for a long fails the parse.
                    if (!long.TryParse(sessionValue.AsSpan(0, sessionValue.IndexOf('.')),
                            NumberStyles.None, CultureInfo.InvariantCulture, out var sessionExpiryUnix))
                        throw new InvalidDataException("invalid sessionCookie expiry");
                    var sessionExpiry = DateTimeOffset.FromUnixTimeSeconds(sessionExpiryUnix);
                    var now = DateTimeOffset.UtcNow;
                    // The expiry must lie in the future and no more than 30 days ahead. The cookie
                    // is then given that expiry and marked Secure and HttpOnly.
                    if (sessionExpiry <= now || sessionExpiry > now.AddDays(30))
                        throw new InvalidDataException("sessionCookie expiry is not reasonable");
                    cookie.Expires = sessionExpiry.UtcDateTime;
                    cookie.IsSecure = true;
                    cookie.IsHttpOnly = true;
                    core.CookieManager.AddOrUpdateCookie(cookie);
                }
                CurrentPhase = "install-page-scripts";
                // Scripts from the previous request are removed first, so injected scripts never
                // build up across navigations.
                if (initialScriptId is not null)
                {
                    core.RemoveScriptToExecuteOnDocumentCreated(initialScriptId);
                    initialScriptId = null;
                }
                if (bootstrapId is not null)
                {
                    core.RemoveScriptToExecuteOnDocumentCreated(bootstrapId);
                    bootstrapId = null;
                }
                if (request.InitialScript is { } initialScript)
                {
                    // The limit counts UTF-8 bytes, 512 × 1024 = 524288, not characters.
                    if (Encoding.UTF8.GetByteCount(initialScript) > 512 * 1024)
                        throw new InvalidDataException("initialScript exceeds 512 KiB");
                    initialScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(initialScript);
                }
                // The bootstrap script is re-registered for every request because it embeds the
                // current origin and client identity.
                bootstrapId = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    SharedPageShell.Bootstrap(origin, Program.Version(), clientDevice));
                if (request.Viewport is { } resizeViewport)
                {
                    // Resizing lasts beyond this request: later requests without a viewport keep
                    // this size. The device-metrics override is reapplied to match.
                    if (resizeViewport.Width is < 320 or > 4096 ||
                        resizeViewport.Height is < 320 or > 4096)
                        throw new InvalidDataException("viewport must be 320..4096");
                    host.Width = resizeViewport.Width;
                    host.Height = resizeViewport.Height;
                    web.Width = resizeViewport.Width;
                    web.Height = resizeViewport.Height;
                    web.Measure(new Size(resizeViewport.Width, resizeViewport.Height));
                    web.Arrange(new Rect(0, 0, resizeViewport.Width, resizeViewport.Height));
                    host.UpdateLayout();
                    web.UpdateLayout();
                    await core.CallDevToolsProtocolMethodAsync(
                        "Emulation.setDeviceMetricsOverride",
                        JsonSerializer.Serialize(new
                        {
                            width = resizeViewport.Width,
                            height = resizeViewport.Height,
                            deviceScaleFactor = 2,
                            mobile = false
                        }));
                }
                CurrentPhase = "navigate";
                // RunContinuationsAsynchronously keeps the awaiting code from running inside the
                // browser's event callback.
                var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationCompleted = (_, e) =>
                {
                    if (e.IsSuccess) loaded.TrySetResult();
                    else loaded.TrySetException(new InvalidOperationException("navigation failed"));
                };
                core.NavigationCompleted += navigationCompleted;
                try
                {
                    core.Navigate(request.Url);
                    await loaded.Task.WaitAsync(TimeSpan.FromSeconds(15));
                }
                finally
                {
                    // Detaching the handler keeps a later navigation from completing this
                    // request's finished task source.
                    core.NavigationCompleted -= navigationCompleted;
                }
                CurrentPhase = "evaluate-page";
                // A blank eval is skipped and reported as null. Otherwise evaluation gets 20
                // seconds after the page has loaded.
                JsonElement? evalResult = string.IsNullOrWhiteSpace(request.Eval)
                    ? null
                    : await EvaluateAsync(core, request.Eval).WaitAsync(TimeSpan.FromSeconds(20));
                // The wait is checked only after evaluation has run. Null or 0 means no pause, and
                // the largest allowed pause of 120000 ms still counts against the 180-second
                // overall limit.
                if (request.PostEvalWaitMs is < 0 or > 120_000)
                    throw new InvalidDataException("postEvalWaitMs must be 0..120000");
                if (request.PostEvalWaitMs is > 0)
                {
                    CurrentPhase = "post-eval-wait";
                    await Task.Delay(request.PostEvalWaitMs.Value);
                }
                CurrentPhase = "capture-page";
                // Collects the body rectangle and every element's tag and rectangle. The script
                // returns them as one JSON string.
                var geometry = await EvaluateAsync(core,
                    "JSON.stringify({body:document.body.getBoundingClientRect().toJSON()," +
                    "elements:[...document.querySelectorAll('*')].map(e=>({tag:e.tagName," +
                    "rect:e.getBoundingClientRect().toJSON()}))})");
                // A string result holds the JSON text to parse. Any other kind is used as raw
                // JSON.
                var geometryJson = geometry.ValueKind == JsonValueKind.String
                    ? geometry.GetString()!
                    : geometry.GetRawText();
                var dom = JsonNode.Parse(geometryJson);
                var path = Path.Combine(outputDirectory, "shared-page-" + Guid.NewGuid().ToString("N") + ".png");
                // The DevTools reply carries the PNG as base64 in data. It is written under a
                // fresh random name so repeated requests never overwrite each other.
                using var capture = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(
                    "Page.captureScreenshot", "{\"format\":\"png\",\"fromSurface\":true}"));
                await File.WriteAllBytesAsync(
                    path,
                    Convert.FromBase64String(capture.RootElement.GetProperty("data").GetString()!));
                string? textFreePath = null;
                if (request.CaptureTextLayer)
                {
                    // The text-free capture is limited to loopback HTTP pages.
                    if (target.Scheme != "http" || !IsLoopback(target))
                        throw new InvalidDataException("text layer capture is fixture-only");
                    // Injects a style that makes all text fill, shadows and carets transparent
                    // while SVG keeps its own colour. It then waits 120 ms so the change is
                    // painted before the second screenshot.
                    await EvaluateAsync(core, "(async()=>{const s=document.createElement('style');s.textContent='*,*::before,*::after{-webkit-text-fill-color:transparent!important;text-shadow:none!important;caret-color:transparent!important}svg,svg *{-webkit-text-fill-color:currentColor!important}';document.head.append(s);await new Promise(r=>setTimeout(r,120));return true})()");
                    textFreePath = Path.Combine(outputDirectory, "text-free-" + Guid.NewGuid().ToString("N") + ".png");
                    using var textFreeCapture = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(
                        "Page.captureScreenshot", "{\"format\":\"png\",\"fromSurface\":true}"));
                    await File.WriteAllBytesAsync(
                        textFreePath,
                        Convert.FromBase64String(textFreeCapture.RootElement.GetProperty("data").GetString()!));
                }
                // The hash is taken from the bytes read back from disk. Width and height are the
                // control's layout size in WPF units, not the pixel size of the PNG.
                var png = await File.ReadAllBytesAsync(path);
                var report = new
                {
                    screenshot = Path.GetFileName(path),
                    screenshotHash = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant(),
                    screenshotWidth = web.ActualWidth,
                    screenshotHeight = web.ActualHeight
                };
                // One compact JSON line per request. Screenshots are reported by file name only,
                // relative to the output directory.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    id = request.Id,
                    ok = true,
                    eval = evalResult,
                    // A redacted request reports no page structure, only the screenshots.
                    dom = request.RedactDOM ? null : dom,
                    png = report,
                    textFreeScreenshot = textFreePath is null ? null : Path.GetFileName(textFreePath)
                }));
            }
        }
        finally
        {
            web.Dispose();
            host.Close();
            // Only the throwaway GUID profile is deleted. Delete errors, such as files the browser
            // still holds, are ignored.
            if (first.ProfileId is null)
            {
                try { Directory.Delete(profilePath, recursive: true); }
                catch { }
            }
        }
    }

    /// <summary>
    /// An IP literal counts as loopback when IPAddress.IsLoopback says so, such as 127.0.0.2.
    /// Otherwise only the exact name localhost counts, so localhost.example does not.
    /// </summary>
    private static bool IsLoopback(Uri uri) =>
        IPAddress.TryParse(uri.Host, out var address)
            ? IPAddress.IsLoopback(address)
            : uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Allows 1..80 characters, each a Unicode letter or digit, a hyphen or an underscore. No path
    /// separator or dot can reach the temp folder path this id is joined into.
    /// </summary>
    private static void ValidateProfile(string value)
    {
        if (value.Length is < 1 or > 80 ||
            value.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
            throw new InvalidDataException("invalid profileId");
    }

    /// <summary>
    /// Property names must match the JSON attributes exactly. A line holding the JSON literal null
    /// throws instead of yielding a null request.
    /// </summary>
    private static ProbeRequest Parse(string raw) =>
        JsonSerializer.Deserialize<ProbeRequest>(raw) ?? throw new InvalidDataException("probe request");

    /// <summary>
    /// Evaluates through the DevTools Runtime.evaluate method, awaiting promises and returning by
    /// value. A thrown script error becomes an InvalidOperationException carrying the exception
    /// details.
    /// </summary>
    private static async Task<JsonElement> EvaluateAsync(CoreWebView2 core, string expression)
    {
        using var document = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(
            "Runtime.evaluate",
            JsonSerializer.Serialize(new { expression, awaitPromise = true, returnByValue = true })));
        var root = document.RootElement;
        if (root.TryGetProperty("exceptionDetails", out var details))
            throw new InvalidOperationException(details.ToString());
        // Returns result.value when present: for 1+1 the reply result {type:number,value:2} gives
        // 2. Without a value, such as an undefined result, the result object itself is returned.
        // Cloning keeps the element usable after the document is disposed.
        var result = root.TryGetProperty("result", out var inner) ? inner : root;
        return result.TryGetProperty("value", out var value) ? value.Clone() : result.Clone();
    }

    /// <summary>
    /// One input line. Only the first request's profileId and cleanupProfileId are used, while
    /// every other field applies to its own request.
    /// </summary>
    private sealed class ProbeRequest
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("viewport")] public Viewport? Viewport { get; set; }
        [JsonPropertyName("profileId")] public string? ProfileId { get; set; }
        [JsonPropertyName("cleanupProfileId")] public string? CleanupProfileId { get; set; }
        [JsonPropertyName("initialScript")] public string? InitialScript { get; set; }
        [JsonPropertyName("sessionCookie")] public string? SessionCookie { get; set; }
        [JsonPropertyName("fixtureClientDevice")] public SharedClientDeviceInfo? FixtureClientDevice { get; set; }
        [JsonPropertyName("captureTextLayer")] public bool CaptureTextLayer { get; set; }
        [JsonPropertyName("redactDOM")] public bool RedactDOM { get; set; }
        [JsonPropertyName("eval")] public string? Eval { get; set; }
        [JsonPropertyName("postEvalWaitMs")] public int? PostEvalWaitMs { get; set; }
    }

    /// <summary>
    /// Viewport size in WPF units. Each dimension must fall within 320..4096 wherever it is
    /// checked.
    /// </summary>
    private sealed class Viewport
    {
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
    }
}
