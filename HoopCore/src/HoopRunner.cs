/*
 * Builds a runner record from JSON, mapping the id "hcode" onto "hoop".
 */
namespace HoopCore;

public sealed record HoopRunner(string Id, bool Available)
{
    public const string Terminal = "hoop";

    public static string Normalize(string id) => id == "hcode" ? Terminal : id;

    /// <summary>
    /// A null id passes through Normalize unchanged and becomes empty.
    /// </summary>
    public static HoopRunner FromJson(System.Text.Json.JsonElement value) =>
        new(Normalize(HoopJson.Text(value, "id")) ?? string.Empty, HoopJson.Flag(value, "available"));
}
