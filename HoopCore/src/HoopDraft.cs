/*
 * Holds a message draft with its delivery state and image references, merges a failed send back
 * into the editor, and round-trips the draft through JSON. ToJson writes delivery through Name and
 * FromJson reads it back through Parse, so both must agree on the same three names. Reading
 * requires text and a valid delivery.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopCore;

/// <summary>保存输入内容和发送状态的草稿。</summary>
public sealed record HoopDraft(
    string Text,
    HoopDelivery Delivery = HoopDelivery.Editing,
    IReadOnlyList<string>? Images = null)
{
    /// <summary>没有输入的草稿。</summary>
    public static HoopDraft Empty { get; } = new(string.Empty);

    /// <summary>请求已经提交后仍保留给用户修改的记录。</summary>
    public string? PromptId { get; init; }
    /// <summary>发往设备的原始文本；用户在恢复页修改后与 Text 分离。</summary>
    public string? ExecutionText { get; init; }

    /// <summary>发送失败后回收文字和图片。</summary>
    public static HoopDraft RestoreEditing(HoopDraft current, HoopDraft failed)
    {
        if (current.Delivery == HoopDelivery.Uncertain)
        {
            throw new InvalidOperationException("另有未确认的草稿，原发送记录仍保留在恢复页。");
        }
        // Example: an empty current draft takes the failed text, and equal texts are kept once. A
        // current "a" with a failed "b" gives "a", a blank line, then "b".
        var text = string.IsNullOrWhiteSpace(current.Text)
            ? failed.Text
            : current.Text == failed.Text ? current.Text : $"{current.Text}\n\n{failed.Text}";
        // Images are joined current-first, with ordinal duplicates dropped; an empty result is
        // stored as null.
        var images = (current.Images ?? []).Concat(failed.Images ?? [])
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The merged draft is back in Editing and carries no PromptId or ExecutionText.
        return new HoopDraft(text, Images: images.Length == 0 ? null : images);
    }

    /// <summary>转换为可持久化字段。</summary>
    public JsonObject ToJson()
    {
        var value = new JsonObject { ["delivery"] = Name(Delivery) };
        if (Images is not null)
        {
            value["images"] = new JsonArray(Images.Select(image => (JsonNode?)JsonValue.Create(image)).ToArray());
        }
        if (PromptId is not null)
        {
            value["promptId"] = PromptId;
        }
        if (ExecutionText is not null)
        {
            value["executionText"] = ExecutionText;
        }
        value["text"] = Text;
        return value;
    }

    /// <summary>从持久化字段恢复。</summary>
    public static HoopDraft FromJson(JsonElement value)
    {
        var text = HoopJson.Text(value, "text")
            ?? throw new FormatException("draft 缺少 text");
        var deliveryName = HoopJson.Text(value, "delivery");
        var delivery = deliveryName is not null && Parse(deliveryName) is { } parsed
            ? parsed
            : throw new FormatException("draft 的 delivery 无效");
        // Images stay null unless the property is present and is an array, so a missing list is
        // not read as an empty one.
        var images = value.TryGetProperty("images", out var imageList)
            && imageList.ValueKind == JsonValueKind.Array
            ? HoopJson.Strings(value, "images")
            : null;
        // promptId/executionText 需要随草稿往返保存。
        return new HoopDraft(text, delivery, images)
        {
            PromptId = HoopJson.Text(value, "promptId"),
            ExecutionText = HoopJson.Text(value, "executionText"),
        };
    }

    /// <summary>投递状态的稳定名称。</summary>
    public static string Name(HoopDelivery delivery) => delivery switch
    {
        HoopDelivery.Queued => "queued",
        HoopDelivery.Uncertain => "uncertain",
        _ => "editing",
    };

    /// <summary>读取投递状态。</summary>
    public static HoopDelivery? Parse(string value) => value switch
    {
        "editing" => HoopDelivery.Editing,
        "queued" => HoopDelivery.Queued,
        "uncertain" => HoopDelivery.Uncertain,
        _ => null,
    };
}
