/*
 * Reads runner status rows from JSON, deriving a status from flags when none is given.
 */
namespace HoopCore;

public sealed record HoopRunnerStatus(string Id, string Status, string? LoginCommand = null)
{
    public bool Choosable => Status is "ready" or "unknown";

    public static HoopRunnerStatus? FromJson(System.Text.Json.JsonElement value)
    {
        var id = HoopJson.Text(value, "id");
        if (string.IsNullOrEmpty(id)) return null;
        // Without a status text: available gives "ready", else installed gives "signed-out" (not
        // Choosable), else "missing".
        var status = HoopJson.Text(value, "status") ?? (HoopJson.Flag(value, "available") ? "ready"
            : HoopJson.Flag(value, "installed") ? "signed-out" : "missing");
        return new HoopRunnerStatus(id, status, HoopJson.Object(value, "login") is { } login
            ? HoopJson.Text(login, "command") : null);
    }

    public static IReadOnlyList<HoopRunnerStatus> List(System.Text.Json.JsonElement value, string name)
    {
        var rows = new List<HoopRunnerStatus>();
        // Rows without an id are dropped; only "claude" and "codex" rows are kept.
        rows.AddRange(HoopJson.Array(value, name).Select(FromJson).OfType<HoopRunnerStatus>()
            .Where(static row => row.Id is "claude" or "codex"));
        return rows.AsReadOnly();
    }
}
