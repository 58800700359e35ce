/*
 * A named conversation group, shown expanded unless Collapsed is set.
 */
namespace HoopCore;

public sealed record HoopConversationGroup(
    string Id,
    string Name,
    bool Collapsed = false);
