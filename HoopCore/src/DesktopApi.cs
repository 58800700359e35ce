/*
 * Checks and sends remote desktop actions for one host and reads what the device returns.
 * HoopDesktopScreen.Read parses a monitor's bounds, and Point maps a click on the letterboxed
 * preview back to that monitor's coordinates. CallAsync validates the action and its inputs, posts
 * them to the host's desktop route, and turns refusal flags in the reply into exceptions.
 * ImageBytes then pulls a checked image out of a capture reply. HoopDesktopTextBuffer caps pending
 * text at the same MaximumText that CallAsync enforces.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HoopCore;

/// <summary>设备上的屏幕控制点。</summary>
public sealed record HoopDesktopPoint(int X, int Y)
{
    /// <summary>转换成 Hoop 线路格式。</summary>
    public JsonObject ToJson() => new() { ["x"] = X, ["y"] = Y };
}

/// <summary>远程控制用的显示器。</summary>
public sealed record HoopDesktopScreen(int X, int Y, int Width, int Height)
{
    /// <summary>把看到的画面位置换成系统控制点。</summary>
    public HoopDesktopPoint? Point(
        double x,
        double y,
        double boxWidth,
        double boxHeight,
        int imageWidth,
        int imageHeight)
    {
        // 画面留白不算成功点击，避免把错误目标发给设备。
        if (Width <= 0 || Height <= 0 ||
            imageWidth <= 0 || imageHeight <= 0 ||
            boxWidth <= 0 || boxHeight <= 0 ||
            !double.IsFinite(x + y + boxWidth + boxHeight))
        {
            return null;
        }

        // The image is fitted inside the box with its aspect ratio kept. Example: a 1920x1080
        // image in an 800x600 box gives scale min(0.4167, 0.5556) = 0.4167, a rendered size of
        // 800x450, left 0 and top 75.
        var scale = Math.Min(boxWidth / imageWidth, boxHeight / imageHeight);
        var renderedWidth = imageWidth * scale;
        var renderedHeight = imageHeight * scale;
        var left = (boxWidth - renderedWidth) / 2;
        var top = (boxHeight - renderedHeight) / 2;
        // Clicks on the bars around the image, such as y < 75 in that example, return null. The
        // right and bottom edges are exclusive.
        if (x < left || x >= left + renderedWidth ||
            y < top || y >= top + renderedHeight)
        {
            return null;
        }
        // This scales to the monitor's Width, not to the image size. On a 1920-wide monitor, x =
        // 400 gives round(400 * 1920 / 800) = 960. Rounding at the far edge can reach Width, so
        // the clamp holds it at Width - 1.
        var deviceX = Math.Clamp(
            (int)Math.Round((x - left) * Width / renderedWidth),
            0,
            Width - 1
        );
        var deviceY = Math.Clamp(
            (int)Math.Round((y - top) * Height / renderedHeight),
            0,
            Height - 1
        );
        return new HoopDesktopPoint(X + deviceX, Y + deviceY);
    }

    /// <summary>读取设备返回的显示器范围。</summary>
    public static HoopDesktopScreen? Read(JsonNode? node)
    {
        // Missing or non-integer fields read as 0, so a null node fails the width check and
        // returns null.
        var screen = new HoopDesktopScreen(
            Coordinate(node, "x"),
            Coordinate(node, "y"),
            Coordinate(node, "width"),
            Coordinate(node, "height")
        );
        // The long cast keeps Math.Abs from throwing on int.MinValue.
        return screen.Width is > 0 and <= 32768
            && screen.Height is > 0 and <= 32768
            && Math.Abs((long)screen.X) < 100_000
            && Math.Abs((long)screen.Y) < 100_000 ? screen : null;
    }

    /// <summary>从设备状态读取一个显示坐标。</summary>
    internal static int Coordinate(JsonNode? node, string key) =>
        node?[key] is JsonValue value
        && value.TryGetValue<int>(out var number)
            ? number
            : 0;
}

/// <summary>透过 Hoop 线路控制已登录设备的屏幕操作。</summary>
public sealed class HoopDesktopApi(HoopWorkspaceApi api, string host)
{
    /// <summary>单段输入的长度上限。</summary>
    public const int MaximumText = 4096;

    /// <summary>只允许访问自己账户下已登记的设备标识。</summary>
    public static string Route(string host)
    {
        // A host must be 1 to 64 letters, digits, dots, underscores or hyphens before it goes into
        // the path.
        if (!Regex.IsMatch(host, "^[A-Za-z0-9._-]{1,64}$"))
        {
            throw new ArgumentException("设备标识无效。");
        }
        return $"/hosts/{HoopApi.Query(host)}/desktop";
    }

    /// <summary>执行一次通过确认的屏幕或输入操作。</summary>
    public async Task<JsonObject> CallAsync(
        string action,
        JsonNode? display = null,
        JsonObject? details = null,
        CancellationToken cancellation = default)
    {
        // Any action outside these seven throws before a request is built.
        if (action is not ("status" or "scroll" or "capture" or "click" or "drag" or "text" or "key"))
        {
            throw new ArgumentException("桌面操作不受支持。");
        }

        // Details are deep-cloned so the caller's object is not changed. Action and displayId are
        // written afterwards, so they override any same-named keys in details.
        var body = details?.DeepClone().AsObject() ?? new JsonObject();
        // 画面固定来自用户选中的显示器，避免多屏时操作另一块桌面
        body["action"] = action;
        if (display is not null)
        {
            if (display is not JsonValue value
                || value.ToJsonString().Length > 128)
            {
                throw new ArgumentException("显示器标识无效。");
            }
            // A display must be a single JSON scalar whose JSON text is at most 128 characters;
            // objects and arrays are rejected.
            body["displayId"] = value.DeepClone();
        }
        if (action == "text")
        {
            // The text is read from the merged body, so it comes from details. Newline, tab and
            // carriage return are the only control characters it may contain.
            var text = HoopWorkspaceApi.Text(body, "text");
            if (text.Length is < 1 or > MaximumText ||
                text.Any(c => c < ' ' && c is not ('\n' or '\t' or '\r')))
            {
                throw new ArgumentException("输入文字应在4096字以内，不能包含控制字符。");
            }
        }

        var result = (await api.WriteAsync(Route(host), "POST", body, cancellation))["desktop"];
        if (result is not JsonObject desktop)
        {
            throw HoopConnectionException.Incompatible(0);
        }
        // The checks run in this order so the user sees the most specific cause first:
        // unsupported, then remote off, then permissions, then any other failure.
        if (IsExplicitFalse(desktop, "supported"))
        {
            throw new InvalidOperationException("此设备尚未提供桌面控制。");
        }
        if (IsExplicitFalse(desktop, "remoteEnabled"))
        {
            throw new InvalidOperationException("设备上的远程控制开关已关闭，请在那台设备的 Hoop 中开启。");
        }
        // A flag counts only when it is a JSON boolean false, either at the top level or inside a
        // permissions object. A missing or non-boolean flag is treated as granted.
        if (new[] { "screenCapture", "accessibility", "permission" }.Any(key =>
            IsExplicitFalse(desktop, key)) ||
            (desktop["permissions"] is JsonObject permissions &&
                new[] { "screenCapture", "accessibility" }.Any(key =>
                    IsExplicitFalse(permissions, key))))
        {
            throw new InvalidOperationException("设备尚未允许屏幕捕获或控制，请在该设备中管理权限。");
        }
        // Any error member that is not JSON null fails the call, even when ok is true.
        if (IsExplicitFalse(desktop, "ok") || desktop["error"] is not null)
        {
            throw new InvalidOperationException("设备没有确认这次桌面操作，请核对画面后重试。");
        }
        return desktop;
    }

    /// <summary>明确的 false 才代表设备端缺权限。</summary>
    private static bool IsExplicitFalse(JsonObject data, string key) =>
        data[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && !flag;

    /// <summary>从设备结果读取画面数据。</summary>
    public static byte[] ImageBytes(JsonObject desktop)
    {
        // The first non-empty value among image, data and screenshot is used. If there is none,
        // encoded is empty and the length check rejects it.
        var encoded = new[] { "image", "data", "screenshot" }
            .Select(key => HoopWorkspaceApi.Text(desktop, key))
            .FirstOrDefault(value => value.Length > 0)
            ?? "";
        if (encoded.Length is < 1 or > 3_000_000)
        {
            throw new ArgumentException("设备没有返回可显示的画面，或画面过大。");
        }
        // 兼容带类型声明的数据地址；去掉后再确认它确实是图片
        if (encoded.StartsWith("data:", StringComparison.Ordinal))
        {
            var comma = encoded.IndexOf(',');
            // Only these two prefixes are accepted, and the part after the comma is decoded as
            // plain base64.
            if (comma < 0 || encoded[..comma] is not ("data:image/jpeg;base64" or "data:image/png;base64"))
            {
                throw new ArgumentException("设备画面格式不受支持。");
            }
            encoded = encoded[(comma + 1)..];
        }
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(encoded);
        }
        catch (FormatException error)
        {
            throw new ArgumentException("设备画面无法解码。", error);
        }
        // The decoded bytes must start with one of the two accepted headers, whatever type a data
        // URL declared.
        if (bytes.Length < 8 ||
            (bytes[0] != 0xFF || bytes[1] != 0xD8) &&
            !bytes.AsSpan(0, 8).SequenceEqual(
                new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }
            ))
        {
            throw new ArgumentException("设备画面必须是JPEG或PNG。");
        }
        return bytes;
    }

}

/// <summary>延迟打字发送前的输入缓冲。</summary>
public sealed class HoopDesktopTextBuffer
{
    private readonly StringBuilder text = new();

    /// <summary>追加待发送文字；超过上限时拒绝。</summary>
    public bool Append(string value)
    {
        // A value that would push the total past MaximumText is refused whole and leaves the
        // buffer unchanged, so the buffer never exceeds CallAsync's length limit.
        if (text.Length + value.Length > HoopDesktopApi.MaximumText)
        {
            return false;
        }
        text.Append(value);
        return true;
    }

    /// <summary>取出并清空待发送文本。</summary>
    public string Take()
    {
        // The text is read and then cleared, so each piece is handed out once; an empty buffer
        // returns an empty string.
        var value = text.ToString();
        text.Clear();
        return value;
    }

    /// <summary>放弃本地延迟输入。</summary>
    public void Clear() => text.Clear();
}
