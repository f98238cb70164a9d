namespace NoteRoost.Services;

/// <summary>The spell checking actually in force in an editor.</summary>
public enum EffectiveProofing
{
    Off,
    WholeNote,
    ProseOnly,
    OffLargeNote
}
