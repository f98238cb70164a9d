namespace NoteRoost.Services;

/// <summary>How pasted content is formatted: as it came, in the note's own formatting, or as plain text.</summary>
public enum PasteMode
{
    /// <summary>
    /// The values are explicit, so reordering the members keeps stored or bound numbers unchanged.
    /// </summary>
    KeepSourceFormatting = 0,
    MatchNoteRoostFormatting = 1,
    KeepTextOnly = 2
}
