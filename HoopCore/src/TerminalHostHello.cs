/*
 * Parses a host's hello message from a JSON element into an immutable record. It returns null
 * unless the element is a hello carrying a host id, and fills remote-connection details from an
 * optional nested object.
 */
using System.Text.Json;

namespace HoopCore;

public sealed record TerminalHostHello(
    string Version,
    string HostId,
    string Os,
    string Hostname,
    int Pid,
    bool RemoteEnabled,
    bool RemoteConnected,
    string? RemoteHoop,
    int WorkspaceProtocol = 0)
{
    public string? RemoteError { get; init; }

    public static TerminalHostHello? FromJson(JsonElement value)
    {
        // Both checks must pass. Other missing text fields become empty strings, and a missing pid
        // or workspaceProtocol becomes 0.
        if (HoopJson.Text(value, "type") != "hello" || HoopJson.Text(value, "hostId") is not { } hostId)
            return null;
        // When the remote object is absent, both remote flags are false and RemoteHoop and
        // RemoteError stay null.
        var remote = HoopJson.Object(value, "remote");
        return new TerminalHostHello(
            HoopJson.Text(value, "version") ?? string.Empty,
            hostId,
            HoopJson.Text(value, "os") ?? string.Empty,
            HoopJson.Text(value, "hostname") ?? string.Empty,
            (int)(HoopJson.Number(value, "pid") ?? 0),
            remote is { } r && HoopJson.Flag(r, "enabled"),
            remote is { } c && HoopJson.Flag(c, "connected"),
            remote is { } h ? HoopJson.Text(h, "hoop") : null,
            (int)(HoopJson.Number(value, "workspaceProtocol") ?? 0))
        {
            RemoteError = remote is { } e ? HoopJson.Text(e, "error") : null,
        };
    }
}
