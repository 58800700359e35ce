/*
 * Checks a browser offer message and rebuilds it with only the session description text, viewport
 * width and height, and pixel ratio. It throws ArgumentException when any of these is out of
 * range.
 */
using System.Text.Json.Nodes;

namespace HoopCore;

public static class HoopBrowserOffer
{
    public static JsonObject Validate(JsonObject message)
    {
        var sdp = HoopWorkspaceApi.Text(message, "sdp", "");
        if (!sdp.StartsWith("v=0", StringComparison.Ordinal) || sdp.Length > 200_000)
        {
            throw new ArgumentException("Invalid browser offer");
        }
        var width = Dimension(message, "w", 320, 2560);
        var height = Dimension(message, "h", 240, 1440);
        // The ratio must be a finite number from 1 to 3 inclusive, and a missing or non-numeric
        // dpr fails the same way.
        if (message["dpr"] is not JsonValue ratioNode || !ratioNode.TryGetValue<double>(out var ratio) || !double.IsFinite(ratio) || ratio is < 1 or > 3)
        {
            throw new ArgumentException("Invalid browser pixel ratio");
        }
        return new JsonObject { ["sdp"] = sdp, ["w"] = width, ["h"] = height, ["dpr"] = ratio };
    }

    internal static int Dimension(JsonObject value, string key, int minimum, int maximum)
    {
        // Bounds are inclusive: a width of 320 or 2560 passes, while 2561 throws.
        if (value[key] is not JsonValue node || !node.TryGetValue<int>(out var number) || number < minimum || number > maximum)
        {
            throw new ArgumentException("Invalid browser viewport");
        }
        return number;
    }
}
