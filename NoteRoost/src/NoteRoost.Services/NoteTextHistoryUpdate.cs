namespace NoteRoost.Services;

/// <summary>What an editor document update does to the note's undo history: clear it, keep it, or record the change.</summary>
public enum NoteTextHistoryUpdate
{
    Clear,
    Preserve,
    Record
}
