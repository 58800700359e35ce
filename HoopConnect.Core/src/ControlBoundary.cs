/*
 * Defines two records: a profile holding an id and a name, and an init-only request that adds
 * content.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace HoopConnect.Core;

public sealed record ControlProfile(string Id, string Name);

public sealed record ControlRequest
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string Content { get; init; }
}
