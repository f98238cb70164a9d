using Roost.Core.FileIdentity;
using Roost.Core.Models;

namespace Roost.Data.Services;

/// <summary>
/// Describes one attempt to save file identity for a promoted Note through the same
/// persistence API used by the normal confirmation flow.
/// </summary>
public sealed record AttachmentPersistenceOutcome(
    AttachmentPersistenceStatus Status,
    AttachedNoteRecord? Record,
    RuntimeContextResolutionResult Resolution,
    string? Reason = null,
    RememberedResolutionChange? RememberedChange = null)
{
    /// <summary>
    /// Success needs both a Saved status and a record, so a Saved outcome carrying no Record still
    /// reports false.
    /// </summary>
    public bool Succeeded => Status == AttachmentPersistenceStatus.Saved && Record is not null;
}
