/*
 * Reads display text from an email JSON object, whose textBody or htmlBody parts point by partId
 * into its bodyValues map, and builds reply headers from it. Text falls back from plain parts to
 * tag-stripped HTML parts to the preview. Reply passes every message id through MessageId, so only
 * bracketed ids without spaces reach inReplyTo and references.
 */
using System.Linq; using System.Net; using System.Text.Json.Nodes; namespace HoopCore{
public static class HoopMailContent{
public const string Origin="https://hoop-native-mail.invalid",DocumentUrl=Origin+"/message.html";
public const int MaximumCharacters=1_000_000;
/// <summary>
/// Scripts, frames, fonts, connections and forms are blocked, styles may only be inline, and images
/// must be data: URIs, so remote images are never fetched.
/// </summary>
public const string ContentPolicy=@"sandbox allow-same-origin; default-src 'none'; script-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src 'none'; connect-src 'none'; frame-src 'none'; object-src 'none'; media-src 'none'; base-uri 'none'; form-action 'none'";
/// <summary>
/// Entries that are not JSON objects are skipped. The size check runs after joining, so many small
/// parts can still exceed the cap.
/// </summary>
public static string Part(JsonObject email,string key,string separator="\n\n"){var text=string.Join(separator,((email[key] as JsonArray)??[]).OfType<JsonObject>().Select(p=>HoopWorkspaceApi.Text(email["bodyValues"]?[HoopWorkspaceApi.Text(p,"partId","")],"value","")));
if(text.Length>MaximumCharacters)throw new ArgumentException("邮件正文过大，请下载附件或在邮箱中查看。");return text;}
public static string Text(JsonObject email){var text=Part(email,"textBody");if(text.Length>0)return text;var html=Part(email,"htmlBody");if(html.Length==0)return HoopWorkspaceApi.Text(email,"preview","");
// Script and style blocks go first so their contents are not kept. Each remaining tag becomes a
// space so words stay apart, and entities are decoded last so a decoded &lt; is not stripped as a
// tag.
return WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(html,@"<script\b[^>]*>[\s\S]*?</script>|<style\b[^>]*>[\s\S]*?</style>","",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.NonBacktracking),@"<[^>]+>"," ",System.Text.RegularExpressions.RegexOptions.NonBacktracking));}
public static string Document(string html){if(html.Length>MaximumCharacters)throw new ArgumentException("邮件正文过大。");return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"referrer\" content=\"no-referrer\"><style>html{color-scheme:light;background:#fff;color:#222}body{margin:20px;font:15px/1.6 'Segoe UI','Microsoft YaHei UI',sans-serif;overflow-wrap:anywhere}img,table{max-width:100%}pre{white-space:pre-wrap}a{color:#725600}</style></head><body>"+html+"</body></html>";}
public static JsonObject Reply(JsonObject email)
{
var messageId=(email["messageId"] as JsonArray)?.FirstOrDefault();
// Existing references come first and this message's id comes last. Empty and repeated ids are
// dropped, then only the newest 50 are kept.
var references=((email["references"] as JsonArray)??new JsonArray()).Concat((email["messageId"] as JsonArray)??new JsonArray()).Select(MessageId).Where(v=>v.Length>0).Distinct().TakeLast(50);
// Reply-To is used when it has at least one address; otherwise the first From address is.
var recipient=(email["replyTo"] as JsonArray) is { Count: > 0 } reply?reply.FirstOrDefault():(email["from"] as JsonArray)?.FirstOrDefault();
string subject=HoopWorkspaceApi.Text(email,"subject","");
return new JsonObject{["to"]=HoopWorkspaceApi.Text(recipient,"email",""),["subject"]=subject.StartsWith("Re:",StringComparison.OrdinalIgnoreCase)?subject:"Re: "+subject,["inReplyTo"]=MessageId(messageId),["references"]=string.Join(" ",references)};
}
/// <summary>
/// Both "&lt;a@b&gt;" and "a@b" become "&lt;a@b&gt;". Any space or control character, more than 998
/// characters, or a non-string node gives "".
/// </summary>
internal static string MessageId(JsonNode? node){var value=node is JsonValue val&&val.TryGetValue<string>(out var text)?text:"";
value=value.Replace("<","").Replace(">","");return value.Length==0||value.Length>998||value.Any(c=>c<=' '||c==127)?"":"<"+value+">";}
}}
