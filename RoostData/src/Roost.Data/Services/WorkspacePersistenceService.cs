/*
 * Manages persistence of notes and their embedded-note hierarchy. A child is linked to its parent
 * by a NoteRelation record and by a "subnoteReference" block in the parent's rich-text document.
 * The service creates, trashes, restores, reparents and deletes these children, and it also keeps
 * version snapshots and crash-recovery copies held both in the store and through a file-based
 * store. Each public operation opens its own session from IRoostDataStore. Every session opened
 * with true ends its main path with CommitAsync, while sessions opened with false never commit
 * here. A parent document is either deserialized from rich text or built from plain text. After it
 * changes, the parent's Text, ContentFormat and FormattedContent are rewritten together as rich
 * text. LoadOwnedGroupAsync is the shared walk that defines an owned group, and trashing returns
 * OwnedSubnoteRelation records that RestoreOwnedSubnotesAsync accepts to relink children.
 */
using Roost.Core.Models;
using Roost.Core.Persistence;
using System.Threading;

namespace Roost.Data.Services
{
    public sealed class WorkspacePersistenceService
    {
        /// <summary>
        /// Only CreateVersionAsync passes this to TrimAsync. Versions added by RestoreVersionAsync
        /// and CreateSubnoteFromHeadingAsync are not trimmed when they are added.
        /// </summary>
        private const int DefaultVersionRetention = 50;
        private readonly IRoostDataStore _store;
        /// <summary>
        /// Built once from the constructor's dataDirectory and used only by the recovery methods at
        /// the end of the class.
        /// </summary>
        private readonly FileNoteRecoveryStore _fileRecovery;

        /// <summary>
        /// A null store throws. dataDirectory is passed unchanged to FileNoteRecoveryStore, so null
        /// is accepted at this level.
        /// </summary>
        public WorkspacePersistenceService(IRoostDataStore store, string? dataDirectory = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _fileRecovery = new(dataDirectory);
        }

        /// <summary>
        /// Adds the child note, its placement, its display settings and its relation, and rewrites
        /// the parent document with a reference block, all in one committed session. Returns the
        /// child, the relation and the mutated parent document, so a caller can refresh its editor
        /// without reloading.
        /// </summary>
        public async Task<(RoostNote Child, NoteRelation Relation, RichTextDocument ParentDocument)> CreateSubnoteAsync(
            Guid parentNoteId,
            string title,
            RichTextDocument? document = null,
            int insertionBlockIndex = int.MaxValue,
            int insertionCharacterOffset = int.MaxValue,
            CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            // A missing parent throws before anything is added to the session.
            var parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The parent Note no longer exists.");

            var now = DateTimeOffset.UtcNow;
            // A null document becomes an empty plain-text document, so the child's Text and
            // FormattedContent are both derived from the same document.
            var childDocument = document ?? RichTextDocumentCodec.FromPlainText(string.Empty);
            // The child inherits ContextId and AutoShowWithContext from the parent. A blank or
            // whitespace title becomes "Embedded Note", and any other title is trimmed. Id is not
            // set here; the relation, placement and reference block all read child.Id from this
            // object.
            var child = new RoostNote
            {
                ContextId = parent.ContextId,
                Title = string.IsNullOrWhiteSpace(title) ? "Embedded Note" : title.Trim(),
                Text = RichTextDocumentCodec.ToPlainText(childDocument),
                ContentFormat = NoteContentFormat.RoostRichText,
                FormattedContent = RichTextDocumentCodec.Serialize(childDocument),
                AutoShowWithContext = parent.AutoShowWithContext,
                CreatedUtc = now,
                UpdatedUtc = now,
            };
            // The new child goes after the highest existing SortOrder. For example, existing
            // orders 0, 3 and 7 give 8, and no children gives 0. Gaps are kept, not filled.
            var existingRelations = await session.NoteRelations.ListChildrenAsync(parentNoteId, cancellationToken).ConfigureAwait(false);
            var relation = new NoteRelation
            {
                ParentNoteId = parentNoteId,
                ChildNoteId = child.Id,
                SortOrder = existingRelations.Count == 0 ? 0 : existingRelations.Max(item => item.SortOrder) + 1,
                CreatedUtc = now,
            };

            await session.Notes.AddAsync(child, cancellationToken).ConfigureAwait(false);
            await session.Placements.UpsertAsync(new NoteWindowPlacement { NoteId = child.Id }, cancellationToken).ConfigureAwait(false);
            await session.DisplaySettings.UpsertAsync(NoteDisplaySettings.ForNote(child), cancellationToken).ConfigureAwait(false);
            await session.NoteRelations.AddAsync(relation, cancellationToken).ConfigureAwait(false);

            // Rich-text parents are deserialized. Any other format is wrapped as a supported
            // document built from the plain Text, so plain notes can still receive a reference
            // block.
            var parentLoad = parent.ContentFormat == NoteContentFormat.RoostRichText
                ? RichTextDocumentCodec.Deserialize(parent.FormattedContent)
                : new RichTextLoadResult(true, RichTextDocumentCodec.FromPlainText(parent.Text), string.Empty);
            // This check runs after the child's adds were issued in the session but before
            // CommitAsync is reached.
            if (!parentLoad.IsSupported || parentLoad.Document is null)
            {
                throw new InvalidOperationException("The parent document is read-only because it contains unsupported content.");
            }

            var parentDocument = parentLoad.Document;
            var reference = new RichTextBlock
            {
                Type = "subnoteReference",
                Payload = new RichBlockPayload { NoteId = child.Id, Title = child.Title },
            };
            // Only the block index is clamped, to the range 0 to Count−1. With 3 blocks and the
            // default int.MaxValue it becomes 2, and with no blocks it becomes 0. The character
            // offset is passed as given, so InsertBlockAtTextPosition handles offsets past the
            // end.
            RichDocumentOperations.InsertBlockAtTextPosition(
                parentDocument,
                Math.Clamp(insertionBlockIndex, 0, Math.Max(0, parentDocument.Blocks.Count - 1)),
                insertionCharacterOffset,
                reference);

            // All three content fields are rewritten together, so a plain-text parent is saved as
            // rich text from this point on.
            parent.Text = RichTextDocumentCodec.ToPlainText(parentDocument);
            parent.ContentFormat = NoteContentFormat.RoostRichText;
            parent.FormattedContent = RichTextDocumentCodec.Serialize(parentDocument);
            parent.UpdatedUtc = now;
            await session.Notes.UpdateAsync(parent, cancellationToken).ConfigureAwait(false);

            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return (child, relation, parentDocument);
        }

