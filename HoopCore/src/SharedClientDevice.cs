/*
 * Reads host-settings.json from a given home directory to learn the host id and whether remote
 * control is enabled. Read handles the file I/O and Parse does the JSON checks. Any problem in
 * either step gives the Unknown result instead of an exception: platform "windows", no host id,
 * control disabled.
 */
using System.Text.Json;

namespace HoopCore;

public sealed record SharedClientDeviceInfo(
    [property: System.Text.Json.Serialization.JsonPropertyName("platform")] string Platform,
    [property: System.Text.Json.Serialization.JsonPropertyName("hostId")] string? HostId,
    [property: System.Text.Json.Serialization.JsonPropertyName("controlEnabled")] bool ControlEnabled);

public static class SharedClientDevice
{
    /// <summary>
    /// Files or buffers larger than 64 KiB are treated as unknown instead of being read.
    /// </summary>
    const int MaxSettingsBytes = 64 * 1024;
    static SharedClientDeviceInfo Unknown => new("windows", null, false);

    public static SharedClientDeviceInfo Read(string home)
    {
        try
        {
            using var file = new FileStream(
                Path.Combine(home, "host-settings.json"),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (file.Length > MaxSettingsBytes) return Unknown;
            var settings = new byte[(int)file.Length];
            file.ReadExactly(settings);
            // Any byte left after reading Length bytes means the file grew during the read. The
            // partial snapshot is then rejected.
            if (file.ReadByte() != -1) return Unknown;
            return Parse(settings);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException)
        {
            return Unknown;
        }
    }

    public static SharedClientDeviceInfo Parse(ReadOnlyMemory<byte> settings)
    {
        if (settings.Length > MaxSettingsBytes) return Unknown;
        try
        {
            using var document = JsonDocument.Parse(settings, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("hostId", out var idValue) ||
                idValue.ValueKind != JsonValueKind.String) return Unknown;
            var id = idValue.GetString();
            // A host id must be 1–64 characters drawn from ASCII letters, digits, '_', '-' and
            // '.'. Anything else, such as a space or an empty string, yields Unknown.
            if (id is null || id.Length is < 1 or > 64 ||
                id.Any(c => !(c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or '-' or '.'))) return Unknown;
            // Control counts as enabled only when remote.enabled is the JSON literal true. A
            // string "true", a number or a missing object all give false.
            var controlEnabled = root.TryGetProperty("remote", out var remote) &&
                remote.ValueKind == JsonValueKind.Object &&
                remote.TryGetProperty("enabled", out var enabled) &&
                enabled.ValueKind == JsonValueKind.True;
            return new SharedClientDeviceInfo("windows", id, controlEnabled);
        }
        catch (JsonException) { return Unknown; }
    }
}
