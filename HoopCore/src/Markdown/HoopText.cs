/*
 * Text helpers treat a space, a tab or any Unicode space separator as blank, and measure column
 * width by counting wide code points as two.
 */
using System.Globalization;

namespace HoopCore.Markdown;

/// <summary>Shared text helpers used by document assembly.</summary>
public static class HoopText
{
    /// <summary>Unicode space probe only; never a complete line- or word-breaking algorithm.</summary>
    public static bool IsSpace(char character)
        => character == ' ' || character == '\t' ||
           CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.SpaceSeparator;

    /// <summary>
    /// Returns the same string instance when neither end is blank, so nothing is copied.
    /// </summary>
    public static string Trim(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && IsSpace(text[start])) start++;
        while (end > start && IsSpace(text[end - 1])) end--;
        return start == 0 && end == text.Length ? text : text.Substring(start, end - start);
    }

    /// <summary>
    /// An empty string has no non-blank character and counts as blank.
    /// </summary>
    public static bool IsBlank(string text)
    {
        foreach (var character in text)
            if (!IsSpace(character)) return false;
        return true;
    }

    /// <summary>Column width where wide East Asian characters and emoji count as two.</summary>
    public static int DisplayWidth(string text)
    {
        var width = 0;
        for (var index = 0; index < text.Length; index++)
        {
            // A surrogate pair is joined into one code point and counted once; a lone surrogate is
            // counted by itself as width 1. Example: "a中😀" gives 1 + 2 + 2 = 5.
            int scalar = text[index];
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length
                && char.IsLowSurrogate(text[index + 1]))
            {
                scalar = char.ConvertToUtf32(text[index], text[index + 1]);
                index++;
            }
            width += IsWide(scalar) ? 2 : 1;
        }
        return width;
    }

    /// <summary>
    /// Each range is inclusive; any scalar outside every range is narrow.
    /// </summary>
    public static bool IsWide(int scalar)
    {
        if (scalar >= 0x1100 && scalar <= 0x115F) return true;
        if (scalar >= 0x2E80 && scalar <= 0xA4CF) return true;
        if (scalar >= 0xAC00 && scalar <= 0xD7A3) return true;
        if (scalar >= 0xF900 && scalar <= 0xFAFF) return true;
        if (scalar >= 0xFE30 && scalar <= 0xFE6F) return true;
        if (scalar >= 0xFF00 && scalar <= 0xFF60) return true;
        if (scalar >= 0xFFE0 && scalar <= 0xFFE6) return true;
        if (scalar >= 0x1F300 && scalar <= 0x1FAFF) return true;
        return scalar >= 0x20000 && scalar <= 0x3FFFD;
    }
}