        /// <summary>
        /// Works in two phases. First it reads and edits the parent document in a session opened
        /// with false, and nothing is written there. Then it passes the edited document to
        /// RemoveOwnedSubnotesToTrashAsync, which opens its own session, trashes the child's whole
        /// owned group and commits.
        /// </summary>
        public async Task<RichTextDocument> RemoveSubnoteReferenceAsync(
            Guid parentNoteId,
            Guid childNoteId,
            string referenceBlockId,
            CancellationToken cancellationToken = default)
        {
            RichTextDocument document;
            await using (var session = await _store.OpenSessionAsync(false, cancellationToken).ConfigureAwait(false))
            {
                var parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("The parent Note no longer exists.");
                var loaded = parent.ContentFormat == NoteContentFormat.RoostRichText
                    ? RichTextDocumentCodec.Deserialize(parent.FormattedContent)
                    : new RichTextLoadResult(true, RichTextDocumentCodec.FromPlainText(parent.Text), string.Empty);
                if (!loaded.IsSupported || loaded.Document is null)
                {
                    throw new InvalidOperationException("The parent document contains unsupported content.");
                }

                // The named block must match on all three of id, type and NoteId. Otherwise the
                // call throws and nothing is trashed.
                if (loaded.Document.Blocks.FindIndex(block =>
                        block.Id == referenceBlockId
                        && block.Type == "subnoteReference"
                        && block.Payload?.NoteId == childNoteId) < 0)
                {
                    throw new InvalidOperationException("The Embedded Note reference no longer exists.");
                }

                // Every reference to the child is removed, not only the block with
                // referenceBlockId. RemoveOwnedSubnotesToTrashAsync rejects a document that still
                // references a child being removed, so leaving duplicates would make that call
                // throw.
                loaded.Document.Blocks.RemoveAll(block =>
                    block.Type == "subnoteReference"
                    && block.Payload?.NoteId == childNoteId);
                // A document with no blocks is given one default block.
                if (loaded.Document.Blocks.Count == 0)
                {
                    loaded.Document.Blocks.Add(new RichTextBlock());
                }

                document = loaded.Document;
            }

            var result = await RemoveOwnedSubnotesToTrashAsync(
                parentNoteId,
                [childNoteId],
                document,
                cancellationToken).ConfigureAwait(false);
            return result.ParentDocument;
        }

