using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HoopConnect.Core;

public sealed class NodeException : Exception
{
    public NodeErrorKind Kind { get; }

    /// <summary>
    /// The message depends on the kind; every kind other than Unsupported gets the general
    /// not-recognised message.
    /// </summary>
    public NodeException(NodeErrorKind kind) : base(kind switch
    {
        NodeErrorKind.Unsupported =>
            "这个配置包含 Hoop Connect 还不支持的功能。请使用单个、无混淆的标准 HY2 连接。原配置没有改动。",
        _ =>
            "没有认出这个连接。请粘贴完整的 hy2:// 或 hysteria2:// 链接，或选择有效的 JSON 配置。"
    })
    {
        Kind = kind;
    }
}

public sealed record Node(string Server, int ServerPort, string Password, string ServerName)
{
    public const int MaxImportBytes = 2_000_000;
    /// <summary>
    /// Letters, digits, dots and hyphens only, starting and ending with a letter or digit; colons
    /// are not allowed, so a bracketed IPv6 host from a link fails IsHost.
    /// </summary>
    private static readonly Regex HostPattern = new(
        "^[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?$",
        RegexOptions.CultureInvariant);

    public static bool IsHost(string? value)
    {
        // The whole name is limited to 253 UTF-8 bytes.
        if (string.IsNullOrEmpty(value) || Encoding.UTF8.GetByteCount(value) > 253)
            return false;
        if (!HostPattern.IsMatch(value) || value.Contains("..", StringComparison.Ordinal))
            return false;
        // Each dot-separated label must be 1 to 63 characters with no hyphen at either end, so
        // "a.-b" fails even though it matches the pattern.
        return value.Split('.').All(label => label.Length is > 0 and <= 63 &&
            label[0] != '-' && label[^1] != '-');
    }

    public void Validate()
    {
        // The password must be non-empty and at most 4096 UTF-8 bytes; any failure is reported as
        // Invalid.
        if (!IsHost(Server) || !IsHost(ServerName) || ServerPort is < 1 or > 65535 ||
            string.IsNullOrEmpty(Password) || Encoding.UTF8.GetByteCount(Password) > 4096)
            throw new NodeException(NodeErrorKind.Invalid);
    }

    public JsonObject ToJson() => new()
    {
        ["server"] = Server,
        ["server_port"] = ServerPort,
        ["password"] = Password,
        ["server_name"] = ServerName
    };

