namespace NoteRoost.ViewModels;

/// <summary>What an empty workspace page writes to when the user starts typing.</summary>
public enum WorkspaceWritableBlankKind
{
    None,
    General,
    AttachedWork,
    DetectedWork
}
