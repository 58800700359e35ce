/*
 * Keeps the rendered document of finished messages and rebuilds it only when its key changes. The
 * key joins the appearance key, the sorted expanded code block ids and each message's role, byte
 * count, text and optional timing. A live reply that is not blank goes into a new document each
 * call, as an assistant header and its body after the cached blocks. HistoryRenderCount counts
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HoopCore.Markdown;

/// <summary>Caches the completed-turn document and appends the live reply to it.</summary>
public sealed class HoopTranscriptCache
{
    /// <summary>
    /// Key always contains '|', so it never equals this empty start and the first Render always
    /// rebuilds.
    /// </summary>
    string _key = string.Empty;
    HoopDocument _completed = HoopDocument.Empty;
    public int HistoryRenderCount { get; private set; }

    public HoopDocument Render(IReadOnlyList<HoopTranscriptMessage> messages, string live,
                               HoopMarkdownStyle style, string appearanceKey)
    {
        var key = Key(messages, style, appearanceKey);
        if (!string.Equals(_key, key, StringComparison.Ordinal))
        {
            _key = key;
            // Renders with an empty live reply, so live text never enters the cached document.
            _completed = HoopMarkdown.Transcript(messages, string.Empty, HoopMarkdown.OwnerLabel, HoopMarkdown.AssistantLabel, style);
            HistoryRenderCount++;
        }
        // Null, empty or whitespace-only live text returns the cached instance itself.
        if (string.IsNullOrWhiteSpace(live)) return _completed;
        // Copies the cached blocks into a new list, so appending the live reply leaves _completed
        // unchanged.
        var blocks = new List<HoopBlock>(_completed.Blocks)
        {
            HoopMarkdown.RoleHeader(HoopMarkdown.AssistantLabel, false, _completed.Count == 0, style)
        };
        blocks.AddRange(HoopMarkdown.Body(live, style).Blocks);
        return new HoopDocument(blocks);
    }

    public static string Key(IReadOnlyList<HoopTranscriptMessage> messages, HoopMarkdownStyle style,
                             string appearanceKey)
    {
        // Sorting makes the key independent of the order in which the set yields its ids.
        var expanded = style.ExpandedCodeBlocks.ToList();
        expanded.Sort(StringComparer.Ordinal);
        var key = new StringBuilder();
        key.Append(appearanceKey).Append('|').Append(string.Join(",", expanded)).Append('|');
        foreach (var message in messages) Append(key, message);
        return key.ToString();
    }

    public static string Signature(IReadOnlyList<HoopTranscriptMessage> messages, string live)
    {
        var signature = new StringBuilder();
        foreach (var message in messages) Append(signature, message);
        // Unlike Key, the signature includes the live text, prefixed by its UTF-8 byte count, and
        // leaves out appearance and style.
        signature.Append("|live:").Append(System.Text.Encoding.UTF8.GetByteCount(live)).Append(':').Append(live);
        return signature.ToString();
    }

    static void Append(StringBuilder key, HoopTranscriptMessage message)
    {
        key.Append(message.RoleKey).Append(':').Append(message.Utf8ByteCount).Append(':').Append(message.Text);
        // Timing appears only when Ms or Tokens has a value, after a unit separator; a missing one
        // of the two appends as empty text.
        if (message.Ms.HasValue || message.Tokens.HasValue)
            key.Append('\x1F').Append(message.Ms).Append('/').Append(message.Tokens);
    }
}
