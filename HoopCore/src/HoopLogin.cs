using System.Net;
using System.Text;

namespace HoopCore;

/// <summary>Session login. It uses only the public form fields in addition to
/// discovery and never persists the supplied password.</summary>
public sealed class HoopLogin : IDisposable
{
    /// <summary>Exact HoopMail session cookie names, ordered for login success.</summary>
    public static readonly IReadOnlyList<string> SessionCookies =
        ["gram_session", "hoop_session", "hoop_member"];

    /// <summary>All cookie names this server can set.</summary>
    public static readonly IReadOnlyList<string> CookieFamily =
        [.. SessionCookies, "hoop_member_ui"];

    private readonly HttpClient client;
    public HoopLogin(HoopAddress address, HttpMessageHandler? handler = null)
    {
        Address = address;
        // With disposeHandler set, a handler passed in is disposed along with this client.
        client = new HttpClient(handler ?? HoopApi.Handler(),
                       disposeHandler: true)
            { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>The discovered service.</summary>
    public HoopAddress Address { get; }

    /// <summary>Posts the login form fields and classifies the response.</summary>
    public async Task<HoopLoginOutcome> SignInAsync(string username,
        string password, string redirect = "/auth/state",
        CancellationToken cancellation = default, string? code = null)
    {
        var url = new Uri(Address.Origin + "/login");
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(
                FormBody(username, password, redirect, code), Encoding.UTF8,
                "application/x-www-form-urlencoded"),
        };
        request.Headers.TryAddWithoutValidation("Origin", Address.Origin);
        request.Headers.TryAddWithoutValidation("Referer", Address.Origin + "/login");
        request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
        using var response = await client.SendAsync(request, cancellation)
            .ConfigureAwait(false);
        // A response with no Set-Cookie header gives an empty list, which classifies as a refusal
        // rather than an error.
        List<string> setCookies = response.Headers.TryGetValues(
            "Set-Cookie", out var values) ? [.. values] : [];
        return Outcome((int)response.StatusCode, response.Headers.Location, setCookies,
            url, DateTimeOffset.UtcNow);
    }

    /// <summary>The URL-encoded login form body.</summary>
    public static string FormBody(string username, string password,
        string redirect, string? code = null)
    {
        var fields = new List<(string, string)>
        {
            ("username", username),
            ("password", password),
            ("rd", redirect),
        };
        // A blank code is left out entirely, so the first step sends only three fields; the code
        // is trimmed before encoding.
        if (!string.IsNullOrWhiteSpace(code))
            fields.Add(("code", code.Trim()));
        // EscapeDataString encodes a space as "%20" rather than "+", e.g. "a b" becomes "a%20b".
        return string.Join("&", fields.Select((field) =>
            Uri.EscapeDataString(field.Item1) + "=" + Uri.EscapeDataString(field.Item2)));
    }

    /// <summary>Classifies a login response without decoding the response body.
    /// A redirect to <c>/login/2fa</c> is accepted only when its discovered
    /// authority matches the origin that was requested.</summary>
    public static HoopLoginOutcome Outcome(int status, Uri? location,
        IEnumerable<string> setCookies, Uri url, DateTimeOffset now)
    {
        // A 429 is reported as busy before any cookies are read, so a rate-limited response never
        // counts as a sign-in even if it carries session cookies.
        if (status == 429) return HoopLoginOutcome.Busy;
        // Cookies outside this server's family, already expired, or with an empty value are
        // dropped, so a cookie-clearing response cannot pass for a sign-in.
        var kept = HoopCookieJar.Accepted(Parse(setCookies, url), SessionCookies, CookieFamily, now);
        // Any live session cookie means success regardless of status; session cookies come first,
        // then the other family cookies.
        if (kept.Any(cookie => SessionCookies.Contains(cookie.Name))) return new HoopLoginOutcome(
            HoopLoginResult.Success, kept);
        // A relative Location is resolved against the requested URL, so "/login/2fa" and an
        // absolute URL on the same origin give the same path.
        string? path = location is null
            ? null
            : (location.IsAbsoluteUri ? location : new Uri(url, location)).AbsolutePath;
        // The second-factor step needs a 302 or 303 to "/login/2fa" on the same scheme, host and
        // port as the request; a redirect to another origin falls through.
        if (status is 302 or 303
                && path == "/login/2fa" && location is not null
                && (location.IsAbsoluteUri ? location : new Uri(url, location))
                        .GetLeftPart(UriPartial.Authority) == url.GetLeftPart(UriPartial.Authority))
            return new HoopLoginOutcome(HoopLoginResult.SecondFactorRequired, []);
        // A redirect back to the login page without session cookies means the credentials were
        // refused.
        if (path == "/login") return HoopLoginOutcome.Rejected;
        // Any other 2xx or 3xx without session cookies is also refused; only error statuses throw,
        // with 404 read as a server that does not offer this login.
        if (status is >= 200 and < 400) return HoopLoginOutcome.Rejected;
        throw status == 404
            ? HoopConnectionException.Incompatible(status)
            : HoopConnectionException.Rejected(status);
    }

    /// <summary>Parses RFC 6265 Set-Cookie values through the platform cookie
    /// parser. Values are returned without escaping or surrounding alteration.</summary>
    public static IReadOnlyList<HoopCookie> Parse(IEnumerable<string> setCookies, Uri url)
    {
        var cookies = new List<HoopCookie>();
        foreach (string header in setCookies)
        {
            // Each header gets its own container, so a malformed header is skipped alone and the
            // headers around it still parse.
            var container = new CookieContainer();
            try { container.SetCookies(url, header); } catch (CookieException) { continue; }
            // A missing domain falls back to the request host and a missing path to "/". Expires
            // of DateTime.MinValue marks a session cookie and becomes null.
            foreach (Cookie cookie in container.GetAllCookies())
                cookies.Add(new HoopCookie(
                    cookie.Name, cookie.Value,
                    cookie.Domain.Length == 0 ? url.Host : cookie.Domain,
                    cookie.Path.Length == 0 ? "/" : cookie.Path,
                    cookie.Expires == DateTime.MinValue
                        ? null
                        : new DateTimeOffset(DateTime.SpecifyKind(
                            cookie.Expires.ToUniversalTime(), DateTimeKind.Utc)),
                    cookie.HttpOnly, cookie.Secure));
        }
        return cookies;
    }

    /// <summary>Returns the signed-in cookies together with the existing same-host
    /// cookies of this server that the signed-in set does not replace.</summary>
    public static (IReadOnlyList<HoopCookie> Signed, IReadOnlyList<HoopCookie> Existing) StoreEdit(
        IReadOnlyList<HoopCookie> signedIn, IEnumerable<HoopCookie> existing, string host)
    {
        var names = signedIn.Select((cookie) => cookie.Name).ToHashSet(StringComparer.Ordinal);
        // Leading or trailing dots are trimmed before the host comparison, so ".example" matches
        // "example". Family cookies whose names appear in the signed-in set are dropped, since the
        // new values replace them.
        var preserved = existing.Where((cookie) => CookieFamily.Contains(cookie.Name)
            && !names.Contains(cookie.Name)
            && string.Equals(cookie.Domain.Trim('.'), host, StringComparison.OrdinalIgnoreCase)).ToList();
        return (signedIn, preserved);
    }

    /// <summary>Disposes the dedicated direct login handler.</summary>
    public void Dispose() => client.Dispose();
}

/// <summary>How a sign-in ended, with the family cookies it set (session cookies first).</summary>
public sealed record HoopLoginOutcome(HoopLoginResult Result, IReadOnlyList<HoopCookie> Cookies)
{
    public static HoopLoginOutcome Busy { get; } = new(HoopLoginResult.Busy, []);
    public static HoopLoginOutcome Rejected { get; } = new(HoopLoginResult.Rejected, []);
}
