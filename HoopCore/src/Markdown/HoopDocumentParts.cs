/*
 * Theme tokens, their numeric lookups, style records and table containers describe a rendered
 * document without any platform type. Tokens carry no colour: HoopTokens maps some of them to an
 * alpha or a thickness, and every other token gets 0. Tables keep a header row and body rows, each
 * with its cell strings, flat text, paragraph style and inline runs.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HoopCore.Markdown;

/// <summary>Platform-neutral theme token. It defines no colour and no platform type.</summary>
public enum HoopBackgroundToken { None, Page, Header, InlineCode, CodeBlock }

/// <summary>Platform-neutral border and background adornment tokens.</summary>
public enum HoopBorderToken
{
    None,
    HeaderBottom,
    QuoteLeading,
    TableHeaderBottom,
    CodeBlock,
    RuleTop
}

public static class HoopTokens
{
    public const double QuoteBarAlpha = 0.45;
    /// <summary>
    /// None and Page fall to the default arm and get 0, so only InlineCode, CodeBlock and Header
    /// get a tinted background.
    /// </summary>
    public static double BackgroundAlpha(HoopBackgroundToken token) => token switch
    {
        HoopBackgroundToken.InlineCode => 0.09,
        HoopBackgroundToken.CodeBlock => 0.06,
        HoopBackgroundToken.Header => 0.05,
        _ => 0
    };
    /// <summary>
    /// HeaderBottom and CodeBlock are border tokens but reach the default arm, so they get
    /// thickness 0 here.
    /// </summary>
    public static double BorderThickness(HoopBorderToken token) => token switch
    {
        HoopBorderToken.RuleTop => 1,
        HoopBorderToken.QuoteLeading => 3,
        HoopBorderToken.TableHeaderBottom => 1,
        _ => 0
    };
    /// <summary>
    /// Its scheme is not http, https or mailto, so HoopSafeUri rejects a link built on it.
    /// </summary>
    public const string CodeToggleScheme = "hoop-code";
}

/// <summary>Reading settings for rendered documents.</summary>
public sealed record HoopMarkdownStyle
{
    public double BodyFontSize { get; init; } = 15;
    public double CodeFontSize { get; init; } = 12.5;
    public double LineSpacing { get; init; } = 11.25;
    public double ParagraphSpacing { get; init; } = 12;
    public bool CodeDisclosure { get; init; }
    /// <summary>
    /// The set uses ordinal comparison; HoopTranscriptCache.Key sorts these ids ordinally, so the
    /// set's order never changes the cache key.
    /// </summary>
    public IReadOnlySet<string> ExpandedCodeBlocks { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}

/// <summary>Per-paragraph configuration.</summary>
public sealed record HoopParagraphStyle
{
    /// <summary>
    /// Defaults to 16, while HoopMarkdownStyle.BodyFontSize defaults to 15; every other member
    /// starts at zero, null or None.
    /// </summary>
    public double FontSize { get; init; } = 16;
    public HoopFontWeight Weight { get; init; }
    public double LineSpacing { get; init; }
    public double SpacingBefore { get; init; }
    public double SpacingAfter { get; init; }
    public double Indent { get; init; }
    public double ContentIndent { get; init; }
    public double? TabStop { get; init; }
    public HoopBackgroundToken Background { get; init; }
    public HoopBorderToken Border { get; init; }
    public double PaddingLeading { get; init; }
    public double PaddingTrailing { get; init; }
}

/// <summary>Immutable semantic inline span.</summary>
public sealed record HoopRun(string Text)
{
    public HoopFontKind FontKind { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public HoopColorToken ColorToken { get; init; }
    public HoopBackgroundToken BackgroundToken { get; init; }
    /// <summary>
    /// Stays null unless set, so a run without a link has no target.
    /// </summary>
    public string LinkUri { get; init; }
}

/// <summary>Resolved GFM table without retaining syntax or platform aggregate types.</summary>
public sealed class HoopTableRow
{
    /// <summary>
    /// Stores the given lists and style by reference without copying or checking them.
    /// </summary>
    public HoopTableRow(bool isHeader, IReadOnlyList<string> cells, string text,
                        HoopParagraphStyle style, IReadOnlyList<HoopRun> runs)
    {
        IsHeader = isHeader;
        Cells = cells;
        Text = text;
        Style = style;
        Runs = runs;
    }
    public bool IsHeader { get; }
    public IReadOnlyList<string> Cells { get; }
    public string Text { get; }
    public HoopParagraphStyle Style { get; }
    public IReadOnlyList<HoopRun> Runs { get; }
}

public sealed class HoopTable
{
    /// <summary>
    /// ColumnWidths is stored as given; nothing here ties its count to the cells of any row.
    /// </summary>
    public HoopTable(HoopTableRow header, IReadOnlyList<HoopTableRow> rows, IReadOnlyList<int> columnWidths)
    {
        Header = header;
        Rows = rows;
        ColumnWidths = columnWidths;
    }
    public HoopTableRow Header { get; }
    public IReadOnlyList<HoopTableRow> Rows { get; }
    public IReadOnlyList<int> ColumnWidths { get; }
    /// <summary>
    /// Yields lazily, the header first and then the body rows in order.
    /// </summary>
    public IEnumerable<HoopTableRow> AllRows
    {
        get
        {
            yield return Header;
            foreach (var r in Rows) yield return r;
        }
    }
    /// <summary>
    /// Joins each row's Text with newlines and no trailing one: a header "a | b" and one row "1 |
    /// 2" give "a | b\n1 | 2".
    /// </summary>
    public string PlainText
    {
        get
        {
            var b = new StringBuilder();
            var first = true;
            foreach (var row in AllRows)
            {
                if (!first) b.Append('\n');
                first = false;
                b.Append(row.Text);
            }
            return b.ToString();
        }
    }
}