    public static Node ImportText(string? text)
    {
        // Surrounding whitespace is removed before both the size check and the scheme check.
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0 || Encoding.UTF8.GetByteCount(trimmed) > MaxImportBytes)
            throw new NodeException(NodeErrorKind.Invalid);
        // The scheme prefix is matched case-insensitively; any other text is treated as JSON.
        if (trimmed.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase))
            return ImportUri(trimmed);
        return ImportJson(Encoding.UTF8.GetBytes(trimmed));
    }

    public static Node ImportUri(string? text)
    {
        if (!SmallUri.TryParse(text, out var parsed) || parsed is null ||
            (!parsed.Scheme.Equals("hy2", StringComparison.OrdinalIgnoreCase) &&
             !parsed.Scheme.Equals("hysteria2", StringComparison.OrdinalIgnoreCase)) ||
            parsed.Host.Length == 0)
            throw new NodeException(NodeErrorKind.Invalid);

        var password = parsed.UserInfo;
        // Any of these keys, even one with an empty value, makes the link Unsupported.
        if (parsed.HasQueryKey("obfs") || parsed.HasQueryKey("obfs-password") ||
            parsed.HasQueryKey("pinsha256") || parsed.HasQueryKey("mport") ||
            parsed.HasQueryKey("ports"))
            throw new NodeException(NodeErrorKind.Unsupported);
        // Other insecure values, such as "0" or "false", are accepted and have no effect.
        var insecure = parsed.Query("insecure")?.ToLowerInvariant();
        if (insecure is "1" or "true" or "yes")
            throw new NodeException(NodeErrorKind.Unsupported);

        var node = new Node(
            parsed.Host,
            parsed.Port ?? 443,
            password,
            parsed.Query("sni") ?? parsed.Query("peer") ?? parsed.Host);
        node.Validate();
        return node;
    }

    public static Node ImportJson(string text) =>
        ImportJson(Encoding.UTF8.GetBytes(text));

    public static Node ImportJson(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > MaxImportBytes) throw new NodeException(NodeErrorKind.Invalid);
        JsonObject root;
        try
        {
            // A non-object root throws NodeException inside the try; because that is not a
            // JsonException, it passes through the catch unchanged.
            root = JsonNode.Parse(data) as JsonObject ??
                   throw new NodeException(NodeErrorKind.Invalid);
        }
        catch (JsonException)
        {
            throw new NodeException(NodeErrorKind.Invalid);
        }

        // The flat form is used when all four keys exist; wrongly typed values become empty
        // strings or 0 and then fail Validate as Invalid.
        if (root.ContainsKey("server") && root.ContainsKey("server_port") &&
            root.ContainsKey("password") && root.ContainsKey("server_name"))
        {
            var flatNode = new Node(
                Text(root["server"]) ?? string.Empty,
                Integer(root["server_port"]) ?? 0,
                Text(root["password"]) ?? string.Empty,
                Text(root["server_name"]) ?? string.Empty);
            flatNode.Validate();
            return flatNode;
        }
        if (root["outbounds"] is not JsonArray outbounds)
            throw new NodeException(NodeErrorKind.Invalid);
        // Only objects whose type is exactly "hysteria2" count, and zero or several matches both
        // give Unsupported.
        var hysteria2 = outbounds.OfType<JsonObject>()
            .Where(item => Text(item["type"]) == "hysteria2").ToList();
        if (hysteria2.Count != 1) throw new NodeException(NodeErrorKind.Unsupported);
        var item = hysteria2[0];
        var server = Text(item["server"]);
        var port = Integer(item["server_port"]);
        var password = Text(item["password"]);
        var tls = item["tls"] as JsonObject;
        if (server is null || port is null || password is null || tls is null ||
            Boolean(tls["enabled"]) != true || Boolean(tls["insecure"]) == true ||
            item.ContainsKey("obfs") || item.ContainsKey("server_ports") ||
            tls.ContainsKey("certificate") || tls.ContainsKey("certificate_path"))
            throw new NodeException(NodeErrorKind.Unsupported);
        var normalized = new Node(server, port.Value, password, Text(tls["server_name"]) ?? server);
        normalized.Validate();
        return normalized;
    }

    /// <summary>
    /// Only JSON strings are returned; a number or boolean gives null.
    /// </summary>
    internal static string? Text(JsonNode? node) => node is JsonValue value &&
                                                     value.TryGetValue<string>(out var text)
        ? text
        : null;

    internal static int? Integer(JsonNode? node)
    {
        var value = Int64(node);
        // Values outside the int range give null instead of being truncated.
        return value is >= int.MinValue and <= int.MaxValue ? (int)value.Value : null;
    }

    internal static long? Int64(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        // Parsed JSON holds a JsonElement, and a non-number, a fraction or a value too large for a
        // long gives null, so 1.5 and "443" both give null; values set from code, as in
        // Journal.Record, hold a long or int and are read by the later branches.
        if (value.TryGetValue<JsonElement>(out var element))
        {
            if (element.ValueKind != JsonValueKind.Number ||
                !element.TryGetInt64(out var number))
                return null;
            return number;
        }
        if (value.TryGetValue<long>(out var large)) return large;
        if (!value.TryGetValue<int>(out var small)) return null;
        return small;
    }

    /// <summary>
    /// Only the JSON literals true and false are read; the strings "true" and "false" give null.
    /// </summary>
    internal static bool? Boolean(JsonNode? node) => node is JsonValue value &&
                                                     value.TryGetValue<bool>(out var flag)
        ? flag
        : null;
}

internal sealed class SmallUri
{
    /// <summary>
    /// Query pairs keep their order and duplicates; Query returns the first match by key.
    /// </summary>
    private readonly List<KeyValuePair<string, string?>> _query = new();

    private SmallUri(string scheme, string userInfo, string host, int? port, string path,
        string? fragment)
    {
        Scheme = scheme;
        UserInfo = userInfo;
        Host = host;
        Port = port;
        Path = path;
        Fragment = fragment;
    }

    public string Scheme { get; }
    public string UserInfo { get; }
    public string Host { get; }
    public int? Port { get; }
    public string Path { get; }
    public string? Fragment { get; }
    public int QueryCount => _query.Count;

