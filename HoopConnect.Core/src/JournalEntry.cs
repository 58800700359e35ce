using System.Text.Json.Nodes;

namespace HoopConnect.Core;

/// <summary>
/// One journal event. ToJson writes the keys Journal.Sanitize reads back, and leaves out the
/// optional ones that are null.
/// </summary>
public sealed record JournalEntry(string Event, string Phase, long Time)
{
    public string? Attempt { get; init; }
    public int? Pid { get; init; }
    public int? ExitCode { get; init; }
    public int? Signal { get; init; }

    public JsonObject ToJson()
    {
        var json = new JsonObject { ["event"] = Event, ["phase"] = Phase, ["time"] = Time };
        if (Attempt is not null) json["attempt"] = Attempt;
        if (Pid is not null) json["pid"] = Pid;
        if (ExitCode is not null) json["exit_code"] = ExitCode;
        if (Signal is not null) json["signal"] = Signal;
        return json;
    }
}
