using Roost.Core.Models;

namespace NoteRoost.Services;

/// <summary>Stored semantic formatting for a fixed text document.</summary>
public static class NoteFormatCapabilityPolicy
{
    /// <summary>
    /// True when the selected portion or future insertion should store semantic
    /// formatting. Never inspect visual default colors or sizes to approximate this.
    /// </summary>
    public static bool FormattingAllowed(NoteFormatMode format) => format != NoteFormatMode.PlainText;

    /// <summary>
    /// Only Markdown refuses underline. PlainText passes this check, so callers also need
    /// FormattingAllowed.
    /// </summary>
    public static bool UnderlineAllowed(NoteFormatMode format) => format != NoteFormatMode.Markdown;

    /// <summary>
    /// External files may expand from Plain to Markdown. Contracting to Plain is not
    /// allowed for them.
    /// </summary>
    public static bool ConversionAllowed(
        bool isExternalFileBacked, NoteFormatMode target) =>
        !isExternalFileBacked || target == NoteFormatMode.Markdown;
}
