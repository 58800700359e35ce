/*
 * Wraps HoopApi for reads under "/api/trade" and turns user input into typed parameter values.
 * AccountPath appends the required account query. ReadAsync fetches the reply, parses it and
 * returns a single object shape. It throws HoopConnectionException for non-object replies and for
 * replies flagged as errors. ConfigAsync is a plain read of "/config". Parameter checks user text
 * against a backend spec's "type" and builds the JSON node to send.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>交易图形同源读取的唯一解析边界。</summary>
public sealed class HoopTradeApi(HoopApi origin)
{
    /// <summary>给交易接口拼接明确的模拟或真实账户条件。</summary>
    /// <param name="path">已构造的交易路径。</param>
    /// <param name="account">经映射的账户键。</param>
    /// <returns>带账户条件的交易路径。</returns>
    public static string AccountPath(string path, string account)
    {
        // Only the exact keys "test" and "real" pass. Anything else throws before a path is built.
        // For example, "/positions?x=1" with "real" becomes "/positions?x=1&account=real".
        if (account != "test" && account != "real")
        {
            throw new ArgumentException("请选择模拟或真实账户。");
        }
        // 切换账户必须作为 HTTP 查询条件发送，不能只改本地状态。
        return path + (path.Contains('?') ? "&" : "?") + "account=" + account;
    }

    /// <summary>读取交易接口并只在传输层完成一次 UTF-8 解码。</summary>
    public async Task<JsonObject> ReadAsync(string path, CancellationToken cancellation = default)
    {
        // The path is appended directly to "/api/trade", so callers pass it with a leading "/".
        var bytes = await origin.DataAsync("/api/trade" + path, "GET", null, cancellation);
        var node = JsonNode.Parse(bytes);
        // A bare array is accepted only for paths that start with "/positions". An array from any
        // other path reaches the object check below and is treated as incompatible.
        if (node is JsonArray positions && path.StartsWith("/positions", StringComparison.Ordinal))
        {
            // A bare positions array is wrapped so callers get one response shape.
            return new JsonObject { ["positions"] = positions };
        }
        var document = node as JsonObject;
        if (document == null)
        {
            throw HoopConnectionException.Incompatible();
        }
        // The reply is rejected with a fixed 409 status and its error text when "ok" reads as
        // "false" or when any "error" field is present, even if "ok" is true.
        if (document["ok"]?.ToString() == "false" || document["error"] != null)
        {
            throw HoopConnectionException.Rejected(409, HoopWorkspaceApi.Text(document, "error", ""));
        }
        return document;
    }

    /// <summary>读取交易配置。</summary>
    public Task<JsonObject> ConfigAsync(CancellationToken cancellation = default) => ReadAsync("/config", cancellation);

    /// <summary>按后端元数据校验参数输入。</summary>
    public static JsonNode Parameter(JsonObject spec, string input, bool toggle = false)
    {
        // A spec with no "type" reads as "" and falls to the default free-text branch.
        switch (HoopWorkspaceApi.Text(spec, "type", ""))
        {
            case "bool":
                // The input text is ignored; the caller's toggle state is the value.
                return JsonValue.Create(toggle);
            case "number":
                // Interface numbers are decimal display values; binary JSON
                // doubles must not rewrite quotes or trading limits behind the UI.
                if (!decimal.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out var number))
                {
                    throw new ArgumentException("参数需要有效数字。");
                }
                // Bounds are parsed with invariant culture, while the input uses the current
                // culture. A missing or unparsable bound skips that side. For example, min "0" and
                // max "100" with input "150" throws.
                if (decimal.TryParse(spec["min"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var low) && number < low || decimal.TryParse(spec["max"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var high) && number > high)
                {
                    throw new ArgumentException("参数超出允许范围。");
                }
                return JsonValue.Create(number);
            case "enum":
                // A spec with no options list gives an empty array, so every input is rejected.
                var options = spec["options"] as JsonArray ?? [];
                if (!options.Any(v => v?.ToString() == input))
                {
                    throw new ArgumentException("请选择列出的参数值。");
                }
                return JsonValue.Create(input)!;
            case "list":
                // Empty items are dropped, so "a, ,b" becomes ["a","b"], and empty input gives an
                // empty array.
                return new JsonArray([.. input.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Select(x => JsonValue.Create(x))]);
            case "json":
                throw new ArgumentException("此结构化参数不在表格中编辑。");
            default:
                // Free text is accepted as is, up to 4000 characters.
                if (input.Length > 4000)
                {
                    throw new ArgumentException("参数内容过长。");
                }
                return JsonValue.Create(input)!;
        }
    }
}
