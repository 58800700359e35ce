/*
 * Parses a JSON release manifest into a version plus the artifact rows that pass every check, and
 * compares x.y.z versions. Parse rejects the whole manifest with FormatException on bad structure,
 * schema, product or version, but silently drops individual artifact rows that fail. Matches then
 * checks a downloaded file against a kept row's size and lowercase SHA-256.
 */
namespace HoopCore;

/// <summary>A release manifest with x.y.z version order.</summary>
public sealed record HoopRelease(string Version, IReadOnlyList<HoopReleaseArtifact> Artifacts)
{
    /// <summary>
    /// Parses a release manifest fail-closed (only verified rows kept).
    /// </summary>
    /// <param name="json">UTF-8 manifest bytes.</param>
    public static HoopRelease Parse(ReadOnlySpan<byte> json, string? product = null)
    {
        // JSON, type and argument errors inside are rethrown as FormatException, so callers handle
        // a single exception type.
        try
        {
            // The document must stay alive while root and its child elements are read, hence the
            // using declaration.
            using var document = System.Text.Json.JsonDocument.Parse(json.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) throw new FormatException("manifest is not an object");
            if (!root.TryGetProperty("schema", out var schema) || schema.ValueKind != System.Text.Json.JsonValueKind.Number || schema.GetInt32() != 1)
                throw new FormatException("unknown manifest schema");
            // Checked only when a product is given; a non-string product value makes GetString
            // throw InvalidOperationException, which becomes FormatException.
            if (product is not null && (!root.TryGetProperty("product", out var name) || name.GetString() != product))
                throw new FormatException("manifest is for another product");
            // A missing version becomes empty, which fails TryVersion below and rejects the
            // manifest.
            var version = root.TryGetProperty("version", out var value) ? value.GetString() ?? string.Empty : string.Empty;
            if (!TryVersion(version, out _)) throw new FormatException("manifest has no x.y.z version");
            var artifacts = new List<HoopReleaseArtifact>();
            // A missing or non-array artifacts property yields an empty list, not an error.
            if (root.TryGetProperty("artifacts", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                {
                    // Only a JSON literal true counts; a string "true" or a missing flag skips the
                    // row.
                    if (item.ValueKind != System.Text.Json.JsonValueKind.Object || !item.TryGetProperty("verified", out var verified)
                        || verified.ValueKind != System.Text.Json.JsonValueKind.True) continue;
                    var target = Text(item, "target");
                    var file = Text(item, "file");
                    var digest = Text(item, "sha256");
                    // A missing or non-numeric bytes value becomes 0, which the size check below
                    // rejects.
                    var size = item.TryGetProperty("bytes", out var bytes) && bytes.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? bytes.GetInt64() : 0;
                    // Rows failing any check are dropped without error.
                    if (target.Length == 0 || !SafeFile(file) || size <= 0 || !IsSha256(digest)) continue;
                    artifacts.Add(new HoopReleaseArtifact(target, file, size, digest));
                }
            return new HoopRelease(version, artifacts);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("manifest is not valid JSON", exception);
        }
    }

    /// <summary>Returns the artifact for a target, when present.</summary>
    public HoopReleaseArtifact? For(string target) => Artifacts.FirstOrDefault(artifact => artifact.Target == target);

    /// <summary>True when this release is a higher version than <paramref name="installed" />.</summary>
    public bool IsNewerThan(string? installed) => Compare(Version, installed) > 0;

    /// <summary>Compares x.y.z versions; an invalid version sorts below a valid one.</summary>
    public static int Compare(string? left, string? right)
    {
        var isLeft = TryVersion(left, out var a);
        var isRight = TryVersion(right, out var b);
        // If either side is invalid, booleans decide: false sorts below true, so ("x", "1.0.0")
        // returns negative and two invalid versions compare equal.
        if (!isLeft || !isRight) return isLeft.CompareTo(isRight);
        // Compares numerically: 1.10.0 against 1.9.5 differs at index 1, where 10 > 9 gives
        // positive.
        for (var index = 0; index < 3; index++)
            if (a![index] != b![index]) return a[index].CompareTo(b[index]);
        return 0;
    }

    /// <summary>Verifies a downloaded file matches size and digest.</summary>
    public static bool Matches(string path, HoopReleaseArtifact artifact)
    {
        try
        {
            var info = new FileInfo(path);
            // The cheap length check runs first, so a wrong-size file is never hashed.
            if (!info.Exists || info.Length != artifact.Bytes) return false;
            using var stream = File.OpenRead(path);
            // Lowercase hex matches the only form IsSha256 accepts in Parse.
            return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)) == artifact.Sha256;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    private static bool TryVersion(string? text, out int[]? parts)
    {
        parts = new[] { 0, 0, 0 };
        // Strips build and prerelease suffixes: "1.2.3-beta+7" becomes "1.2.3"; "1.2" has two
        // fields and fails.
        var fields = (text ?? string.Empty).Split('+')[0].Split('-')[0].Split('.');
        if (fields.Length != 3) return false;
        for (var index = 0; index < 3; index++)
            if (!int.TryParse(fields[index], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out parts![index])) return false;
        return true;
    }

    /// <summary>
    /// Returns empty for a missing or non-string property.
    /// </summary>
    private static string Text(System.Text.Json.JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
            return string.Empty;
        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Allows only ASCII letters, digits, '-', '.', '_', 1 to 127 chars, no leading dot; "../x"
    /// fails on '/'.
    /// </summary>
    private static bool SafeFile(string file)
    {
        return file.Length is > 0 and < 128
            && file.All(static character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_')
            && !file.StartsWith('.');
    }

    /// <summary>
    /// Uppercase hex is rejected: exactly 64 of 0-9a-f.
    /// </summary>
    private static bool IsSha256(string text) =>
        text.Length == 64 && text.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