        /// <summary>
        /// The caller supplies the already-edited parent document. Each listed child, and every
        /// note it owns, is moved to Trash. The direct parent-to-child relations are deleted, and
        /// the document is saved as the parent's content. The returned relations carry each child's
        /// SortOrder so RestoreOwnedSubnotesAsync can relink them.
        /// </summary>
        public async Task<OwnedSubnoteRemovalResult> RemoveOwnedSubnotesToTrashAsync(
            Guid parentNoteId,
            IReadOnlyCollection<Guid> childNoteIds,
            RichTextDocument parentDocument,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(parentDocument);

            // Duplicate ids collapse. An empty list returns at once, without opening a session,
            // with empty note and relation lists.
            var children = childNoteIds.Distinct().ToArray();
            if (children.Length == 0)
            {
                return new(parentDocument, [], []);
            }

            // This check runs before the session opens. A document that still references any child
            // being removed is rejected, so the saved parent never points at a trashed note.
            if (parentDocument.Blocks.Any(block =>
                    block.Type == "subnoteReference"
                    && block.Payload?.NoteId is { } noteId
                    && children.Contains(noteId)))
            {
                throw new InvalidOperationException("The resulting parent document still contains an owned child being removed.");
            }

            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The parent Note no longer exists.");
            var now = DateTimeOffset.UtcNow;
            var relations = new List<OwnedSubnoteRelation>(children.Length);
            var orderedGroup = new List<Guid>();
            var groupIds = new HashSet<Guid>();

            // Each child must have exactly one parent, and it must be this parent. Anything else
            // throws before any note is changed.
            foreach (var childNoteId in children)
            {
                var relationRecords = await session.NoteRelations.ListParentsAsync(childNoteId, cancellationToken).ConfigureAwait(false);
                if (relationRecords.Count != 1 || relationRecords[0].ParentNoteId != parentNoteId)
                {
                    throw new InvalidOperationException("The Embedded Note ownership requires reconciliation before removal.");
                }

                relations.Add(new OwnedSubnoteRelation(parentNoteId, childNoteId, relationRecords[0].SortOrder));
                // The groups are concatenated in walk order. A note that appears in two groups
                // throws, so no note is trashed twice.
                foreach (var noteId in await LoadOwnedGroupAsync(session, childNoteId, cancellationToken).ConfigureAwait(false))
                {
                    if (!groupIds.Add(noteId))
                    {
                        throw new InvalidOperationException("The Embedded Note ownership graph requires reconciliation before removal.");
                    }

                    orderedGroup.Add(noteId);
                }
            }

            var updated = new List<RoostNote>(orderedGroup.Count);
            // Every note in every group is set to Trash with TrashedUtc set to now. ArchivedUtc is
            // cleared, so an archived descendant loses its archive time.
            foreach (var noteId in orderedGroup)
            {
                var note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("An owned Embedded Note no longer exists.");
                note.LifecycleState = NoteLifecycleState.Trash;
                note.ArchivedUtc = null;
                note.TrashedUtc = now;
                note.UpdatedUtc = now;
                await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);
                updated.Add(note);
            }

            // Only the direct relations from this parent are deleted. Relations inside each group
            // stay, so relinking the top child later brings back its whole subtree.
            foreach (var relation in relations)
            {
                await session.NoteRelations.DeleteAsync(relation.ParentNoteId, relation.ChildNoteId, cancellationToken).ConfigureAwait(false);
            }

            parent.Text = RichTextDocumentCodec.ToPlainText(parentDocument);
            parent.ContentFormat = NoteContentFormat.RoostRichText;
            parent.FormattedContent = RichTextDocumentCodec.Serialize(parentDocument);
            parent.UpdatedUtc = now;
            await session.Notes.UpdateAsync(parent, cancellationToken).ConfigureAwait(false);

            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new(parentDocument, updated, relations);
        }

