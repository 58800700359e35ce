/*
 * Picks a conversation row's icon name and status suffix from its Busy flag and its task's state
 * text. Running is checked first, then waiting, then failed; otherwise the row gets a plain bubble
 * with no suffix.
 */
using System.Text.Json;

namespace HoopCore;

/// <summary>会话列表中一行的图标与状态后缀。</summary>
/// <remarks>箭头=进行中、手=等待你决定、感叹=需要处理、气泡=静止。</remarks>
public readonly record struct HoopConversationMark(string Symbol, string Suffix)
{
    /// <summary>由任务状态决定。</summary>
    public static HoopConversationMark Of(HoopConversation conversation)
    {
        // A missing task or state becomes an empty string, which matches no case and falls through
        // to the bubble.
        var state = conversation.Task is { } t ? HoopJson.Text(t, "state") ?? string.Empty : string.Empty;

        if (conversation.Busy || state is "running" or "resuming" or "working")
        {
            return new HoopConversationMark("arrow.triangle.2.circlepath", " · 进行中");
        }
        if (state is "waiting" or "needs-review" or "pending" or "waiting_owner")
        {
            return new HoopConversationMark("hand.raised", " · 等你决定");
        }
        if (state is "failed" or "interrupted")
        {
            return new HoopConversationMark("exclamationmark.circle", " · 需要处理");
        }
        return new HoopConversationMark("bubble.left", string.Empty);
    }
}
