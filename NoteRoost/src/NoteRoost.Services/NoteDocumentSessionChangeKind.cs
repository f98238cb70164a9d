namespace NoteRoost.Services;

/// <summary>What changed in a note document session.</summary>
public enum NoteDocumentSessionChangeKind
{
    /// <summary>
    /// Save state is reported apart from content edits.
    /// </summary>
    ContentChanged,
    OwnerChanged,
    TextHistoryChanged,
    SaveStateChanged
}
