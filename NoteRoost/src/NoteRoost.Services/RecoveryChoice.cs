namespace NoteRoost.Services;

/// <summary>What to do with an unsaved copy found at start: recover it, keep it for later, or discard it.</summary>
public enum RecoveryChoice
{
    Recover,
    KeepForLater,
    Discard
}
