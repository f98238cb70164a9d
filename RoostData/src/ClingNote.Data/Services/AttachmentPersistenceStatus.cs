namespace Roost.Data.Services;

/// <summary>
/// Outcome classification of an attachment, move or remembered-resolution save.
/// </summary>
public enum AttachmentPersistenceStatus
{
    /// <summary>
    /// Zero is the enum default, so an unset status reads as Success.
    /// </summary>
    Success = 0,

    /// <summary>Same value as <see cref="Success"/>; the outcome records test this name.</summary>
    Saved = Success,
    MissingNoteOrContext,
    RecoveryRequired,
    EvidenceChanged,
    StaleRecoveryRequest,
    ActionNotPermitted,
    StaleContextResolution,
    MissingOrStaleTargetContext
}
