/*
 * Immutable chat view state, where Empty means not busy with blank texts.
 */
namespace HoopCore;

public sealed record HoopChatState
{
    public bool Busy { get; init; }
    public string LiveText { get; init; } = string.Empty;
    public string Notice { get; init; } = string.Empty;

    public static HoopChatState Empty { get; } = new();
}
