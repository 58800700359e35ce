/*
 * Declares the enumerations the markdown code uses to classify blocks and list markers and to pick
 * color, font face, weight and transcript role.
 */
namespace HoopCore.Markdown;

public enum HoopBlockKind
{
    Paragraph, Heading, CodeBlock, BlockQuote, ThematicRule, ListItem, Table, RoleHeader
}

public enum HoopListMarkerKind { Bullet, Ordered, TaskOpen, TaskDone }

public enum HoopColorToken { Label, Secondary, Tertiary, Accent }

public enum HoopFontKind { Body, Mono }

public enum HoopFontWeight { Regular, Semibold, Bold }

public enum HoopTranscriptRole { Owner, Assistant }