    public string? Query(string name)
    {
        foreach (var item in _query)
            if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase))
                return item.Value;
        return null;
    }

    public bool HasQueryKey(string name) => _query.Any(
        item => string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The text is split in a fixed order: fragment first, then query, then path, then user info,
    /// so a '?' inside the fragment is not read as the start of the query.
    /// </summary>
    public static bool TryParse(string? text, out SmallUri? uri)
    {
        uri = null;
        if (string.IsNullOrEmpty(text) || text.Length > Node.MaxImportBytes) return false;
        // Any whitespace or control character anywhere rejects the whole link.
        foreach (var ch in text) if (char.IsWhiteSpace(ch) || char.IsControl(ch)) return false;
        var separator = text.IndexOf("://", StringComparison.Ordinal);
        if (separator <= 0) return false;
        foreach (var ch in text[..separator])
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('+' or '-' or '.')) return false;

        var rest = text[(separator + 3)..];
        string? fragment = null;
        var fragmentIndex = rest.IndexOf('#');
        if (fragmentIndex >= 0)
        {
            fragment = Unescape(rest[(fragmentIndex + 1)..]);
            rest = rest[..fragmentIndex];
        }
        var queryText = string.Empty;
        var queryIndex = rest.IndexOf('?');
        if (queryIndex >= 0)
        {
            queryText = rest[(queryIndex + 1)..];
            rest = rest[..queryIndex];
        }
        var authorityEnd = rest.IndexOf('/');
        var authority = authorityEnd >= 0 ? rest[..authorityEnd] : rest;
        var path = authorityEnd >= 0 ? rest[authorityEnd..] : string.Empty;
        var userInfo = string.Empty;
        // The last '@' is used, so "a@b@host" gives user info "a@b".
        var userInfoIndex = authority.LastIndexOf('@');
        if (userInfoIndex >= 0)
        {
            userInfo = Unescape(authority[..userInfoIndex]);
            authority = authority[(userInfoIndex + 1)..];
        }

        int? port = null;
        string host;
        // For a bracketed host, the brackets are removed, and any text after ']' must be ':'
        // followed by a valid port.
        if (authority.StartsWith('['))
        {
            var end = authority.IndexOf(']');
            if (end < 0) return false;
            host = authority[1..end];
            var suffix = authority[(end + 1)..];
            if (suffix.Length > 0 && (suffix[0] != ':' || !TryPort(suffix[1..], out port)))
                return false;
        }
        else
        {
            // Without brackets, the last colon splits off the port, so "a:b:443" gives host "a:b"
            // and port 443, while a trailing colon with no digits fails.
            var colon = authority.LastIndexOf(':');
            if (colon >= 0)
            {
                if (!TryPort(authority[(colon + 1)..], out port)) return false;
                host = authority[..colon];
            }
            else host = authority;
        }

        var parsed = new SmallUri(text[..separator], userInfo, Unescape(host), port, path, fragment);
        // Keys are lowercased after decoding, and '+' is not turned into a space; a key without
        // '=' is stored with a null value, so HasQueryKey finds it but Query returns null.
        foreach (var component in queryText.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = component.IndexOf('=');
            if (equals < 0)
                parsed._query.Add(new(Unescape(component).ToLowerInvariant(), null));
            else
                parsed._query.Add(new(
                    Unescape(component[..equals]).ToLowerInvariant(),
                    Unescape(component[(equals + 1)..])));
        }
        uri = parsed;
        return true;
    }

    private static bool TryPort(string value, out int? port)
    {
        port = null;
        // At most five digits, so parsing cannot overflow; the 1 to 65535 range is checked later
        // by Validate, so "99999" passes here.
        if (value.Length is 0 or > 5) return false;
        foreach (var ch in value) if (!char.IsAsciiDigit(ch)) return false;
        port = int.Parse(value, CultureInfo.InvariantCulture);
        return true;
    }

    private static string Unescape(string value)
    {
        if (!value.Contains('%', StringComparison.Ordinal)) return value;
        var bytes = new List<byte>(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var ch = value[index];
            // A '%' not followed by two hex digits is kept as a literal character.
            if (ch == '%' && index + 2 < value.Length && char.IsAsciiHexDigit(value[index + 1]) &&
                char.IsAsciiHexDigit(value[index + 2]))
            {
                // Decoded bytes are collected and decoded as UTF-8 together at the end, so
                // %E4%BD%A0 becomes a single character.
                bytes.Add(Convert.ToByte(value.Substring(index + 1, 2), 16));
                index += 2;
            }
            else
            {
                // A surrogate pair is encoded as one unit so its UTF-8 bytes are correct.
                var length = char.IsSurrogatePair(value, index) ? 2 : 1;
                bytes.AddRange(Encoding.UTF8.GetBytes(value.Substring(index, length)));
                index += length - 1;
            }
        }
        // Byte sequences that are not valid UTF-8 are replaced with U+FFFD by the standard
        // decoder.
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}

public sealed class ProfileException : Exception
{
    public ProfileErrorKind Kind { get; }

    /// <summary>
    /// Each kind selects its own message, and any kind not listed falls through to the last one.
    /// </summary>
    public ProfileException(ProfileErrorKind kind) : base(kind switch
    {
        ProfileErrorKind.InvalidName => "配置名称不能为空、不能含控制字符，且最多 60 个字。",
        ProfileErrorKind.DuplicateName => "已有同名配置。请换一个名称。",
        ProfileErrorKind.Missing => "找不到这个配置。请刷新列表后重试。",
        _ => "已保存的配置已损坏，无法读取。"
    })
    {
        Kind = kind;
    }
}

/// <summary>
/// A saved connection: an identifier, a display name and the imported Node.
/// </summary>
public sealed record ConnectionProfile(Guid Id, string Name, Node Node);
