/*
 * Reads the login flag of an auth status JSON object into a record.
 */
using System.Text.Json;

namespace HoopCore;

public sealed record HoopAuthState(bool Login)
{
    public static HoopAuthState FromJson(JsonElement value) => new(HoopJson.Flag(value, "login"));
}
