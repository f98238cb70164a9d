namespace NoteRoost.Views;

/// <summary>A keyboard move between notes or between pieces of work in the workspace.</summary>
public enum WorkspaceNavigationAction
{
    None,
    NextNote,
    PreviousNote,
    NextWork,
    PreviousWork
}
