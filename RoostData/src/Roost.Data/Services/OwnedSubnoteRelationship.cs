/*
 * Immutable records: one links a parent note id to a child id with an order, the other groups a
 * document, notes and relations.
 */
using Roost.Core.Models;

namespace Roost.Data.Services;

/// <summary>
/// Records compare by value, so equal ids and order give equal relations.
/// </summary>
public sealed record OwnedSubnoteRelation(Guid ParentNoteId, Guid ChildNoteId, int SortOrder);

public sealed record OwnedSubnoteRemovalResult(
    RichTextDocument ParentDocument,
    IReadOnlyList<RoostNote> TrashedNotes,
    IReadOnlyList<OwnedSubnoteRelation> RemovedRelations
);
