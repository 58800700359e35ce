/*
 * Builds a profile from a JSON element only when both id and name yield text, and returns null
 * otherwise.
 */
using System.Text.Json;

namespace HoopCore;

public sealed record HoopNetworkProfile(string Id, string Name)
{
    public static HoopNetworkProfile? FromJson(JsonElement value)
    {
        return HoopJson.Text(value, "id") is { } id
            && HoopJson.Text(value, "name") is { } name ? new(id, name) : null;
    }
}
