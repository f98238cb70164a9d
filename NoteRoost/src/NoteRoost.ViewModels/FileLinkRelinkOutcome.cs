namespace NoteRoost.ViewModels;

/// <summary>The result of Locate &amp; Relink for a file link.</summary>
public enum FileLinkRelinkOutcome
{
    Success,
    Cancelled,
    RetryRequested
}
