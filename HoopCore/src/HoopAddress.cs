namespace HoopCore;

/// <summary>
/// The https address of one Hoop, such as name.example.com. A bare domain or its www host is the
/// account website, never a Hoop, so only a named host below a domain is accepted.
/// </summary>
public sealed class HoopAddress
{
    HoopAddress(Uri url) => Url = url;

    /// <summary>The origin as a URI: scheme, host and port only.</summary>
    public Uri Url { get; }
    public string Host => Url.Host;
    public int EffectivePort => Url.Port;
    /// <summary>"https://host", with ":port" only when it is not 443.</summary>
    public string Origin => Url.GetLeftPart(UriPartial.Authority);

    public static HoopAddress Parse(string value) =>
        TryParse(value, out var address) && address is not null ? address : throw HoopConnectionException.Address();

    /// <summary>
    /// Takes a bare host or an https URL; anything after the authority is dropped. Other schemes,
    /// user info, IP literals, bare domains and www hosts are refused.
    /// </summary>
    public static bool TryParse(string? value, out HoopAddress? address)
    {
        address = null;
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0) return false;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps
            || url.HostNameType != UriHostNameType.Dns || url.UserInfo.Length > 0) return false;
        var labels = url.IdnHost.Split('.');
        if (labels.Length < 3 || labels.Any(label => label.Length == 0)
            || labels[0].Equals("www", StringComparison.OrdinalIgnoreCase)) return false;
        address = new HoopAddress(new Uri(url.GetLeftPart(UriPartial.Authority)));
        return true;
    }

    public override string ToString() => Origin;
}
