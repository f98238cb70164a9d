namespace NoteRoost.ViewModels;

/// <summary>What a detected, not yet attached piece of work is: a file or a running program's window.</summary>
public enum DetectedTargetType
{
    File,
    RuntimeProcess
}
