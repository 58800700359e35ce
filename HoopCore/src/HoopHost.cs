/*
 * Builds host records from relay JSON replies and lists the other devices. FromJson reads each
 * field through the HoopJson helpers and fills in defaults where a field is missing, but it
 * rejects any entry without a non-empty id. Devices passes the "hosts" array through FromJson,
 * drops the rejected entries, and keeps only entries of kind "device" whose id differs from the
 * caller's own id.
 */
using System.Text.Json;

namespace HoopCore;

public sealed record HoopHost(string Id, string Kind, string Name, string Os, bool Online, double? LastSeen, IReadOnlyList<string> Roots, bool Approvals, string Version)
{
    /// <summary>
    /// Init-only, so FromJson sets it in an object initializer after the positional constructor
    /// runs; the empty-array default keeps it non-null when no runners are supplied.
    /// </summary>
    public IReadOnlyList<HoopRunnerStatus> Runners { get; init; } = Array.Empty<HoopRunnerStatus>();

    /// <summary>
    /// 从中继 `devices`/`hosts` 响应解出单台主机。字段缺失时给出合理默认值。
    /// </summary>
    /// <param name="value">单台主机的 Json 元素。</param>
    /// <returns>解出的主机记录；`id` 为空时返回 null。</returns>
    public static HoopHost? FromJson(JsonElement value)
    {
        var id = HoopJson.Text(value, "id");
        // The pattern rejects both a missing id and an empty string.
        if (id is not { Length: > 0 })
        {
            return null;
        }
        // Kind falls back to "device", so an entry without a kind still passes the Devices filter.
        // Name falls back to the id.
        return new(
            id,
            HoopJson.Text(value, "kind") ?? "device",
            HoopJson.Text(value, "name") ?? id,
            HoopJson.Text(value, "os") ?? "",
            HoopJson.Flag(value, "online"),
            HoopJson.Number(value, "lastSeen"),
            HoopJson.Strings(value, "roots"),
            HoopJson.Flag(value, "approvals"),
            HoopJson.Text(value, "version") ?? "")
        {
            Runners = HoopRunnerStatus.List(value, "runners")
        };
    }

    /// <summary>
    /// 非本机的设备列表。
    /// </summary>
    /// <param name="reply">中继返回的设备查询响应。</param>
    /// <param name="ownHostId">本机设备 ID，用于过滤自身。</param>
    /// <returns>除本机外的设备只读列表。</returns>
    public static IReadOnlyList<HoopHost> Devices(JsonElement reply, string ownHostId) =>
        [.. HoopJson.Array(reply, "hosts")
            .Select(FromJson)
            .OfType<HoopHost>()
            .Where(host => host.Kind == "device" && host.Id != ownHostId)];
}