        /// <summary>
        /// Reverses RemoveOwnedSubnotesToTrashAsync. Every relation is checked before anything is
        /// written: the document must reference the child, the child must have no parent, relinking
        /// must not create a cycle, and the groups must not overlap. Only then are the relations
        /// added, the groups set Active and the document saved.
        /// </summary>
        public async Task<IReadOnlyList<RoostNote>> RestoreOwnedSubnotesAsync(
            Guid parentNoteId,
            IReadOnlyCollection<OwnedSubnoteRelation> relations,
            RichTextDocument parentDocument,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(parentDocument);
            // Relations for other parents are dropped without error. For the same child, the first
            // record wins, so its SortOrder is the one restored.
            var restoredRelations = relations
                .Where(relation => relation.ParentNoteId == parentNoteId)
                .DistinctBy(relation => relation.ChildNoteId)
                .ToArray();
            // Nothing to restore returns an empty list without opening a session.
            if (restoredRelations.Length == 0)
            {
                return [];
            }

            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The parent Note no longer exists.");
            var now = DateTimeOffset.UtcNow;
            var groupIds = new HashSet<Guid>();

            foreach (var relation in restoredRelations)
            {
                if (!parentDocument.Blocks.Any(block =>
                        block.Type == "subnoteReference"
                        && block.Payload?.NoteId == relation.ChildNoteId))
                {
                    throw new InvalidOperationException("The restored parent document does not contain the Embedded Note reference.");
                }

                // The child must still be parentless. If it was linked elsewhere in the meantime,
                // restoring it would give it two owners.
                var existingParents = await session.NoteRelations.ListParentsAsync(relation.ChildNoteId, cancellationToken).ConfigureAwait(false);
                if (existingParents.Count != 0)
                {
                    throw new InvalidOperationException("The Embedded Note acquired another owner and cannot be restored automatically.");
                }

                if (await session.NoteRelations.WouldCreateCycleAsync(parentNoteId, relation.ChildNoteId, cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException("Restoring the Embedded Note relationship would create a cycle.");
                }

                // The group is found through the child's own descendant relations, which the trash
                // step left in place.
                foreach (var noteId in await LoadOwnedGroupAsync(session, relation.ChildNoteId, cancellationToken).ConfigureAwait(false))
                {
                    if (!groupIds.Add(noteId))
                    {
                        throw new InvalidOperationException("The Embedded Note ownership graph requires reconciliation before restoration.");
                    }
                }
            }

            foreach (var relation in restoredRelations)
            {
                await session.NoteRelations.AddAsync(new NoteRelation
                {
                    ParentNoteId = parentNoteId,
                    ChildNoteId = relation.ChildNoteId,
                    SortOrder = relation.SortOrder,
                    CreatedUtc = now,
                }, cancellationToken).ConfigureAwait(false);
            }

            var updated = new List<RoostNote>(groupIds.Count);
            // Every note in the groups becomes Active with both timestamps cleared, whatever state
            // it had before it was trashed.
            foreach (var noteId in groupIds)
            {
                var note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("An owned Embedded Note no longer exists.");
                note.LifecycleState = NoteLifecycleState.Active;
                note.ArchivedUtc = null;
                note.TrashedUtc = null;
                note.UpdatedUtc = now;
                await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);
                updated.Add(note);
            }

            parent.Text = RichTextDocumentCodec.ToPlainText(parentDocument);
            parent.ContentFormat = NoteContentFormat.RoostRichText;
            parent.FormattedContent = RichTextDocumentCodec.Serialize(parentDocument);
            parent.UpdatedUtc = now;
            await session.Notes.UpdateAsync(parent, cancellationToken).ConfigureAwait(false);

            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return updated;
        }

