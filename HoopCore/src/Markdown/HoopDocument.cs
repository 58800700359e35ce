using System.Text;

namespace HoopCore.Markdown;

/// <summary>
/// One fenced code block, surfaced as a collapsible disclosure row of its own.
/// </summary>
public sealed class HoopCodeDisclosure
{
    public HoopCodeDisclosure(string text, string toggleId, bool expanded, HoopParagraphStyle style, HoopRun run)
    {
        Text = text;
        ToggleId = toggleId;
        Expanded = expanded;
        Style = style;
        Run = run;
    }

    public string Text { get; }

    public string ToggleId { get; }

    public bool Expanded { get; }

    public HoopParagraphStyle Style { get; }

    public HoopRun Run { get; }
}

/// <summary>
/// A parsed markdown block.
/// </summary>
public sealed class HoopBlock
{
    /// <summary>
    /// These shared empty lists are the defaults, so Inlines and Children are never null even for
    /// kinds that do not set them, and callers can enumerate without checks.
    /// </summary>
    private static readonly IReadOnlyList<HoopRun> NoRuns = Array.Empty<HoopRun>();
    private static readonly IReadOnlyList<HoopBlock> NoBlocks = Array.Empty<HoopBlock>();

    private HoopBlock(HoopBlockKind kind, HoopParagraphStyle style)
    {
        Kind = kind;
        Style = style;
        Inlines = NoRuns;
        Children = NoBlocks;
        CodeLanguage = string.Empty;
        CodeBody = string.Empty;
        ListMarker = string.Empty;
    }

    /// <summary>Raw fenced-code lines.</summary>
    public IReadOnlyList<string> CodeLines { get; private set; } = Array.Empty<string>();

    public HoopBlockKind Kind { get; }

    public HoopParagraphStyle Style { get; }

    public IReadOnlyList<HoopRun> Inlines { get; private set; }

    /// <summary>Heading level.</summary>
    public int HeadingLevel { get; private set; }

    /// <summary>Fenced-code language word, verbatim.</summary>
    public string CodeLanguage { get; private set; }

    /// <summary>Raw fenced-code body with its lines joined by <c>\n</c>.</summary>
    public string CodeBody { get; private set; }

    /// <summary>Stable id of the collapsible code disclosure, when the block is one.</summary>
    public string? ToggleId { get; private set; }

    /// <summary>Collapsible disclosure row of a fenced code block.</summary>
    public HoopCodeDisclosure? Disclosure { get; private set; }

    /// <summary>Whether a fenced code block's disclosure is collapsed.</summary>
    public bool Folded
    {
        // A code block without a disclosure never counts as folded.
        get => Disclosure is not null && !Disclosure.Expanded;
    }

    /// <summary>Nesting level of a list item, zero based.</summary>
    public int ListLevel { get; private set; }

    /// <summary>Rendered marker of a list item.</summary>
    public string ListMarker { get; private set; }

    /// <summary>Whether the item is a bullet or a numbered item.</summary>
    public HoopListMarkerKind MarkerKind { get; private set; }

    /// <summary>Parsed table, when the block is one.</summary>
    public HoopTable? Table { get; private set; }

    /// <summary>Transcript role cue, when the block draws one.</summary>
    public HoopTranscriptRole? Role { get; private set; }

    /// <summary>Child blocks of a nested quote.</summary>
    public IReadOnlyList<HoopBlock> Children { get; private set; }

    internal static HoopBlock Paragraph(HoopParagraphStyle style, IReadOnlyList<HoopRun> inlines)
    {
        return new HoopBlock(HoopBlockKind.Paragraph, style) { Inlines = inlines };
    }

    internal static HoopBlock Heading(int level, HoopParagraphStyle style, IReadOnlyList<HoopRun> inlines)
    {
        return new HoopBlock(HoopBlockKind.Heading, style) { Inlines = inlines, HeadingLevel = level };
    }

    internal static HoopBlock Code(string language, IReadOnlyList<string> lines, string toggleId,
        HoopCodeDisclosure disclosure, HoopParagraphStyle style, IReadOnlyList<HoopRun> inlines)
    {
        return new HoopBlock(HoopBlockKind.CodeBlock, style)
        {
            CodeLanguage = language,
            CodeLines = lines,
            CodeBody = string.Join("\n", lines),
            ToggleId = toggleId,
            Disclosure = disclosure,
            Inlines = inlines,
        };
    }

    internal static HoopBlock Quote(HoopParagraphStyle style, IReadOnlyList<HoopBlock> children)
    {
        return new HoopBlock(HoopBlockKind.BlockQuote, style) { Children = children };
    }

    internal static HoopBlock Rule(HoopParagraphStyle style, HoopRun run)
    {
        var rule = new HoopBlock(HoopBlockKind.ThematicRule, style);
        rule.Inlines = new[] { run };
        return rule;
    }

