/*
 * Stores and edits the saved layout of a conversation list: a manual order of conversation ids,
 * user-made groups, which group each conversation belongs to, which groups are collapsed and a
 * sort mode. FromJson reads the layout through the source-generated camelCase JSON context and
 * runs it through Sanitized, which drops invalid ids, groups and memberships. Every edit method
 * returns a new record through a with-expression and leaves the current one unchanged. Ordered
 * applies the layout to a sequence of conversations for display.
 */
using System.Text.Json;

namespace HoopCore;

/// <summary>会话管理层：Order 是用户唯一手选保存的列表顺序。</summary>
public sealed record HoopConversationLayout(
    IReadOnlyList<string> Order,
    IReadOnlyList<HoopConversationGroup> Groups,
    IReadOnlyDictionary<string, string> Membership,
    IReadOnlyList<string> Collapsed,
    string Sort = "manual")
{
    public static HoopConversationLayout Empty => new([], [], new Dictionary<string, string>(), [], "manual");

    public static HoopConversationLayout FromJson(string? json)
    {
        // A blank input, a null result or any exception thrown while parsing gives Empty, so a bad
        // stored value never fails the caller.
        if (string.IsNullOrWhiteSpace(json)) return Empty;
        try { return (JsonSerializer.Deserialize(json, ConversationLayoutJson.Default.HoopConversationLayout) ?? Empty).Sanitized; }
        catch { return Empty; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, ConversationLayoutJson.Default.HoopConversationLayout);

    HoopConversationLayout Sanitized
    {
        get
        {
            // Drops blank ids and ids over 80 characters, then keeps only the first occurrence of
            // each id under ordinal comparison.
            var ids = Order.Where(id => !string.IsNullOrWhiteSpace(id) && id.Length <= 80).Distinct(StringComparer.Ordinal).ToArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Rejects the reserved ids "pinned" and "archived" and any name that is blank, over 40
            // characters or has control characters. The length check runs before trimming, and
            // seen.Add keeps only the first group with a given id.
            var groups = (Groups ?? []).Where(group => group is not null && !string.IsNullOrWhiteSpace(group.Id) && group.Id is not ("pinned" or "archived") && !string.IsNullOrWhiteSpace(group.Name) && group.Name.Length <= 40 && !group.Name.Any(char.IsControl))
                .Select(group => group with { Name = group.Name.Trim() }).Where(group => seen.Add(group.Id)).ToArray();
            var valid = groups.Select(group => group.Id).ToHashSet(StringComparer.Ordinal);
            // A membership survives only when its conversation is in the cleaned order and its
            // group is still a valid group.
            var members = (Membership ?? new Dictionary<string, string>()).Where(pair => ids.Contains(pair.Key) && valid.Contains(pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var collapsed = (Collapsed ?? []).Where(valid.Contains).Distinct(StringComparer.Ordinal).ToArray();
            // Any sort name outside recent, added and title falls back to manual.
            var sort = Sort is HoopConversationSort.Recent or HoopConversationSort.Added or "title" ? Sort : "manual";
            return new HoopConversationLayout(ids, groups, members, collapsed, sort);
        }
    }

    /// <summary>把尚未记录的会话 id 追加到手顺末尾。</summary>
    public HoopConversationLayout WithKnownOrder(IEnumerable<string> ids)
    {
        // Distinct keeps first occurrences, so existing positions stay and new ids join at the
        // end; Order [a,b] with ids [c,a] gives [a,b,c].
        return this with { Order = Order.Concat(ids).Distinct().ToArray() };
    }

    public string GroupOf(string id)
    {
        // Returns an empty string when there is no membership or when the recorded group no longer
        // exists.
        return Membership.TryGetValue(id, out var group) && Groups.Any(item => item.Id == group) ? group : "";
    }

    public IEnumerable<HoopConversation> Ordered(IEnumerable<HoopConversation> conversations)
    {
        // Any sort other than title ranks items by their position in Order. Ids missing from Order
        // get int.MaxValue and sort last, keeping their input order.
        var ranks = Order.Select((id, index) => (id, index)).ToDictionary(pair => pair.id, pair => pair.index);
        return Sort == "title"
            ? conversations.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            : conversations.OrderBy(item => ranks.GetValueOrDefault(item.Id, int.MaxValue));
    }


    /// <summary>把一个会话移到指定位置（before 为 null 表示列表末尾），并设置其分组（空串表示不归组），排序切回手动。</summary>
    public HoopConversationLayout Move(string id, string? before, string group)
    {
        if (group.Length > 0 && !Groups.Any(item => item.Id == group)) throw new ArgumentException("分组不存在。");
        // The id is taken out before the target is searched, so moving a after b in [a,b,c] with
        // before c gives [b,a,c]. A null or unknown before appends the id.
        var order = Order.Where(item => item != id).ToList();
        var index = before is null ? -1 : order.IndexOf(before);
        if (index < 0) order.Add(id); else order.Insert(index, id);
        var membership = Membership.ToDictionary(pair => pair.Key, pair => pair.Value);
        if (group.Length == 0) membership.Remove(id); else membership[id] = group;
        return this with { Order = order, Membership = membership, Sort = "manual" };
    }

    public HoopConversationLayout AddGroup(string name)
    {
        name = name.Trim();
        // The 1 to 40 limit applies to the trimmed name.
        if (name.Length is < 1 or > 40) throw new ArgumentException("分组名请使用 1～40 个字。");
        return this with { Groups = [.. Groups, new HoopConversationGroup(Guid.NewGuid().ToString("N"), name)] };
    }

    public HoopConversationLayout RemoveGroup(string id)
    {
        // Members of the removed group become ungrouped but stay in Order, and the group's
        // collapsed entry is removed too.
        return this with { Groups = Groups.Where(group => group.Id != id).ToArray(), Membership = Membership.Where(pair => pair.Value != id).ToDictionary(pair => pair.Key, pair => pair.Value), Collapsed = Collapsed.Where(group => group != id).ToArray() };
    }

    public HoopConversationLayout RenameGroup(string id, string name) => this with { Groups = Groups.Select(group => group.Id == id ? group with { Name = name.Trim() } : group).ToArray() };

    public HoopConversationLayout MoveGroup(string id, string? before)
    {
        var group = Groups.FirstOrDefault(item => item.Id == id);
        // An unknown group, or one placed before itself, returns this unchanged. A before that
        // matches no group puts the group at the end.
        if (group is null || id == before) return this;
        var groups = Groups.Where(item => item.Id != id).ToList();
        var index = groups.FindIndex(item => item.Id == before);
        groups.Insert(index < 0 ? groups.Count : index, group);
        return this with { Groups = groups };
    }

    /// <summary>
    /// Adds the id to Collapsed when it is absent and removes it when it is present.
    /// </summary>
    public HoopConversationLayout Toggle(string id) => this with { Collapsed = Collapsed.Contains(id) ? Collapsed.Where(item => item != id).ToArray() : [.. Collapsed, id] };
}

/// <summary>会话列表的非手动排序名称。</summary>
public static class HoopConversationSort
{
    public const string Recent = "recent";
    public const string Added = "added";
}

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[System.Text.Json.Serialization.JsonSerializable(typeof(HoopConversationLayout))]
internal partial class ConversationLayoutJson : System.Text.Json.Serialization.JsonSerializerContext;
