/*
 * Turns Markdown text and whole chat transcripts into a platform-neutral document of blocks and
 * styled runs. Transcript walks the messages and emits a role header for each non-blank one, then
 * its rendered body, then an optional meta line. Body hands a string to the private Renderer,
 * whose Render splits it into lines and dispatches on each block's first line to an Append method.
 * Each Append method consumes lines and returns the index of the next unconsumed line, and quotes
 * re-enter Render on their stripped text. Inline text becomes runs through Inline, table cells go
 * through Plain, and code block ids from CodeDisclosureId are looked up in the style's
 * ExpandedCodeBlocks set.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace HoopCore.Markdown;

/// <summary>
/// Hoop 对 CommonMark 的原生子集，只支持本机终端需要的
/// 稳定结构：分隔线、标题、段落、引用、无序/有序/任务列表、代码块、表格和链接。
/// 解析器保持与平台无关：它只能输出 IR，任何 UI 框架都不需要参与语言判定。
/// </summary>
public static class HoopMarkdown
{
    /// <summary>
    /// Default header titles that Transcript uses when no labels are passed.
    /// </summary>
    public const string OwnerLabel = "你";
    public const string AssistantLabel = "Hoop";

    /// <summary>
    /// The first header in a document gets no space above it and later ones get 24; owner titles
    /// use the Secondary colour and assistant titles use Accent.
    /// </summary>
    public static HoopBlock RoleHeader(string title, bool owner, bool first,
        HoopMarkdownStyle? style = null)
    {
        var paragraph = new HoopParagraphStyle
        {
            FontSize = 12, Weight = HoopFontWeight.Semibold, LineSpacing = 0,
            SpacingBefore = first ? 0 : 24, SpacingAfter = 6
        };
        var run = new HoopRun(title)
            { ColorToken = owner ? HoopColorToken.Secondary : HoopColorToken.Accent };
        return HoopBlock.RoleHeaderBlock(owner
            ? HoopTranscriptRole.Owner
            : HoopTranscriptRole.Assistant, paragraph, run);
    }

    /// <summary>
    /// The line is not parsed as Markdown: it becomes one Tertiary-coloured run at a fixed size of
    /// 12.
    /// </summary>
    public static HoopBlock Meta(string line)
    {
        var paragraph = new HoopParagraphStyle
        {
            FontSize = 12, LineSpacing = 0, SpacingBefore = 6, SpacingAfter = 4
        };
        var run = new HoopRun(line) { ColorToken = HoopColorToken.Tertiary };
        return HoopBlock.Paragraph(paragraph, [run]);
    }

    /// <summary>
    /// Each call builds a fresh Renderer, and a null style falls back to a default
    /// HoopMarkdownStyle.
    /// </summary>
    public static HoopDocument Body(string source, HoopMarkdownStyle? style = null) =>
        new(new Renderer(style ?? new()).Render(source));

    /// <summary>把一段完整对话压成平台中立 IR；UI 只上色，不再重新解析回话。</summary>
    public static HoopDocument Transcript(
        IReadOnlyList<HoopTranscriptMessage> messages,
        string live,
        string ownerLabel = OwnerLabel,
        string assistantLabel = AssistantLabel,
        HoopMarkdownStyle? style = null)
    {
        style ??= new();
        var blocks = new List<HoopBlock>();
        // first stays true until a message has actually produced a header, so skipped blank
        // messages do not take the zero top spacing away from the first visible header.
        var first = true;
        foreach (var message in messages)
        {
            // A message whose text is null, empty or whitespace produces nothing, not even a
            // header.
            if (string.IsNullOrWhiteSpace(message.Text)) continue;
            var owner = message.Role == HoopTranscriptRole.Owner;
            blocks.Add(RoleHeader(owner ? ownerLabel : assistantLabel, owner, first, style));
            blocks.AddRange(Body(message.Text, style).Blocks);
            // Only assistant messages that carry an Ms value get a meta line; owner messages never
            // get one.
            if (!owner && message.Ms is { } ms)
                blocks.Add(Meta(TerminalRun.MetaLine(ms, message.Tokens, false)));
            first = false;
        }
        // The live text gets an assistant header but no meta line, and it reuses first, so a
        // transcript made only of live text still starts with zero spacing.
        if (!string.IsNullOrWhiteSpace(live))
        {
            blocks.Add(RoleHeader(assistantLabel, false, first, style));
            blocks.AddRange(Body(live, style).Blocks);
        }
        return new(blocks);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the body with SHA-256 and returns 64 lowercase hex characters. The
    /// id depends only on the body text, so two blocks with identical bodies share one id and
    /// therefore one expanded state.
    /// </summary>
    public static string CodeDisclosureId(string body) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();

    /// <summary>
    /// A Renderer holds only the style, so AppendQuote can create nested instances freely.
    /// </summary>
    private sealed class Renderer(HoopMarkdownStyle style)
    {
        private readonly HoopMarkdownStyle _style = style;

        internal List<HoopBlock> Render(string source)
        {
            // CRLF is replaced before lone CR so that a Windows line ending becomes one newline
            // rather than two; "a\r\nb\rc" splits into three lines.
            var lines = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
            var blocks = new List<HoopBlock>();
            var index = 0;
            while (index < lines.Length)
            {
                var line = lines[index];
                // Blank lines between blocks are dropped; the vertical gaps come only from
                // paragraph spacing.
                if (HoopText.IsBlank(line)) { index++; continue; }
                var fence = Fence(line);
                var heading = Heading(line);
                // The order of checks settles ambiguous lines: a fence wins over everything else,
                // and the rule test runs before the list test, so "- - -" becomes a rule rather
                // than a bullet whose text is "- -".
                if (fence is { } marker) { index = AppendCode(lines, index, marker, line, blocks); continue; }
                if (heading is { } value) { AppendHeading(value.Level, value.Text, blocks); index++; continue; }
                if (IsRule(line)) { AppendRule(blocks); index++; continue; }
                if (QuoteBody(line) is not null) { index = AppendQuote(lines, index, blocks); continue; }
                // A table needs a line containing a pipe, followed directly by a delimiter line; a
                // pipe line without one falls through to list or paragraph handling.
                if (index + 1 < lines.Length && LooksLikeTableRow(line) && IsTableDelimiter(lines[index + 1]))
                { index = AppendTable(lines, index, blocks); continue; }
                if (ListItem(line) is not null) { index = AppendList(lines, index, blocks); continue; }
                // Every Append method returns an index past at least the current line, which keeps
                // this loop advancing.
                index = AppendText(lines, index, blocks);
            }
            return blocks;
        }

        /// <summary>
        /// 只有闭合的 fenced 代码块进入折叠模型；未闭合代码始终保持展开。
        /// 这是 UI 架构级约束，避免“代码历史日志”被一个格式错误吞掉。
        /// </summary>
        private int AppendCode(string[] lines, int start, char marker, string opening, List<HoopBlock> blocks)
        {
            // Body lines are collected until a closing fence with the same marker character; if no
            // fence closes the block, it takes every remaining line.
            var body = new List<string>();
            var index = start + 1;
            var closed = false;
            for (; index < lines.Length; index++)
            {
                // index moves past the closing fence so that the caller resumes after it.
                if (IsClosingFence(lines[index], marker)) { index++; closed = true; break; }
                body.Add(lines[index]);
            }
            while (body.Count > 0 && HoopText.IsBlank(body[^1])) body.RemoveAt(body.Count - 1);
            // A fence whose body is empty or all blank emits no block, but its lines are still
            // consumed.
            if (body.Count == 0) return index;
            var language = FenceLanguage(opening);
            var bodyText = string.Join("\n", body);
            var id = HoopMarkdown.CodeDisclosureId(bodyText);
            // A block can collapse only when disclosure is enabled in the style, the fence is
            // closed and the body has at least two lines; a one-line block is always shown in
            // full.
            var collapsible = _style.CodeDisclosure && closed && body.Count >= 2;
            HoopCodeDisclosure? disclosure = null;
            var expanded = _style.ExpandedCodeBlocks.Contains(id);
            if (collapsible)
            {
                // For example, a closed three-line python fence that is not expanded gets the
                // title "python · 3 行 · 展开"; a fence with no language uses 代码 instead.
                var title = (language.Length == 0 ? "代码" : language) + " · " +
                    body.Count.ToString(CultureInfo.InvariantCulture) +
                    " 行 · " + (expanded ? "收起" : "展开");
                var paragraph = new HoopParagraphStyle
                {
                    FontSize = _style.CodeFontSize, LineSpacing = 2,
                    SpacingBefore = 5, SpacingAfter = expanded ? 0 : 9
                };
                var run = new HoopRun(title)
                    { FontKind = HoopFontKind.Mono, ColorToken = HoopColorToken.Accent, LinkUri = "hoop-code://toggle/" + id };
                disclosure = new(title, id, expanded, paragraph, run);
            }
            // A collapsed block keeps its body lines and id in the IR but gets no runs, so only
            // the disclosure title shows.
            var hideBody = collapsible && !expanded;
            var style = new HoopParagraphStyle
            {
                FontSize = _style.CodeFontSize, LineSpacing = 3,
                SpacingBefore = 5, SpacingAfter = 9, Background = HoopBackgroundToken.CodeBlock,
                PaddingLeading = 12, PaddingTrailing = 8
            };
            var runs = hideBody
                ? Array.Empty<HoopRun>()
                : [ new HoopRun(bodyText) { FontKind = HoopFontKind.Mono } ];
            blocks.Add(HoopBlock.Code(language, body, id, disclosure, style, runs));
            return index;
        }

        private void AppendHeading(int level, string text, List<HoopBlock> blocks)
        {
            // Levels 1 to 3 get font sizes 21, 18 and 16, and deeper levels get 15; levels 1 and 2
            // also get 16 of space above instead of 12.
            var paragraph = new HoopParagraphStyle
            {
                FontSize = level switch { 1 => 21, 2 => 18, 3 => 16, _ => 15 },
                Weight = HoopFontWeight.Semibold,
                LineSpacing = 1,
                SpacingBefore = level <= 2 ? 16 : 12,
                SpacingAfter = 6
            };
            blocks.Add(HoopBlock.Heading(level, paragraph, Inline(text)));
        }

        private void AppendRule(List<HoopBlock> blocks)
        {
            var paragraph = new HoopParagraphStyle
            {
                FontSize = 2, LineSpacing = _style.LineSpacing,
                SpacingBefore = 12, SpacingAfter = 12,
                Border = HoopBorderToken.RuleTop
            };
            // The rule is drawn by the RuleTop border of a 2-point paragraph whose only content is
            // one no-break space.
            blocks.Add(HoopBlock.Rule(paragraph, new HoopRun("\u00A0") { ColorToken = HoopColorToken.Secondary }));
        }

        private int AppendQuote(string[] lines, int start, List<HoopBlock> blocks)
        {
            // Consecutive '>' lines are gathered with the marker and one following space removed;
            // the first line without a leading '>' ends the quote.
            var quoted = new List<string>();
            var index = start;
            for (; index < lines.Length; index++)
            {
                var body = QuoteBody(lines[index]);
                if (body is null) break;
                quoted.Add(body);
            }
            // The stripped text is rendered again by a fresh Renderer, so a quote may hold
            // headings, lists, code or further quotes; "> > x" yields a quote inside a quote.
            var nested = new Renderer(_style).Render(string.Join("\n", quoted));
            var paragraph = new HoopParagraphStyle
            {
                FontSize = _style.BodyFontSize, LineSpacing = _style.LineSpacing,
                Border = HoopBorderToken.QuoteLeading, PaddingLeading = 12
            };
            blocks.Add(HoopBlock.Quote(paragraph, nested));
            return index;
        }

        private int AppendText(string[] lines, int start, List<HoopBlock> blocks)
        {
            var collected = new List<string>();
            var index = start;
            for (; index < lines.Length; index++)
            {
                var line = lines[index];
                // The first line is always taken, which guarantees progress. Later lines end the
                // paragraph at a blank line or at any line StartsBlock accepts, so "text\n# Head"
                // splits into a paragraph and a heading.
                if (HoopText.IsBlank(line) || (index > start && StartsBlock(lines, index))) break;
                collected.Add(HoopText.Trim(line));
            }
            var paragraph = new HoopParagraphStyle
            {
                FontSize = _style.BodyFontSize,
                LineSpacing = _style.LineSpacing,
                SpacingAfter = _style.ParagraphSpacing
            };
            // Source line breaks become single spaces and the joined text is parsed as one string,
            // so emphasis may span source lines.
            blocks.Add(HoopBlock.Paragraph(paragraph, Inline(string.Join(" ", collected))));
            return index;
        }

        /// <summary>
        /// CommonMark 的嵌套列表常由换行与续行组成。这里把缩进 2 个空格等价为
        /// 一层列表，缩进续行合入上一项；这样模型输出的层级不会变成裸露 Markdown。
        /// </summary>
        private int AppendList(string[] lines, int start, List<HoopBlock> blocks)
        {
            // Each pass of this loop emits one list block for one item, so nesting is expressed
            // only through each block's level and indent.
            var index = start;
            while (index < lines.Length)
            {
                var first = ListItem(lines[index]);
                if (first is null)
                {
                    // A non-blank line that is not an item ends the list. Blank lines are skipped
                    // only when the next non-blank line is another item; otherwise they are left
                    // for the caller.
                    if (!HoopText.IsBlank(lines[index])) break;
                    var next = index;
                    while (next < lines.Length && HoopText.IsBlank(lines[next])) next++;
                    if (next >= lines.Length || ListItem(lines[next]) is null) break;
                    index = next;
                    continue;
                }
                var content = first.Value.Text;
                var cursor = index + 1;
                // A continuation line is appended after a single space when it starts with a space
                // or tab and is neither an item nor a block start; "- a\n  b" becomes one item "a
                // b".
                for (; cursor < lines.Length; cursor++)
                {
                    var line = lines[cursor];
                    var body = HoopText.Trim(line);
                    if (body.Length == 0) break;
                    if (ListItem(line) is not null || line.Length == 0 ||
                        (line[0] != ' ' && line[0] != '\t') || StartsBlock(lines, cursor)) break;
                    content += " " + body;
                }
                // ListItem allows levels up to 4, but lists are capped at 3 here. Each level
                // indents by 22, so a level-1 item has Indent 22 and its text starts at 44, after
                // the 22-wide marker column.
                var level = Math.Min(first.Value.Level, 3);
                var indent = level * 22d;
                var ordered = first.Value.Ordered;
                // Ordered markers keep the source number, so "7. x" shows "7." wherever it appears
                // in the list.
                var marker = ordered ? first.Value.Number + "." : BulletSymbol(level);
                var kind = ordered ? HoopListMarkerKind.Ordered : HoopListMarkerKind.Bullet;
                // Task boxes are recognised only in unordered items: "- [x] done" shows ☑ with the
                // text "done", while "1. [x] done" keeps the brackets as text.
                if (!ordered && TaskMarker(content) is { } task)
                {
                    marker = task.Checked ? "☑" : "☐";
                    kind = task.Checked ? HoopListMarkerKind.TaskDone : HoopListMarkerKind.TaskOpen;
                    content = task.Text;
                }
                const double markerWidth = 22;
                var paragraph = new HoopParagraphStyle
                {
                    FontSize = _style.BodyFontSize, LineSpacing = _style.LineSpacing,
                    SpacingAfter = 3, Indent = indent, ContentIndent = indent + markerWidth,
                    TabStop = indent + markerWidth
                };
                // The marker run ends in a tab, and TabStop equals ContentIndent, so the item text
                // starts at the same position as its wrapped lines.
                var runs = new List<HoopRun>
                {
                    new(marker + "\t") { ColorToken = ordered ? HoopColorToken.Secondary : HoopColorToken.Accent }
                };
                runs.AddRange(Inline(content));
                blocks.Add(HoopBlock.List(level, marker, kind, paragraph, runs));
                index = cursor;
            }
            return index;
        }

        /// <summary>
        /// 把 GFM 管道表格 IR 化，各列按列宽自然对齐，不再把裸
        /// <c>a | b</c> 原样甩出来。列宽用 <see cref="HoopText.DisplayWidth"/>
        /// 量（CJK 双宽）；单元格正文去掉内联标记后按纯文本排版；
        /// 分隔行（<c>|---|</c>）只用于认出表头、不渲染。
        /// </summary>
        private int AppendTable(string[] lines, int start, List<HoopBlock> blocks)
        {
            var header = TableCells(lines[start]);
            var dataRows = new List<string[]>();
            var index = start + 2; // 跳过分隔行
            // Data rows continue while lines contain a pipe; a blank line or a line without a pipe
            // ends the table.
            for (; index < lines.Length && LooksLikeTableRow(lines[index]); index++)
                dataRows.Add(TableCells(lines[index]));

            // The column count is taken from the widest row, and shorter rows are padded with
            // empty cells.
            var columns = header.Length;
            foreach (var row in dataRows) columns = Math.Max(columns, row.Length);
            if (columns == 0) return index;

            var rowSources = new List<string[]> { header };
            rowSources.AddRange(dataRows);
            var widths = new int[columns];
            // Widths start at 1 so that an all-empty column still takes space; each width is the
            // largest DisplayWidth of the plain cell text in that column, header included.
            Array.Fill(widths, 1);
            foreach (var row in rowSources)
                for (var col = 0; col < columns; col++)
                {
                    var plain = col < row.Length ? Plain(row[col]) : string.Empty;
                    widths[col] = Math.Max(widths[col], HoopText.DisplayWidth(plain));
                }

            var rows = new List<HoopTableRow>();
            for (var r = 0; r < rowSources.Count; r++)
            {
                var columnsOfRow = rowSources[r];
                var plainColumns = new List<string>();
                var line = new StringBuilder();
                for (var col = 0; col < columns; col++)
                {
                    var plain = col < columnsOfRow.Length ? Plain(columnsOfRow[col]) : string.Empty;
                    plainColumns.Add(plain);
                    line.Append(plain);
                    // Each cell is followed by its column width minus its own width plus 2 spaces,
                    // at least 1, and trailing spaces are trimmed; with widths [3, 2] and a
                    // one-wide "a", the header "a | bb" becomes "a", four spaces, then "bb".
                    line.Append(' ', Math.Max(1, widths[col] - HoopText.DisplayWidth(plain) + 2));
                }
                var body = line.ToString().TrimEnd(' ');
                var isHeader = r == 0;
                // Only the last data row, where r equals dataRows.Count, gets 8 of space below; in
                // a table with only a header, the header keeps its 2.
                var paragraph = new HoopParagraphStyle
                {
                    FontSize = _style.CodeFontSize,
                    Weight = isHeader ? HoopFontWeight.Semibold : HoopFontWeight.Regular,
                    LineSpacing = 3,
                    SpacingBefore = isHeader ? 6 : 0,
                    SpacingAfter = isHeader ? 2 : (r == dataRows.Count ? 8 : 0),
                    Border = isHeader ? HoopBorderToken.TableHeaderBottom : HoopBorderToken.None
                };
                var run = new HoopRun(body)
                {
                    FontKind = HoopFontKind.Mono,
                    Bold = isHeader,
                    ColorToken = isHeader ? HoopColorToken.Label : HoopColorToken.Secondary
                };
                // Each row carries its plain cells as well as the joined monospace line, while the
                // table keeps the shared column widths.
                rows.Add(new(isHeader, plainColumns, body, paragraph, [run]));
            }
            var table = new HoopTable(rows[0], [.. rows.Skip(1)], widths);
            var style = new HoopParagraphStyle
            {
                FontSize = _style.CodeFontSize, LineSpacing = 3,
                Background = HoopBackgroundToken.CodeBlock,
                PaddingLeading = 10, PaddingTrailing = 10
            };
            blocks.Add(HoopBlock.TableBlock(table, style));
            return index;
        }

        /// <summary>
        /// The bold and italic flags are inherited and applied to every plain run; emphasis and
        /// link labels recurse with them, so "**a [b](u)**" gives bold link text.
        /// </summary>
        private List<HoopRun> Inline(string source, bool bold = false, bool italic = false)
        {
            var runs = new List<HoopRun>();
            var plain = new StringBuilder();
            // Flush turns the pending literal characters into one run with the current flags; it
            // runs before each special run so that text order is kept.
            void Flush()
            {
                if (plain.Length == 0) return;
                runs.Add(new(plain.ToString()) { Bold = bold, Italic = italic });
                plain.Clear();
            }
            var index = 0;
            while (index < source.Length)
            {
                var character = source[index];
                // A backslash before a marker character emits that character literally, so "\*"
                // prints "*" and opens no emphasis; a backslash before any other character is
                // kept.
                if (character == '\\' && index + 1 < source.Length && IsMarker(source[index + 1]))
                {
                    plain.Append(source[index + 1]); index += 2; continue;
                }
                // A code span must be non-empty and on one line, or the backtick is kept as
                // literal text; code runs never take the inherited bold or italic.
                if (character == '`' && Span(source, index, "`") is { } code &&
                    code.Text.Length > 0 && !code.Text.Contains('\n'))
                {
                    Flush();
                    runs.Add(new(code.Text) { FontKind = HoopFontKind.Mono, BackgroundToken = HoopBackgroundToken.InlineCode });
                    index = code.Next;
                    continue;
                }
                if (character == '[' && Link(source, index) is { } link)
                {
                    Flush();
                    // Whether the label becomes a link depends on HoopSafeUri.SafeLink returning a
                    // value, and that value, not the raw target, becomes the LinkUri.
                    var scheme = HoopSafeUri.SafeLink(link.Uri);
                    if (scheme is not null)
                        foreach (var run in Inline(link.Label, bold, italic))
                            runs.Add(run with { ColorToken = HoopColorToken.Accent, LinkUri = scheme });
                    else
                    {
                        // Without a value from SafeLink, the label is shown as plain text followed
                        // by the raw target in full-width parentheses, visible but with no link.
                        runs.AddRange(Inline(link.Label, bold, italic));
                        runs.Add(new("（" + link.Uri + "）")
                            { FontKind = HoopFontKind.Mono, ColorToken = HoopColorToken.Secondary });
                    }
                    index = link.Next;
                    continue;
                }
                // An autolink needs both Autolink's own IsSafe check and a value from SafeLink;
                // otherwise the '<' stays as plain text.
                if (character == '<' && Autolink(source, index) is { } autolink &&
                    HoopSafeUri.SafeLink(autolink.Text) is { } autolinkUri)
                {
                    Flush();
                    runs.Add(new(autolink.Text)
                    {
                        Bold = bold, Italic = italic, ColorToken = HoopColorToken.Accent, LinkUri = autolinkUri
                    });
                    index = autolink.Next;
                    continue;
                }
                // '*' and '_' open emphasis only when Emphasis finds a matching close; a double
                // marker adds bold, a single one adds italic, and both combine with the inherited
                // flags.
                if ((character == '*' || character == '_') && Emphasis(source, index) is { } emphasis)
                {
                    Flush();
                    runs.AddRange(Inline(emphasis.Text,
                        bold || emphasis.Strong, italic || !emphasis.Strong));
                    index = emphasis.Next;
                    continue;
                }
                plain.Append(character);
                index++;
            }
            Flush();
            return runs;
        }

        /// <summary>
        /// A fence is three or more backticks or tildes at the start of the trimmed line, and any
        /// text after them is allowed; "```csharp" gives the marker '`', and FenceLanguage reads
        /// "csharp".
        /// </summary>
        internal static char? Fence(string line)
        {
            var trimmed = HoopText.Trim(line);
            if (trimmed.Length == 0) return null;
            var first = trimmed[0];
            return (first is '`' or '~') && Run(trimmed, first) >= 3 ? first : null;
        }

        internal static string FenceLanguage(string line)
        {
            var trimmed = HoopText.Trim(line);
            if (trimmed.Length == 0) return string.Empty;
            var count = Run(trimmed, trimmed[0]);
            return HoopText.Trim(trimmed[count..]);
        }

        /// <summary>
        /// A closing fence must use the opening character at least three times with nothing left
        /// after trimming, but its length need not match the opening, so "````" closes "```".
        /// </summary>
        internal static bool IsClosingFence(string line, char marker)
        {
            var trimmed = HoopText.Trim(line);
            if (trimmed.Length == 0 || trimmed[0] != marker) return false;
            var count = Run(trimmed, marker);
            return count >= 3 && HoopText.Trim(trimmed[count..]).Length == 0;
        }

        /// <summary>
        /// Counts how many leading characters equal the given one, which is 0 when the first
        /// character differs.
        /// </summary>
        private static int Run(string text, char character)
        {
            var count = 0;
            while (count < text.Length && text[count] == character) count++;
            return count;
        }

        /// <summary>
        /// "## Title ##" gives (2, "Title"): the run of '#' sets the level, a space or tab must
        /// follow unless the line ends there, and trailing tokens made only of '#' are removed.
        /// "#tag" and a run of seven '#' return null.
        /// </summary>
        internal static (int Level, string Text)? Heading(string line)
        {
            var value = HoopText.Trim(line);
            if (value.Length == 0 || value[0] != '#') return null;
            var count = Run(value, '#');
            if (count is < 1 or > 6) return null;
            var suffix = value[count..];
            if (suffix.Length > 0 && suffix[0] is not (' ' or '\t')) return null;
            suffix = HoopText.Trim(suffix);
            var cells = new List<string>(suffix.Split(' '));
            while (cells.Count > 0 && cells[^1].Length > 0 && cells[^1].All(character => character == '#'))
                cells.RemoveAt(cells.Count - 1);
            return (count, HoopText.Trim(string.Join(" ", cells)));
        }

        /// <summary>
        /// Whitespace is ignored, so "- - -" and "***" are rules, while "--" and "-*-" are not.
        /// </summary>
        internal static bool IsRule(string line)
        {
            var source = HoopText.Trim(line);
            if (source.Length == 0) return false;
            var first = source[0];
            if (first is not ('-' or '*' or '_')) return false;
            var count = 0;
            foreach (var character in source)
            {
                if (char.IsWhiteSpace(character)) continue;
                if (character != first) return false;
                count++;
            }
            return count >= 3;
        }

        /// <summary>
        /// Returns the text after '&gt;' with at most one space removed, so "&gt;  x" gives " x"
        /// and "&gt;" gives an empty string.
        /// </summary>
        internal static string? QuoteBody(string line)
        {
            var left = HoopText.Trim(line);
            if (left.Length == 0 || left[0] != '>') return null;
            var body = left[1..];
            if (body.Length > 0 && body[0] == ' ') body = body[1..];
            return body;
        }

        internal static (int Level, bool Ordered, int Number, string Text)? ListItem(string line)
        {
            // Indentation is counted on the raw line, with a space as 1 and a tab as 2. Every 2
            // columns make one level, capped at 4, so "    - a" is level 2.
            var spaces = 0;
            foreach (var character in line)
            {
                if (character == ' ') { spaces++; continue; }
                if (character == '\t') { spaces += 2; continue; }
                break;
            }
            var left = HoopText.Trim(line);
            if (left.Length == 0) return null;
            var level = Math.Min(spaces / 2, 4);
            var first = left[0];
            if (first is '-' or '*' or '+')
            {
                var text = left[1..];
                // A bullet must be followed by whitespace or end the line, so "-a" and "*bold*"
                // are not items, while a bare "-" is an empty item.
                return text.Length > 0 && text[0] is not (' ' or '\t') ? null : (level, false, 0, HoopText.Trim(text));
            }
            if (!char.IsNumber(first)) return null;
            var count = 0;
            while (count < left.Length && char.IsNumber(left[count])) count++;
            var suffix = left[count..];
            // An ordered item needs digits, then '.' or ')', then whitespace or the line end; "3)
            // x" gives number 3, while "3.x" is not an item.
            if (suffix.Length == 0 || suffix[0] is not ('.' or ')')) return null;
            var content = suffix[1..];
            if (content.Length > 0 && content[0] is not (' ' or '\t')) return null;
            // NumberStyles.None accepts digits only, and a number too large for int makes TryParse
            // fail, so the line is not an item.
            return int.TryParse(left[..count], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                ? (level, true, number, HoopText.Trim(content))
                : null;
        }

        /// <summary>
        /// Expects text that has already lost its list marker: "[ ] a" is open, "[x]" or "[X]" is
        /// done, and "[x]a" is rejected because a space must follow the brackets.
        /// </summary>
        internal static (bool Checked, string Text)? TaskMarker(string text)
        {
            if (text.Length < 3 || text[0] != '[' || text[2] != ']') return null;
            var state = text[1];
            if (state is not (' ' or 'x' or 'X')) return null;
            var rest = text[3..];
            if (rest.Length > 0 && rest[0] != ' ') return null;
            return (state != ' ', HoopText.Trim(rest));
        }

        /// <summary>
        /// Level 0 gets •, level 1 gets ◦, and every deeper level gets ▪.
        /// </summary>
        internal static string BulletSymbol(int level) => level switch { 0 => "•", 1 => "◦", _ => "▪" };

        /// <summary>
        /// Any non-blank line with a pipe counts; the same test decides whether table data rows
        /// continue.
        /// </summary>
        internal static bool LooksLikeTableRow(string line)
        {
            var text = HoopText.Trim(line);
            return text.Length > 0 && text.Contains('|');
        }

        /// <summary>
        /// Needs at least one '-' and either a pipe or a leading '-'. Every cell must be non-empty,
        /// contain '-', and use only '-' and ':', so "|:--|--:|" passes and "| - | |" fails on its
        /// empty cell.
        /// </summary>
        internal static bool IsTableDelimiter(string line)
        {
            var text = HoopText.Trim(line);
            if (!text.Contains('-')) return false;
            if (!text.Contains('|') && !text.StartsWith('-')) return false;
            var cells = TableCells(text);
            if (cells.Length == 0) return false;
            foreach (var cell in cells)
            {
                if (cell.Length == 0 || !cell.Contains('-')) return false;
                foreach (var mark in cell)
                    if (mark is not ('-' or ':')) return false;
            }
            return true;
        }

        /// <summary>
        /// One leading and one trailing pipe are dropped, and the rest splits on unescaped pipes.
        /// An escaped pipe keeps its backslash, so "| a \| b | c |" gives "a \| b" and "c", and
        /// Plain later turns the first into "a | b".
        /// </summary>
        internal static string[] TableCells(string line)
        {
            var source = HoopText.Trim(line);
            if (source.StartsWith('|')) source = source[1..];
            if (source.EndsWith('|')) source = source[..^1];
            var cells = new List<string>();
            var current = new StringBuilder();
            var escaped = false;
            foreach (var character in source)
            {
                if (escaped) { current.Append(character); escaped = false; continue; }
                if (character == '\\') { escaped = true; current.Append(character); continue; }
                if (character == '|') { cells.Add(HoopText.Trim(current.ToString())); current.Clear(); continue; }
                current.Append(character);
            }
            cells.Add(HoopText.Trim(current.ToString()));
            return cells.ToArray();
        }

        /// <summary>
        /// Mirrors the block tests in Render and adds blank lines; paragraphs and list
        /// continuations stop at any line this accepts.
        /// </summary>
        internal static bool StartsBlock(string[] lines, int index)
        {
            var line = lines[index];
            return HoopText.IsBlank(line) || Fence(line) is not null || Heading(line) is not null ||
                IsRule(line) || QuoteBody(line) is not null || ListItem(line) is not null ||
                (index + 1 < lines.Length && LooksLikeTableRow(line) && IsTableDelimiter(lines[index + 1]));
        }

        /// <summary>
        /// These are the only characters that a backslash escapes, in Inline and Plain alike.
        /// </summary>
        internal static bool IsMarker(char character) => "\\`*_{}[]()#+-.!>~|".Contains(character);

        /// <summary>
        /// Returns the text up to the next matching close and the index just after that close. A
        /// close directly after the opening, or one preceded by whitespace, is passed over, so "``"
        /// and "*a *" find no span.
        /// </summary>
        internal static (string Text, int Next)? Span(string source, int start, string opening)
        {
            if (opening.Length == 0 || start < 0 || start >= source.Length) return null;
            for (var cursor = 0; cursor < opening.Length; cursor++)
                if (start + cursor >= source.Length || source[start + cursor] != opening[cursor]) return null;
            var index = start + opening.Length;
            while (index < source.Length)
            {
                // Escaped characters are skipped, so an escaped closing marker never ends the
                // span. Inside a code span a backslash is literal.
                if (opening[0] != '`' && source[index] == '\\' && index + 1 < source.Length) { index += 2; continue; }
                var closes = true;
                for (var cursor = 0; cursor < opening.Length; cursor++)
                    if (index + cursor >= source.Length || source[index + cursor] != opening[cursor]) { closes = false; break; }
                if (closes && index > start + opening.Length && !char.IsWhiteSpace(source[index - 1]))
                    return (source[(start + opening.Length)..index], index + opening.Length);
                index++;
            }
            return null;
        }

        /// <summary>
        /// '_' is ignored after a letter or digit, so snake_case stays literal; "**a**" gives ("a",
        /// true, 5) and "*a*" gives ("a", false, 3), and text that starts with whitespace is
        /// rejected.
        /// </summary>
        internal static (string Text, bool Strong, int Next)? Emphasis(string source, int start)
        {
            var character = source[start];
            if (character != '*' && character != '_') return null;
            if (character == '_' && start > 0 &&
                (char.IsLetter(source[start - 1]) || char.IsNumber(source[start - 1]))) return null;
            var count = start + 1 < source.Length && source[start + 1] == character ? 2 : 1;
            var span = Span(source, start, new string(character, count));
            return span is { Text.Length: > 0 } && !char.IsWhiteSpace(span.Value.Text[0])
                ? (span.Value.Text, count == 2, span.Value.Next)
                : null;
        }

        /// <summary>
        /// Reads from '&lt;' to the first '&gt;' and fails on a space, tab, newline or a second
        /// '&lt;'. The text must be non-empty and pass HoopSafeUri.IsSafe, and Next points just
        /// after the '&gt;'.
        /// </summary>
        internal static (string Text, int Next)? Autolink(string source, int start)
        {
            if (start >= source.Length || source[start] != '<') return null;
            var value = new StringBuilder();
            for (var index = start + 1; index < source.Length; index++)
            {
                var character = source[index];
                if (character == '>') return value.Length > 0 && HoopSafeUri.IsSafe(value.ToString())
                    ? (value.ToString(), index + 1)
                    : null;
                if (character is ' ' or '\n' or '\t' or '<') return null;
                value.Append(character);
            }
            return null;
        }

        /// <summary>
        /// Label brackets may nest, and backslash pairs are kept as written. The destination allows
        /// balanced parentheses and keeps only its first space-separated word with '&lt;' and
        /// '&gt;' removed, so "[a](&lt;u&gt; \"t\")" gives label "a" and target "u".
        /// </summary>
        internal static (string Label, string Uri, int Next)? Link(string source, int start)
        {
            if (start >= source.Length || source[start] != '[') return null;
            var label = new StringBuilder();
            var depth = 0;
            var index = start + 1;
            while (index < source.Length)
            {
                var character = source[index];
                if (character == '\\' && index + 1 < source.Length) { label.Append(character).Append(source[index + 1]); index += 2; continue; }
                if (character == '[') depth++;
                if (character == ']') { if (depth == 0) break; depth--; }
                label.Append(character);
                index++;
            }
            // The label's ']' must be followed directly by '(', so "[a] (u)" is not a link.
            if (index >= source.Length || source[index] != ']' || index + 1 >= source.Length || source[index + 1] != '(')
                return null;
            var uri = new StringBuilder();
            var nested = 0;
            index += 2;
            for (; index < source.Length; index++)
            {
                var character = source[index];
                if (character == '(') nested++;
                if (character == ')') { if (nested == 0) break; nested--; }
                uri.Append(character);
            }
            if (index >= source.Length || source[index] != ')') return null;
            var raw = uri.ToString();
            var destination = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var target = destination.Length == 0 ? raw : destination[0];
            // An empty label or target gives no link, and Inline then prints the '[' literally.
            if (label.Length == 0 || target.Length == 0) return null;
            target = target.Replace("<", string.Empty, StringComparison.Ordinal).Replace(">", string.Empty, StringComparison.Ordinal);
            return (label.ToString(), target, index + 1);
        }

        /// <summary>
        /// Removes inline markup for table layout: escapes keep the escaped character, links become
        /// their raw label, and every backtick, '*' and '_' is dropped, so "**a** [b](u)" becomes
        /// "a b".
        /// </summary>
        internal static string Plain(string source)
        {
            var output = new StringBuilder();
            var index = 0;
            while (index < source.Length)
            {
                var character = source[index];
                if (character == '\\' && index + 1 < source.Length && IsMarker(source[index + 1]))
                { output.Append(source[index + 1]); index += 2; continue; }
                if (character == '[' && Link(source, index) is { } link)
                { output.Append(link.Label); index = link.Next; continue; }
                if (character is '`' or '*' or '_') { index++; continue; }
                output.Append(character);
                index++;
            }
            return output.ToString();
        }
    }
}
