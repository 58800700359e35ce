namespace HoopCore;

/// <summary>密码或令牌不进入模型、诊断与日志：打开的链接只携带一个已校验的远端源。</summary>
public static class HoopNetworkHandoff
{
    public const string Invalid = "链接格式不受支持。请使用 HTTPS 配置地址、HY2 链接或 JSON 文件。";
    public const string Download = "无法读取配置链接。请检查链接是否仍有效，或下载配置文件后导入。";
    public const string TooLarge = "配置超过 2 MB，未导入。";

    public static string Source(Uri url)
    {
        if (!TrySource(url, out var value)) throw new HoopImportException(Invalid);
        return value!;
    }

    public static bool TrySource(Uri? url, out string? source)
    {
        source = null;
        if (url == null || !url.IsAbsoluteUri) return false;
        var original = url.OriginalString;
        if (System.Text.Encoding.UTF8.GetByteCount(original) > 16_384) return false;
        // Port is -1 only when none is given and the scheme has no default, so any explicit port
        // is rejected.
        if (url.UserInfo.Length > 0 || url.Port != -1 || url.Fragment.Length > 0) return false;
        var path = url.AbsolutePath;
        var protocol = url.Scheme == "hoop" && url.Host == "network" && path == "/import";
        var compatibility = url.Scheme == "hoop-connect" && url.Host == "import"
            && (path.Length == 0 || path == "/");
        if (!protocol && !compatibility) return false;
        var query = QueryItems(url.Query);
        // A trailing '&' adds an empty item, which makes the count two and fails the check.
        if (query.Count != 1 || query[0].Name != "url") return false;
        if (!Uri.TryCreate(query[0].Value, UriKind.Absolute, out var remote) || !ValidRemote(remote)) return false;
        source = query[0].Value;
        return true;
    }

    public static bool ValidRemote(Uri? url) => url is
    {
        IsAbsoluteUri: true,
        Scheme: "https",
        UserInfo.Length: 0,
        Fragment.Length: 0,
    } && url.Host.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(url.OriginalString) <= 8_192;

    private static IReadOnlyList<(string Name, string Value)> QueryItems(string query)
    {
        if (query.StartsWith('?')) query = query[1..];
        if (query.Length == 0) return [];

        List<(string Name, string Value)> items = [];
        foreach (var item in query.Split('&'))
        {
            var separator = item.IndexOf('=', StringComparison.Ordinal);
            // An item without '=' becomes a name with an empty value.
            if (separator < 0) items.Add((Uri.UnescapeDataString(item), string.Empty));
            else items.Add((Uri.UnescapeDataString(item[..separator]), Uri.UnescapeDataString(item[(separator + 1)..])));
        }
        return items;
    }
}
