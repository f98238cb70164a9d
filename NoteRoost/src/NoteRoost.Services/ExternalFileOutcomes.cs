namespace NoteRoost.Services;

/// <summary>Result of reading an external Markdown/text file.</summary>
public enum ExternalFileReadOutcome
{
    Loaded,
    Missing,
    /// <summary>
    /// Any read error other than a missing file.
    /// </summary>
    Failed
}

/// <summary>Result of saving a note back to its external file.</summary>
public enum ExternalFileSaveOutcome
{
    Saved,

    /// <summary>The file changed on disk since it was loaded; nothing was written.</summary>
    Conflict,

    /// <summary>The file or its folder is gone.</summary>
    Missing,
    Failed
}

/// <summary>The user's answer when the external file changed on disk.</summary>
public enum ExternalFileConflictChoice
{
    Cancel,
    ReloadFromDisk,
    SaveAnyway
}
