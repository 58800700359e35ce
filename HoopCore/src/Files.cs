using System.Text.Json;

namespace HoopCore;

/// <summary>A folder row shown by the native file browser.</summary>
/// <param name="Name">Basename; empty when absent.</param>
/// <param name="Dir">Whether the listed path is a folder.</param>
/// <param name="Size">Byte size; missing or out-of-range values read as <see cref="long.MaxValue"/>.</param>
/// <param name="Modified">Modification time wire value kept as double.</param>
public sealed record HoopFileEntry(string Name, bool Dir, long Size, double Modified) {
    /// <summary>Parses one remote listing row without changing the server payload shape.</summary>
    public static HoopFileEntry FromJson(JsonElement value) {
        // A missing name becomes empty rather than null, so callers can compare and display it
        // without a null check.
        string name = HoopJson.Text(value, "name") ?? string.Empty;
        bool directory = HoopJson.Flag(value, "dir");
        // The upper bound keeps the cast inside the long range; a missing, negative, NaN or larger
        // value fails the pattern and falls back to long.MaxValue.
        long size = HoopJson.Number(value, "size") is >= 0 and <= long.MaxValue
            ? (long)HoopJson.Number(value, "size")!.Value
            : long.MaxValue;
        // The "mtime" key wins over "modified"; with neither present the time reads as 0.
        double modified = HoopJson.Number(value, "mtime") ?? HoopJson.Number(value, "modified") ?? 0;
        return new(name, directory, size, modified);
    }
}

/// <summary>Mirrors Hoop's bounded in-webview preview contract.</summary>
/// <remarks>
/// Absolute URLs from the device use a dedicated non-navigating hostname so a remote origin
/// can never become a live navigation target in the native window.
/// </remarks>
public static class HoopFilePreview {
    /// <summary>Hoop's preview ceiling in bytes.</summary>
    public const long MaximumBytes = 52_428_800;

    /// <summary>Classifies a displayed name after path syntax is rejected.</summary>
    public static HoopFileKind Kind(string path) {
        // Any absolute, backslash, drive or colon, control-character or dot-segment path is
        // refused before the extension is looked at, and so is an empty segment, as in "a//b" or a
        // trailing "/".
        if (string.IsNullOrWhiteSpace(path) || path.Length > 2048 || path.StartsWith('/') ||
            path.Contains('\\') || path.Contains(':') ||
            path.Any(char.IsControl) || path.Split('/').Any(p => p is "." or ".." or ""))
            return HoopFileKind.None;
        // Only the last extension decides, and case is ignored, so "Photo.JPG" and "x.tar.png" are
        // both images.
        return Path.GetExtension(path).ToLowerInvariant() switch {
            ".png" or ".jpg" or ".gif" or ".svg" or ".bmp" or ".ico" or ".jpeg" or ".webp" or ".avif"
                => HoopFileKind.Image,
            ".pdf" => HoopFileKind.Pdf,
            ".mp3" or ".m4a" or ".ogg" or ".wav" or ".aac" or ".flac" or ".opus" => HoopFileKind.Audio,
            ".mp4" or ".m4v" or ".ogv" or ".mov" or ".webm" => HoopFileKind.Video,
            _ => HoopFileKind.None,
        };
    }

    /// <summary>Allows only inert local objects and Hoop's private hostname.</summary>
    public static bool AllowedResource(string address) => Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
        && (uri.Scheme is "blob" or "data" or "chrome-extension"
            || uri.Scheme == "about" && address == "about:blank"
            || uri.Scheme == Uri.UriSchemeHttps && uri.Host == "hoop-native-file.invalid" &&
                uri.UserInfo.Length == 0 && uri.IsDefaultPort);

    /// <summary>Builds the exact off-remote wrapper Hoop serves for each media type.</summary>
    public static string Document(HoopFileKind kind, string extension) {
        // Round-tripping through Kind ties the extension to the claimed kind, so "content" plus
        // the extension is always a known media name. PDFs are refused here because this wrapper
        // has no PDF tag.
        if (Kind("preview" + extension) != kind || kind is HoopFileKind.None or HoopFileKind.Pdf)
            throw new ArgumentException("Unsupported file preview");
        // Any kind that reaches this point and is neither image nor audio is video.
        string tag = kind switch { HoopFileKind.Image => "img", HoopFileKind.Audio => "audio", _ => "video" };
        return $$"""
        <!doctype html><meta charset="utf-8"><meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src 'self' data: blob:; media-src 'self' blob:; style-src 'unsafe-inline'"><style>html,body{margin:0;width:100%;height:100%;background:#FCFBF6;color:#1C1A14}body{display:flex;align-items:center;justify-content:center}img,video{max-width:100%;max-height:100%;object-fit:contain}audio{width:min(90%,700px)}</style><{{tag}} src="content{{extension}}"{{(kind == HoopFileKind.Image ? " alt=\"图片预览\">" : $" controls preload=\"metadata\"></{tag}>")}}{{(kind == HoopFileKind.Image ? "" : "<p style=\"position:fixed;bottom:12px;font:13px system-ui\">无法播放时，可下载后用 Windows 应用打开。</p>")}}
        """;
    }
}

/// <summary>The reply to a JSON upload: whether it was stored and the path it was stored at.</summary>
public sealed record HoopUploadResult(bool Ok, string? Path) {
    public static HoopUploadResult FromJson(JsonElement value) =>
        new(HoopJson.Flag(value, "ok"), HoopJson.Text(value, "path"));
}
