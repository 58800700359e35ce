/*
 * Converts image bytes to another format inside a short-lived WebView2 controller. A bundled HTML
 * page is loaded as a string. The page fetches the bytes through one intercepted request and posts
 * back a JSON reply that carries base64 output. The steps run in a fixed order: create the
 * environment and controller, lock down the view, navigate and await completion, call the page
 * script with the target, wait for the reply under a watchdog, then decode. The controller is
 * closed in the finally block whether the conversion succeeds or throws.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Windows;

namespace Hoop;

public static class HoopImageCodec
{
    public static async Task<byte[]> ConvertAsync(
        IHoopShell shell,
        byte[] bytes,
        string target,
        CancellationToken cancellation = default)
    {
        HoopWebView.Ready(shell, HoopWorkspaceServices.Picture);
        // A separate user data folder under the state path keeps this browser profile apart, and
        // the option turns off one browser feature by command-line switch.
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(HoopPaths.State, "imagecodec"),
            options: new CoreWebView2EnvironmentOptions("--disable-features=DownloadBubble"));
        CoreWebView2Controller controller = await environment.CreateCoreWebView2ControllerAsync(new System.Windows.Interop.WindowInteropHelper(shell.Host).Handle);
        // Linked to the caller's token, so either caller cancellation or the 20-second limit ends
        // the wait for the reply.
        CancellationTokenSource watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        watchdog.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            CoreWebView2 web = controller.CoreWebView2;
            web.Settings.IsScriptEnabled = true;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.NewWindowRequested += static (_, e) => e.Handled = true;
            web.PermissionRequested += static (_, e) => e.State = CoreWebView2PermissionState.Deny;
            web.DownloadStarting += static (_, e) => e.Cancel = true;
            // The "*" filter with context All sends every request through the handler below. Only
            // the source address is answered with the bytes; anything else gets an empty 403.
            web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // The source response wraps the caller's array read-only, and the CORS header lets the
            // page's fetch read the body.
            web.WebResourceRequested += (_, e) => e.Response = e.Request.Uri == "https://hoop-native-image.invalid/source"
                ? environment.CreateWebResourceResponse(new MemoryStream(bytes, writable: false), 200, "OK", "Content-Type: application/octet-stream\r\nAccess-Control-Allow-Origin: *\r\nCache-Control: no-store")
                : environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain");
            // Continuations run asynchronously so awaiting code does not run inline inside the
            // WebView2 event handler.
            TaskCompletionSource<string> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
            string document = "https://hoop-native-image.invalid/codec.html";
            web.WebMessageReceived += (_, e) =>
            {
                // A page loaded with NavigateToString reports about:blank as its source, so
                // messages from other origins are ignored. A non-string message throws
                // ArgumentException, which is swallowed, so the wait continues until the watchdog
                // fires.
                if (e.Source == "about:blank")
                    try { result.TrySetResult(e.TryGetWebMessageAsString()); }
                    catch (ArgumentException) { }
            };
            // Any navigation other than about:blank and the document address is cancelled.
            web.NavigationStarting += (_, e) => { if (e.Uri != "about:blank" && e.Uri != document) e.Cancel = true; };
            string page;
            using (StreamReader reader = new(Application.GetResourceStream(new Uri("Assets/image-codec.html", UriKind.Relative))!.Stream))
                page = reader.ReadToEnd();
            // The script below needs the loaded page, so the navigation is awaited first.
            TaskCompletionSource loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Completes on the first NavigationCompleted, whether or not navigation succeeded.
            web.NavigationCompleted += (_, _) => loaded.TrySetResult();
            web.NavigateToString(page);
            await loaded.Task;
            string json = System.Text.Json.JsonSerializer.Serialize(new { target, quality = 96 });
            // The JSON is serialized a second time so it becomes a JavaScript string literal. For
            // example, target "webp" gives the page the text {"target":"webp","quality":96}. If
            // the page defines no HOOP_CONVERT, nothing runs and the wait ends at the timeout.
            await web.ExecuteScriptAsync($"window.HOOP_CONVERT && window.HOOP_CONVERT({System.Text.Json.JsonSerializer.Serialize(json)})");
            string message;
            try { message = await result.Task.WaitAsync(watchdog.Token); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new HoopCore.HoopConnectionException("图片索引超时，请重试。");
            }
            System.Text.Json.Nodes.JsonNode? reply = System.Text.Json.Nodes.JsonNode.Parse(message);
            string encoded = HoopCore.HoopWorkspaceApi.Text(reply, "result", "");
            // The reply must carry status "ok" and a non-empty result whose length is a multiple
            // of 4, as padded base64 is.
            if (HoopCore.HoopWorkspaceApi.Text(reply, "status", "") != "ok" ||
                encoded.Length == 0 || (encoded.Length & 3) != 0)
                throw new HoopCore.HoopConnectionException("当前 WebView2 无法生成对应格式。");
            // length/4*3 is the largest possible decoded size. "QUI=" gets a 3-byte buffer but
            // writes 2, so the slice below trims it.
            byte[] output = new byte[encoded.Length / 4 * 3];
            if (!Convert.TryFromBase64String(encoded, output, out int written))
                throw new HoopCore.HoopConnectionException("图片压缩包无效。");
            return output[..written];
        }
        finally
        {
            watchdog.Dispose();
            controller.Close();
        }
    }
}
