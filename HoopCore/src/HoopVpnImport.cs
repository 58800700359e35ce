namespace HoopCore;

using System.Net;
using System.Net.Http;

/// <summary>Reads one HY2 link or Hoop JSON endpoint without trusting redirects.</summary>
public static class HoopVpnImport
{
    public const string Authentication = "登录已过期，请重新登录你的 Hoop，再连接 VPN。";
    public const string Permission = "你的账户暂时没有 VPN 权限。请在 Hoop 网页确认 VPN 授权。";
    public const string Unavailable = "你的 Hoop 暂未提供 VPN 配置，或导入链接已失效。请在 Hoop 网页的 VPN 页面重试。";
    public const string InvalidDocument = "收到的内容不是有效的 VPN 配置。请在 Hoop 网页的 VPN 页面重新获取链接。";
    public const string Timeout = "读取 VPN 配置超时。请检查网络后重试。";
    public const string Offline = "暂时连不上你的 Hoop，未改变当前网络。请检查网络后重试。";
    public const string Trust = "无法验证 VPN 配置地址的安全证书。请检查电脑时间和 Hoop 地址。";

    /// <summary>
    /// Arms are tried in order, so a Rejected error with status 403 gets Permission before the
    /// general HoopConnectionException arm. A Rejected error with any other status gets the
    /// download message, and unmatched exceptions fall to Offline.
    /// </summary>
    public static string Message(Exception error) => error switch
    {
        HoopImportException managed => managed.Message,
        HoopConnectionException { Kind: HoopConnectionErrorKind.Authentication } => Authentication,
        HoopConnectionException { Kind: HoopConnectionErrorKind.Incompatible } => Unavailable,
        HoopConnectionException { Kind: HoopConnectionErrorKind.Rejected, Status: 403 } => Permission,
        HoopConnectionException { Kind: HoopConnectionErrorKind.Trust } => Trust,
        HoopConnectionException { Kind: HoopConnectionErrorKind.Offline } => Offline,
        HoopConnectionException => HoopNetworkHandoff.Download,
        OperationCanceledException => Timeout,
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => Trust,
        _ => Offline
    };

    public static string Validate(byte[] bytes)
    {
        // The size is checked on raw bytes before decoding; exactly 2,000,000 bytes still passes.
        if (bytes.Length > 2_000_000) throw new HoopImportException(HoopNetworkHandoff.TooLarge);
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        // Only the first non-whitespace character is checked and nothing is parsed here, so
        // "{oops" passes.
        if (!text.TrimStart().StartsWith('{')) throw new HoopImportException(InvalidDocument);
        return text;
    }

    public static async Task<string> LoadAsync(string input, HttpMessageHandler? handler = null)
    {
        // Any other input, an http link included, is treated as the document text itself.
        if (!input.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return input;
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri) || !HoopNetworkHandoff.ValidRemote(uri))
            throw new HoopImportException(HoopNetworkHandoff.Invalid);

        // With auto redirect off, a redirect to the login page comes back as a response with a
        // Location header, so the login check on it can run. A caller-supplied handler replaces
        // these settings.
        using var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        // One 30-second budget covers the headers and the whole body read. When it expires,
        // OperationCanceledException is thrown, which Message maps to Timeout.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // Location is resolved against the request URI, so a relative "/login" and an absolute one
        // on any host both count.
        var redirected = response.Headers.Location is { } location && Uri.TryCreate(uri, location, out var target) && target.AbsolutePath == "/login";
        if (response.StatusCode == HttpStatusCode.Unauthorized || redirected) throw new HoopImportException(Authentication);
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new HoopImportException(Permission);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) throw new HoopImportException(Unavailable);
        if (!response.IsSuccessStatusCode) throw new HoopImportException(HoopNetworkHandoff.Download);
        // A declared length is rejected early; a response without one still meets the cap in the
        // read loop.
        if (response.Content.Headers.ContentLength is > 2_000_000) throw new HoopImportException(HoopNetworkHandoff.TooLarge);

        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream();
        var buffer = new byte[65_536];
        while (true)
        {
            var count = await stream.ReadAsync(buffer, timeout.Token);
            if (count == 0) break;
            // The check runs before writing, so the buffer never exceeds the cap. For example,
            // 1,990,000 bytes held plus a 65,536-byte chunk throws.
            if (output.Length + count > 2_000_000) throw new HoopImportException(HoopNetworkHandoff.TooLarge);
            output.Write(buffer, 0, count);
        }
        return Validate(output.ToArray());
    }
}

/// <summary>The v1 contract intentionally has no agent endpoint.</summary>
public sealed record HoopVpnSubscription(string Schema, string SingboxUrl)
{
    public const string Expected = "hoopgram.vpn-subscription/v1";
    /// <summary>
    /// A matching schema with an empty URL is still unusable.
    /// </summary>
    public bool Usable => Schema == Expected && !string.IsNullOrEmpty(SingboxUrl);
    public static HoopVpnSubscription FromJson(System.Text.Json.JsonElement value)
        => new(HoopJson.Text(value, "schema"), HoopJson.Text(value, "singbox_url"));
}
