namespace HoopCore;

/// <summary>The single source for conversation typography and spacing.
///
/// <para>Sizes are CSS pixels.</para></summary>
public static class HoopConversationDesign
{
    /// <summary>The conversation body — 正文 — on a reading line
    /// <see cref="ReadingWidth"/> wide.</summary>
    public const double Body = 15;

    /// <summary>Code and paths — 代码（等宽）.</summary>
    public const double Code = 12.5;

    /// <summary>Structural metadata — 元数据: a turn's role, a host's state, the
    /// branch chip.</summary>
    public const double Meta = 12;

    /// <summary>The working trace: a tool's description and output.</summary>
    public const double Work = 13;

    /// <summary>The composer's input.</summary>
    public const double Input = 13;

    /// <summary>The reading line's measure.</summary>
    public const double ReadingWidth = 736;

    /// <summary>The one line-height for prose; code blocks carry their own.</summary>
    public const double LineHeight = 1.75;

    /// <summary>Within a paragraph group: a breath, not a gap.</summary>
    public const double ParagraphGap = 12;

    /// <summary>Between turns.</summary>
    public const double TurnGap = 24;

    /// <summary>Keeps adjacent blocks distinct through distance alone.</summary>
    public const double BlockGap = 12;

    /// <summary>The one shared viewport gutter.</summary>
    public const double Gutter = 24;

    /// <summary>The composer track's radius.</summary>
    public const double InputRadius = 18;

    /// <summary>A tool or callable name's subject, in every surface's first person.
    /// Deliberately not exhaustive: an unknown name passes through unchanged rather
    /// than being rendered as the generic 用了工具, which would hide exactly what it
    /// names.</summary>
    public static string Step(string name) => name switch
    {
        "bash" => "运行命令",
        "process" => "运行程序",
        "read_file" => "读取文件",
        "write_file" => "写入文件",
        "edit_file" => "修改文件",
        "list_dir" => "查看目录",
        "grep" => "搜索内容",
        "glob" => "查找文件",
        "web_fetch" => "打开网页",
        "web_search" => "搜索网页",
        "tool" => "用了工具",
        "any" => "执行操作",
        _ => name,
    };
}
