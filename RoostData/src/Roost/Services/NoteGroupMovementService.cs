using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Roost.Data;

namespace Roost.Data.Services;

/// <summary>
/// Context reassignment result for one grouped General Note's parent and variants.
/// </summary>
public sealed record NoteGroupMoveResult(
    IReadOnlyList<RoostNote> Notes,
    Guid? PreviousContextId,
    RoostContext Context,
    IReadOnlyList<ContextMatcher> Matchers,
    bool IsNoOp)
{
    public RoostNote Parent => Notes[0];

    public Guid? ContextId => Context?.Id;
}

/// <summary>
/// Describes one transactional attempt to move a grouped General Note's parent and retained
/// variants from their current remembered relationships to the explicitly chosen destination.
/// </summary>
public sealed record NoteGroupMoveOutcome(
    AttachmentPersistenceStatus Status,
    NoteGroupMoveResult? Result,
    RuntimeContextResolutionResult Resolution,
    string? Reason = null,
    RememberedResolutionChange? RememberedChange = null,
    FileIdentitySnapshot? FileEvidence = null)
{
    public bool Succeeded => Status == AttachmentPersistenceStatus.Saved && Result is not null;
}
