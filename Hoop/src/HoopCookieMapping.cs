using HoopCore;
using Microsoft.Web.WebView2.Core;
namespace Hoop;
/// <summary>Reads a WebView2 cookie into the jar's own record.</summary>
public static class HoopCookieMapping
{
	// A session cookie has no expiry; any other expiry is kept as a UTC instant.
	public static HoopCookie FromNative(CoreWebView2Cookie cookie)=>new(cookie.Name,cookie.Value,cookie.Domain,cookie.Path.Length==0?"/":cookie.Path,
		cookie.IsSession?null:new DateTimeOffset(DateTime.SpecifyKind(cookie.Expires.ToUniversalTime(),DateTimeKind.Utc)),cookie.IsHttpOnly,cookie.IsSecure);
}
