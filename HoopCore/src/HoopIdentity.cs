namespace HoopCore;

/// <summary>The operator's local Hoop display identity; absence keeps the native "Hoop" fallback.</summary>
/// <param name="Name">Display text only.</param>
public sealed record HoopIdentity(string Name) {
    /// <summary>Parses Hoop's display name wire without enabling a local account model.</summary>
    public static HoopIdentity FromJson(System.Text.Json.JsonElement value) =>
        new(HoopJson.Text(value, "name") ?? "Hoop");
}