        /// <summary>
        /// Removes every reference block to the child from the stored parent document. When
        /// preserveRelation is true, the NoteRelation stays, so the child remains owned even though
        /// the document no longer shows it. The child's own lifecycle state is not changed.
        /// </summary>
        public async Task<RichTextDocument> RemoveSubnoteReferencesFromParentAsync(Guid parentNoteId, Guid childNoteId, bool preserveRelation = false, CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The parent Note no longer exists.");
            var loaded = parent.ContentFormat == NoteContentFormat.RoostRichText
                ? RichTextDocumentCodec.Deserialize(parent.FormattedContent)
                : new RichTextLoadResult(true, RichTextDocumentCodec.FromPlainText(parent.Text), string.Empty);
            if (!loaded.IsSupported || loaded.Document is null)
            {
                throw new InvalidOperationException("The parent document contains unsupported content.");
            }

            var removed = loaded.Document.Blocks.RemoveAll(block =>
                block.Type == "subnoteReference"
                && block.Payload?.NoteId == childNoteId);
            // When no block matched, the loaded document is returned and nothing is written or
            // committed.
            if (removed == 0)
            {
                return loaded.Document;
            }

            if (loaded.Document.Blocks.Count == 0)
            {
                loaded.Document.Blocks.Add(new RichTextBlock());
            }

            if (!preserveRelation)
            {
                await session.NoteRelations.DeleteAsync(parentNoteId, childNoteId, cancellationToken).ConfigureAwait(false);
            }

            parent.Text = RichTextDocumentCodec.ToPlainText(loaded.Document);
            parent.ContentFormat = NoteContentFormat.RoostRichText;
            parent.FormattedContent = RichTextDocumentCodec.Serialize(loaded.Document);
            parent.UpdatedUtc = DateTimeOffset.UtcNow;
            await session.Notes.UpdateAsync(parent, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return loaded.Document;
        }

        /// <summary>
        /// Puts a reference block back only when the stored relation still exists and no block for
        /// the child is present. This makes repeated calls return the existing document without
        /// committing again.
        /// </summary>
        public async Task<RichTextDocument> RestoreSubnoteReferenceAsync(Guid parentNoteId, Guid childNoteId, CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The former parent Note no longer exists.");
            var child = await session.Notes.GetAsync(childNoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The Embedded Note no longer exists.");
            var relations = await session.NoteRelations.ListParentsAsync(childNoteId, cancellationToken).ConfigureAwait(false);
            if (!relations.Any(relation => relation.ParentNoteId == parentNoteId))
            {
                throw new InvalidOperationException("The former Embedded Note relationship no longer exists.");
            }

            var loaded = parent.ContentFormat == NoteContentFormat.RoostRichText
                ? RichTextDocumentCodec.Deserialize(parent.FormattedContent)
                : new RichTextLoadResult(true, RichTextDocumentCodec.FromPlainText(parent.Text), string.Empty);
            if (!loaded.IsSupported || loaded.Document is null)
            {
                throw new InvalidOperationException("The former parent contains unsupported content.");
            }

            if (loaded.Document.Blocks.Any(block =>
                    block.Type == "subnoteReference"
                    && block.Payload?.NoteId == childNoteId))
            {
                return loaded.Document;
            }

            // The block is appended at the end of the document, not at any earlier position, and
            // it uses the child's current title.
            loaded.Document.Blocks.Add(new RichTextBlock
            {
                Type = "subnoteReference",
                Payload = new RichBlockPayload { NoteId = child.Id, Title = child.Title },
            });
            parent.Text = RichTextDocumentCodec.ToPlainText(loaded.Document);
            parent.ContentFormat = NoteContentFormat.RoostRichText;
            parent.FormattedContent = RichTextDocumentCodec.Serialize(loaded.Document);
            parent.UpdatedUtc = DateTimeOffset.UtcNow;
            await session.Notes.UpdateAsync(parent, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return loaded.Document;
        }

        /// <summary>
        /// Splits the section under a heading into a new child note. When move is true the section
        /// is moved; otherwise it is copied. A version of the parent is saved first, and then the
        /// child, placement, display settings, relation and new parent content are committed
        /// together.
        /// </summary>
        public async Task<(RoostNote Child, NoteRelation Relation, RichTextDocument ParentDocument)> CreateSubnoteFromHeadingAsync(
            Guid parentNoteId,
            string headingBlockId,
            bool move,
            CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The parent Note no longer exists.");
            var loaded = parent.ContentFormat == NoteContentFormat.RoostRichText
                ? RichTextDocumentCodec.Deserialize(parent.FormattedContent)
                : new RichTextLoadResult(true, RichTextDocumentCodec.FromPlainText(parent.Text), string.Empty);
            if (!loaded.IsSupported || loaded.Document is null)
            {
                throw new InvalidOperationException("The parent document contains unsupported content.");
            }

            // The id is made before extraction, passed to ExtractHeadingSection and reused as the
            // child's Id, so anything the extraction writes with that id matches the saved note.
            var childId = Guid.NewGuid();
            var extraction = RichDocumentOperations.ExtractHeadingSection(loaded.Document, headingBlockId, childId, move);
            var now = DateTimeOffset.UtcNow;
            var child = new RoostNote
            {
                Id = childId,
                ContextId = parent.ContextId,
                Title = extraction.Title,
                Text = RichTextDocumentCodec.ToPlainText(extraction.Child),
                ContentFormat = NoteContentFormat.RoostRichText,
                FormattedContent = RichTextDocumentCodec.Serialize(extraction.Child),
                AutoShowWithContext = parent.AutoShowWithContext,
                CreatedUtc = now,
                UpdatedUtc = now,
            };
            // SortOrder is computed the same way as in CreateSubnoteAsync: the highest existing
            // order plus one, or 0 when there are no children.
            var existingRelations = await session.NoteRelations.ListChildrenAsync(parentNoteId, cancellationToken).ConfigureAwait(false);
            var relation = new NoteRelation
            {
                ParentNoteId = parentNoteId,
                ChildNoteId = child.Id,
                SortOrder = existingRelations.Count == 0 ? 0 : existingRelations.Max(item => item.SortOrder) + 1,
                CreatedUtc = now,
            };

            // The snapshot is taken while the parent still holds its old content. Moving it after
            // the parent's fields are rewritten would capture the new content instead.
            await session.NoteVersions.AddAsync(new NoteVersion
            {
                NoteId = parent.Id,
                Reason = NoteVersionReason.BeforeReplace,
                Label = move ? "Before moving section to Embedded Note" : "Before copying section to Embedded Note",
                ContentFormat = parent.ContentFormat,
                TextProjection = parent.Text,
                FormattedContent = parent.FormattedContent,
                CreatedUtc = now,
            }, cancellationToken).ConfigureAwait(false);
            await session.Notes.AddAsync(child, cancellationToken).ConfigureAwait(false);
            await session.Placements.UpsertAsync(new NoteWindowPlacement { NoteId = child.Id }, cancellationToken).ConfigureAwait(false);
            await session.DisplaySettings.UpsertAsync(NoteDisplaySettings.ForNote(child), cancellationToken).ConfigureAwait(false);
            await session.NoteRelations.AddAsync(relation, cancellationToken).ConfigureAwait(false);
            parent.Text = RichTextDocumentCodec.ToPlainText(extraction.Parent);
            parent.ContentFormat = NoteContentFormat.RoostRichText;
            parent.FormattedContent = RichTextDocumentCodec.Serialize(extraction.Parent);
            parent.UpdatedUtc = now;
            await session.Notes.UpdateAsync(parent, cancellationToken).ConfigureAwait(false);

            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return (child, relation, extraction.Parent);
        }

        /// <summary>
        /// Moves a child under a new parent. It checks for a cycle first, then deletes every
        /// existing parent relation and adds the new one. Reference blocks in either parent's
        /// document are not touched.
        /// </summary>
        public async Task ReparentAsync(Guid childNoteId, Guid newParentNoteId, int sortOrder, CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            if (await session.NoteRelations.WouldCreateCycleAsync(newParentNoteId, childNoteId, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("An Embedded Note cannot be moved beneath one of its descendants.");
            }

            var parents = await session.NoteRelations.ListParentsAsync(childNoteId, cancellationToken).ConfigureAwait(false);
            foreach (var old in parents)
            {
                await session.NoteRelations.DeleteAsync(old.ParentNoteId, childNoteId, cancellationToken).ConfigureAwait(false);
            }
            await session.NoteRelations.AddAsync(new NoteRelation
            {
                ParentNoteId = newParentNoteId,
                ChildNoteId = childNoteId,
                SortOrder = Math.Max(0, sortOrder),
                CreatedUtc = DateTimeOffset.UtcNow,
            }, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Read-only. The list starts with parentNoteId itself, followed by its descendants in
        /// breadth-first order.
        /// </summary>
        public async Task<IReadOnlyList<Guid>> ListOwnedNoteIdsAsync(
            Guid parentNoteId,
            CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(false, cancellationToken).ConfigureAwait(false);
            return await LoadOwnedGroupAsync(session, parentNoteId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the state to the root and every descendant. ArchivedUtc is set only for Archived
        /// and TrashedUtc only for Trash; the other timestamp is cleared, so Active clears both.
        /// </summary>
        public async Task<IReadOnlyList<RoostNote>> SetOwnedGroupLifecycleAsync(
            Guid parentNoteId,
            NoteLifecycleState state,
            CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var noteIds = await LoadOwnedGroupAsync(session, parentNoteId, cancellationToken).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            var updated = new List<RoostNote>(noteIds.Count);
            foreach (var noteId in noteIds)
            {
                var note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("An owned Embedded Note no longer exists.");
                note.LifecycleState = state;
                note.ArchivedUtc = state == NoteLifecycleState.Archived ? now : null;
                note.TrashedUtc = state == NoteLifecycleState.Trash ? now : null;
                note.UpdatedUtc = now;
                await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);
                updated.Add(note);
            }

            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return updated;
        }

        /// <summary>
        /// Deletes the root and all its descendants, then deletes any touched context left with no
        /// notes and no external links. Returns the deleted ids with the root first.
        /// </summary>
        public async Task<IReadOnlyList<Guid>> DeleteOwnedGroupAsync(
            Guid parentNoteId,
            CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var noteIds = await LoadOwnedGroupAsync(session, parentNoteId, cancellationToken).ConfigureAwait(false);
            var contextIds = new HashSet<Guid>();
            // Contexts are gathered before any delete, while the notes can still be read.
            foreach (var noteId in noteIds)
            {
                var note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("An owned Embedded Note no longer exists.");
                if (note.ContextId.HasValue)
                {
                    contextIds.Add(note.ContextId.Value);
                }
            }

            // In breadth-first order every child comes after its parent. Reversing the order
            // deletes each descendant before its ancestors, and the root last.
            foreach (var noteId in noteIds.Reverse())
            {
                await session.Notes.DeleteAsync(noteId, cancellationToken).ConfigureAwait(false);
            }

            // These checks run after the deletes were issued. A context that still has notes, or
            // still has external links, is kept.
            foreach (var contextId in contextIds)
            {
                var remainingNotes = await session.Notes.ListByContextAsync(contextId, cancellationToken).ConfigureAwait(false);
                if (remainingNotes.Count != 0)
                {
                    continue;
                }

                var links = await session.ExternalLinks.ListForContextAsync(contextId, cancellationToken).ConfigureAwait(false);
                if (links.Count == 0)
                {
                    await session.Contexts.DeleteAsync(contextId, cancellationToken).ConfigureAwait(false);
                }
            }

            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return noteIds;
        }

        /// <summary>
        /// Breadth-first walk that uses the list as its own queue, with index marking the next
        /// parent to expand. For example, root R with children A and B, where A has child C, gives
        /// R, A, B, C. The root must exist. Each child must have exactly one parent, and it must be
        /// the node being expanded. A note reached twice throws, which stops the walk from looping
        /// on a cycle.
        /// </summary>
        private static async Task<IReadOnlyList<Guid>> LoadOwnedGroupAsync(
            IRoostDataSession session,
            Guid rootNoteId,
            CancellationToken cancellationToken)
        {
            if (await session.Notes.GetAsync(rootNoteId, cancellationToken).ConfigureAwait(false) is null)
            {
                throw new InvalidOperationException("The parent Note no longer exists.");
            }

            var ordered = new List<Guid> { rootNoteId };
            var visited = new HashSet<Guid> { rootNoteId };
            for (var index = 0; index < ordered.Count; index++)
            {
                var parentId = ordered[index];
                var relations = await session.NoteRelations.ListChildrenAsync(parentId, cancellationToken).ConfigureAwait(false);
                foreach (var relation in relations)
                {
                    var parents = await session.NoteRelations.ListParentsAsync(relation.ChildNoteId, cancellationToken).ConfigureAwait(false);
                    if (parents.Count != 1 || parents[0].ParentNoteId != parentId)
                    {
                        throw new InvalidOperationException("An Embedded Note has multiple owning parents and requires reconciliation.");
                    }

                    if (!visited.Add(relation.ChildNoteId))
                    {
                        throw new InvalidOperationException("The Embedded Note ownership graph is invalid and requires reconciliation.");
                    }

                    ordered.Add(relation.ChildNoteId);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Snapshots the fields of the passed object, not a copy from the store. A blank label is
        /// stored as null, and any other label is trimmed.
        /// </summary>
        public async Task<NoteVersion> CreateVersionAsync(RoostNote note, NoteVersionReason reason, string? label = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(note);
            var version = new NoteVersion
            {
                NoteId = note.Id,
                Reason = reason,
                Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
                ContentFormat = note.ContentFormat,
                TextProjection = note.Text,
                FormattedContent = note.FormattedContent,
                CreatedUtc = DateTimeOffset.UtcNow,
            };
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            await session.NoteVersions.AddAsync(version, cancellationToken).ConfigureAwait(false);
            // Trimming runs after the add, so the new version counts toward the retention limit of
            // 50.
            await session.NoteVersions.TrimAsync(note.Id, DefaultVersionRetention, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return version;
        }

        /// <summary>
        /// Saves the note's current content as a BeforeRestore version before overwriting it with
        /// the chosen version, so the restore can itself be undone.
        /// </summary>
        public async Task<RoostNote> RestoreVersionAsync(Guid versionId, CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var version = await session.NoteVersions.GetAsync(versionId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The selected version no longer exists.");
            var note = await session.Notes.GetAsync(version.NoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The Note no longer exists.");
            await session.NoteVersions.AddAsync(new NoteVersion
            {
                NoteId = note.Id,
                Reason = NoteVersionReason.BeforeRestore,
                ContentFormat = note.ContentFormat,
                TextProjection = note.Text,
                FormattedContent = note.FormattedContent,
                CreatedUtc = DateTimeOffset.UtcNow,
            }, cancellationToken).ConfigureAwait(false);
            note.ContentFormat = version.ContentFormat;
            note.Text = version.TextProjection;
            note.FormattedContent = version.FormattedContent;
            note.UpdatedUtc = DateTimeOffset.UtcNow;
            await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);
            // Only the store's recovery record is deleted here. The file-based recovery copy is
            // left in place.
            await session.NoteRecovery.DeleteAsync(note.Id, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return note;
        }

        /// <summary>
        /// Copies the version's content into a new note in the source's context, with a placement
        /// and display settings. The source note is unchanged. AutoShowWithContext and relations
        /// are not copied.
        /// </summary>
        public async Task<RoostNote> RestoreVersionAsNewNoteAsync(Guid versionId, CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(true, cancellationToken).ConfigureAwait(false);
            var version = await session.NoteVersions.GetAsync(versionId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The selected version no longer exists.");
            var source = await session.Notes.GetAsync(version.NoteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The source Note no longer exists.");
            var now = DateTimeOffset.UtcNow;
            var restored = new RoostNote
            {
                ContextId = source.ContextId,
                Title = $"{source.Title ?? "Note"} — restored",
                Text = version.TextProjection,
                ContentFormat = version.ContentFormat,
                FormattedContent = version.FormattedContent,
                CreatedUtc = now,
                UpdatedUtc = now,
            };
            await session.Notes.AddAsync(restored, cancellationToken).ConfigureAwait(false);
            await session.Placements.UpsertAsync(new NoteWindowPlacement { NoteId = restored.Id }, cancellationToken).ConfigureAwait(false);
            await session.DisplaySettings.UpsertAsync(NoteDisplaySettings.ForNote(restored), cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            return restored;
        }

        /// <summary>
        /// Writes the file copy first and then upserts the store record in a session opened with
        /// false, with no CommitAsync here. If the file write throws, the store step is not
        /// reached.
        /// </summary>
        public async Task WriteRecoveryAsync(RoostNote snapshot, CancellationToken cancellationToken = default)
        {
            await _fileRecovery.WriteAsync(snapshot, cancellationToken).ConfigureAwait(false);
            await using var session = await _store.OpenSessionAsync(false, cancellationToken).ConfigureAwait(false);
            await session.NoteRecovery.UpsertAsync(new NoteRecovery
            {
                NoteId = snapshot.Id,
                UpdatedUtc = DateTimeOffset.UtcNow,
                ContentFormat = snapshot.ContentFormat,
                TextProjection = snapshot.Text,
                FormattedContent = snapshot.FormattedContent,
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the store record first and then the file copy. The file delete receives no
        /// cancellation token.
        /// </summary>
        public async Task ClearRecoveryAsync(Guid noteId, CancellationToken cancellationToken = default)
        {
            await using var session = await _store.OpenSessionAsync(false, cancellationToken).ConfigureAwait(false);
            await session.NoteRecovery.DeleteAsync(noteId, cancellationToken).ConfigureAwait(false);
            await _fileRecovery.DeleteAsync(noteId).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists only the file-based recovery copies, not the records held in the store.
        /// </summary>
        public Task<IReadOnlyList<NoteRecovery>> ListFileRecoveryAsync(CancellationToken cancellationToken = default) => _fileRecovery.ListAsync(cancellationToken);
    }
}