    internal static HoopBlock List(int level, string marker, HoopListMarkerKind markerKind,
        HoopParagraphStyle style, IReadOnlyList<HoopRun> inlines)
    {
        return new HoopBlock(HoopBlockKind.ListItem, style)
        {
            ListLevel = level,
            ListMarker = marker,
            MarkerKind = markerKind,
            Inlines = inlines,
        };
    }

    internal static HoopBlock TableBlock(HoopTable table, HoopParagraphStyle style)
    {
        return new HoopBlock(HoopBlockKind.Table, style) { Table = table };
    }

    internal static HoopBlock RoleHeaderBlock(HoopTranscriptRole role, HoopParagraphStyle style, HoopRun run)
    {
        var header = new HoopBlock(HoopBlockKind.RoleHeader, style);
        header.Role = role;
        header.Inlines = new[] { run };
        return header;
    }

    /// <summary>Plain text of the block.</summary>
    public string PlainText
    {
        get
        {
            switch (Kind)
            {
                case HoopBlockKind.CodeBlock:
                    if (Disclosure is not null)
                    {
                        // Folded only hides the body: the disclosure text always leads, and the
                        // body follows after a newline only when expanded. A folded block with
                        // disclosure text "code (3 lines)" yields just that text.
                        return Disclosure.Text + (Folded ? string.Empty : "\n" + CodeBody);
                    }

                    // A code block without a disclosure yields only its raw body, so its plain
                    // text never carries a toggle label.
                    return CodeBody;
                case HoopBlockKind.Table:
                    return Table is not null ? Table.PlainText : string.Empty;
                case HoopBlockKind.BlockQuote:
                    // Nested quote children are joined with single newlines, so an empty child
                    // adds an empty line and nothing is skipped.
                    return string.Join("\n", Children.Select(child => child.PlainText));
                // Paragraphs, headings, list items, rules and role headers all fall through to
                // here. The plain text is their runs concatenated with no separator, and the list
                // marker and role are not included.
                default:
                    var builder = new StringBuilder();
                    foreach (var run in Inlines)
                    {
                        builder.Append(run.Text);
                    }

                    return builder.ToString();
            }
        }
    }

    /// <summary>Every layout run the block hosts, in reading order.</summary>
    public IEnumerable<HoopRun> AllRuns
    {
        get
        {
            // The order here is the reading order that callers rely on: inline runs first, then
            // the disclosure row, then table cells row by row, then runs of nested blocks depth
            // first.
            foreach (var run in Inlines)
            {
                yield return run;
            }

            if (Disclosure is not null)
            {
                // A code block carries both its own inlines and the disclosure run, so both appear
                // here, one after the other.
                yield return Disclosure.Run;
            }

            if (Table is not null)
            {
                foreach (var row in Table.AllRows)
                {
                    foreach (var run in row.Runs)
                    {
                        yield return run;
                    }
                }
            }

            // This recurses through nested quotes, so a run inside a quote within a quote still
            // surfaces here once, in document order.
            foreach (var block in Children)
            {
                foreach (var run in block.AllRuns)
                {
                    yield return run;
                }
            }
        }
    }
}

/// <summary>
/// The parsed markdown document: an ordered, read-only sequence of blocks.
/// </summary>
public sealed class HoopDocument
{
    /// <summary>
    /// This is one shared instance with no blocks. Its PlainText is the empty string, and its run
    /// and block walks yield nothing.
    /// </summary>
    public static readonly HoopDocument Empty = new HoopDocument(Array.Empty<HoopBlock>());

    public HoopDocument(IReadOnlyList<HoopBlock> blocks)
    {
        // The list is kept as given and not copied.
        Blocks = blocks;
    }

    public IReadOnlyList<HoopBlock> Blocks { get; }

    public int Count => Blocks.Count;

    public HoopBlock this[int index] => Blocks[index];

    /// <summary>Plain text of the document, every block in order.</summary>
    public string PlainText
    {
        // The parts are joined with single newlines, so a table or code block's own internal
        // newlines sit among them with no block boundary marker.
        get { return string.Join("\n", Blocks.Select(block => block.PlainText)); }
    }

    /// <summary>Every layout run the document hosts, every block in order.</summary>
    public IEnumerable<HoopRun> AllRuns
    {
        // This is lazy: each call walks the blocks afresh, and it reflects whatever list was
        // passed to the constructor.
        get { return Blocks.SelectMany(block => block.AllRuns); }
    }

    /// <summary>Every block, descending through nested quotes.</summary>
    public IEnumerable<HoopBlock> AllBlocks
    {
        get
        {
            // Blocks are yielded in pre-order, each parent before its descendants. Only Children
            // is descended, so table rows and disclosures are not blocks here.
            foreach (var block in Blocks)
            {
                yield return block;
                foreach (var descendant in Descend(block))
                {
                    yield return descendant;
                }
            }
        }
    }

    private static IEnumerable<HoopBlock> Descend(HoopBlock block)
    {
        foreach (var child in block.Children)
        {
            yield return child;
            foreach (var descendant in Descend(child))
            {
                yield return descendant;
            }
        }
    }
}
