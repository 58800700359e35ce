/*
 * Holds one transcript message; RoleKey gives "owner" for Owner and "hoop" for any other role, and
 * Utf8ByteCount recomputes on each read.
 */
namespace HoopCore.Markdown;

public sealed record HoopTranscriptMessage(HoopTranscriptRole Role, string Text, double? Ms = null,
    long? Tokens = null)
{
    public string RoleKey => Role == HoopTranscriptRole.Owner ? "owner" : "hoop";
    public int Utf8ByteCount => System.Text.Encoding.UTF8.GetByteCount(Text);
}
