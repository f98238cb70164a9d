/*
 * Opens notes in workspace tabs, creates and removes Embedded Notes, records manual versions,
 * imports images and clipboard media, and applies document edits that add or remove Embedded
 * ownership blocks. Every method shares the `_notes` view-model map, the `Home` workspace and the
 * `_removedEmbeddedRelationships` map, which holds relations removed earlier so a later edit can
 * restore them. Mutating paths usually flush pending saves first, then persist, then replace the
 * editor document and call `RefreshHome`. They finish with `PopulateWorkspaceMetadataAsync`, which
 * reads breadcrumbs, children, versions and assets in one store session and applies them on the UI
 * thread. Most failures are caught and reported rather than rethrown.
 */
using NoteRoost.ViewModels;

using Roost.Core.Models;
using Roost.Core.Persistence;
using Roost.Data.Repositories;
using Roost.Data.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Trashed notes are ignored. Embedded notes never open as standalone tabs; they are sent to
    /// the split path so they appear beside their owning parent.
    /// </summary>
    public async Task OpenInWorkspaceAsync(GeneralNoteViewModel note)
    {
        if (note.IsTrashed)
        {
            return;
        }
        if (note.IsEmbeddedNote)
        {
            await OpenInWorkspaceSplitCoreAsync(note.Id, false);
            return;
        }

        // `OpenWorkspace` returns the note's tab. The operation id it records is read straight
        // afterwards so the metadata trace marks join the same open trace, with `Guid.Empty` used
        // when no id was recorded.
        var tab = Home.OpenWorkspace(note, true);
        var operationId = Home.LastNoteOpenOperationId;
        NoteOpenTrace.Mark(operationId ?? Guid.Empty, "metadata-start");
        // Metadata is loaded only once per tab, so reopening a tab that is already populated skips
        // the store round-trip.
        if (!tab.HasLoadedMetadata)
        {
            await PopulateWorkspaceMetadataAsync(tab, operationId);
        }

        // Raised after metadata is in place, so listeners activate a workspace whose tab is
        // already filled.
        WorkspaceActivationRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Id overload that breadcrumb items use as their open action; an unknown id does nothing.
    /// </summary>
    public async Task OpenInWorkspaceAsync(Guid noteId)
    {
        if (_notes.TryGetValue(noteId, out var note))
        {
            await OpenInWorkspaceAsync(note);
        }
    }

    /// <summary>
    /// Opens an existing Embedded Note beside the active tab after
    /// validating that it has exactly one available owning parent.
    /// </summary>
    public Task OpenInWorkspaceSplitAsync(Guid noteId) =>
        OpenInWorkspaceSplitCoreAsync(noteId, false);

    /// <summary>
    /// `beginRename` is true only when called from the two subnote-creation paths. The child must
    /// have exactly one parent relation, and that parent must be a known view model that is neither
    /// Embedded nor trashed. Any breach throws `EmbeddedNoteOpenException`, which is caught below
    /// and shown as a status message; every other exception goes to `ReportOperationFailure`.
    /// </summary>
    private async Task OpenInWorkspaceSplitCoreAsync(Guid noteId, bool beginRename)
    {
        if (!_notes.TryGetValue(noteId, out var child) || child.IsTrashed)
        {
            return;
        }
        try
        {
            IReadOnlyList<NoteRelation> parents;
            // The session covers only the parent lookup and is disposed before any view-model or
            // UI work runs.
            await using (var session = await _store.OpenSessionAsync())
            {
                parents = await session.NoteRelations.ListParentsAsync(noteId);
            }
            if (parents.Count == 0)
            {
                throw new EmbeddedNoteOpenException("This Embedded Note has no owning-parent relation (legacy data from before single-owner Embedded Notes). Its content is preserved; it cannot open as an Embedded child until an owning relation exists.");
            }
            if (parents.Count > 1)
            {
                throw new EmbeddedNoteOpenException("This Embedded Note has multiple owning parents and requires reconciliation before it can open. No automatic repair was attempted.");
            }
            if (!_notes.TryGetValue(parents[0].ParentNoteId, out var parent) ||
                parent.IsEmbeddedNote ||
                parent.IsTrashed)
            {
                throw new EmbeddedNoteOpenException("This Embedded Note's owning parent is unavailable (missing, itself Embedded, or in Trash), so it cannot open through its parent.");
            }

            // The owning parent is recorded on the child before the split tab opens.
            child.ConfigureLibraryParent(parent.Id);
            if (beginRename)
            {
                child.BeginRename();
            }
            var tab = Home.OpenEmbeddedWorkspace(parent, child);
            // The active tab after the split open may be a different tab from the returned
            // embedded one. Both are checked, and each is populated only if its metadata is still
            // missing.
            var active = Home.Workspace.ActiveTab;
            if (active is not null && !active.HasLoadedMetadata)
            {
                await PopulateWorkspaceMetadataAsync(active);
            }
            if (!tab.HasLoadedMetadata)
            {
                await PopulateWorkspaceMetadataAsync(tab);
            }
            WorkspaceActivationRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (EmbeddedNoteOpenException exception)
        {
            // Ownership refusals are logged with a fixed text that carries no note content. The
            // user sees the exception message in the status bar, set on the UI thread, instead of
            // a generic failure report.
            _log.Write("Embedded Note open refused: classified ownership validation failure.");
            RunOnUi(() => Home.StatusMessage = exception.Message);
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "The Embedded Note could not be opened through its parent.",
                exception);
        }
    }

    private async Task FlushWorkspaceTabAsync(WorkspaceTabViewModel tab) =>
        await FlushNoteAsync(tab.NoteId);

    /// <summary>
    /// Creates an empty Embedded Note at a text position in the parent. The parent tab must be
    /// writable, must not itself be Embedded, and must be the active tab; otherwise the call
    /// returns silently.
    /// </summary>
    private async Task CreateSubnoteAsync(
        WorkspaceTabViewModel parentTab,
        int blockIndex,
        int characterOffset)
    {
        if (parentTab.IsReadOnly ||
            parentTab.IsEmbeddedNote ||
            !ReferenceEquals(parentTab, Home.Workspace.ActiveTab))
        {
            return;
        }
        try
        {
            var total = Stopwatch.StartNew();
            // Pending parent edits are flushed first, so the persistence layer inserts into the
            // current saved content. The elapsed time is captured here for the timing log.
            await FlushNoteAsync(parentTab.NoteId);
            var flushElapsed = total.ElapsedMilliseconds;

            // The persistence call runs on a thread-pool thread. It returns the new child note and
            // the parent document with the Embedded block already inserted.
            var result = await Task.Run(() =>
                _workspacePersistence.CreateSubnoteAsync(
                    parentTab.NoteId,
                    "New Embedded Note",
                    document: null,
                    insertionBlockIndex: blockIndex,
                    insertionCharacterOffset: characterOffset));
            var child = result.Child;
            var document = result.ParentDocument;
            // Subtracts the flush time from the running total. For example, a flush ending at 40
            // ms and a total of 190 ms after persistence gives persistence = 150 ms.
            var persistenceElapsed = total.ElapsedMilliseconds - flushElapsed;

            // The parent editor takes the persisted document, and its text history is cleared, so
            // undo cannot step back across the insertion.
            parentTab.Note.UpdateEditorDocument(
                document,
                true,
                this,
                NoteTextHistoryUpdate.Clear);
            NoteWindowPlacement placement;
            NoteDisplaySettings display;
            // Stored placement and display settings for the child are used when present; otherwise
            // defaults are built for it.
            await using (var session = await _store.OpenSessionAsync())
            {
                placement = await session.Placements.GetForNoteAsync(child.Id) ??
                    new NoteWindowPlacement { NoteId = child.Id };
                display = await session.DisplaySettings.GetForNoteAsync(child.Id) ??
                    NoteDisplaySettings.ForNote(child);
            }
            // The view model must be in `_notes` before the split open below, because
            // `OpenInWorkspaceSplitCoreAsync` looks the child up there and returns silently when
            // it is missing.
            var viewModel = CreateViewModel(child, placement, display);
            ConfigureContext(viewModel);
            viewModel.ConfigureLibraryParent(parentTab.NoteId);
            _notes[child.Id] = viewModel;
            RefreshHome();
            // Refreshes the parent so its subnote list includes the new child before the split
            // opens.
            await PopulateWorkspaceMetadataAsync(parentTab);
            await OpenInWorkspaceSplitCoreAsync(viewModel.Id, true);
            // `documentAndUi` is whatever remains after flush and persistence. For example, total
            // 300 ms, flush 40 ms and persistence 150 ms give 110 ms.
            _log.Write(
                "Embedded Note creation timing: " +
                $"flush={flushElapsed}ms persistence={persistenceElapsed}ms " +
                $"documentAndUi={total.ElapsedMilliseconds-flushElapsed-persistenceElapsed}ms " +
                $"total={total.ElapsedMilliseconds}ms");
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "The Embedded Note could not be created safely.",
                exception);
        }
    }

    /// <summary>
    /// Follows the same flow as `CreateSubnoteAsync`, but the child's content comes from the
    /// section under `headingBlockId`. `move` is passed to persistence, and the error text treats
    /// it as moving the section out rather than copying it.
    /// </summary>
    private async Task CreateSubnoteFromHeadingAsync(
        WorkspaceTabViewModel parentTab,
        string headingBlockId,
        bool move)
    {
        if (parentTab.IsReadOnly ||
            parentTab.IsEmbeddedNote ||
            !ReferenceEquals(parentTab, Home.Workspace.ActiveTab))
        {
            return;
        }
        try
        {
            var total = Stopwatch.StartNew();
            await FlushNoteAsync(parentTab.NoteId);
            var flushElapsed = total.ElapsedMilliseconds;

            var result = await Task.Run(() =>
                _workspacePersistence.CreateSubnoteFromHeadingAsync(
                    parentTab.NoteId, headingBlockId, move));
            var child = result.Child;
            var document = result.ParentDocument;
            var persistenceElapsed = total.ElapsedMilliseconds - flushElapsed;

            parentTab.Note.UpdateEditorDocument(
                document,
                true,
                this,
                NoteTextHistoryUpdate.Clear);
            NoteWindowPlacement placement;
            NoteDisplaySettings display;
            await using (var session = await _store.OpenSessionAsync())
            {
                placement = await session.Placements.GetForNoteAsync(child.Id) ??
                    new NoteWindowPlacement { NoteId = child.Id };
                display = await session.DisplaySettings.GetForNoteAsync(child.Id) ??
                    NoteDisplaySettings.ForNote(child);
            }
            var childViewModel = CreateViewModel(child, placement, display);
            ConfigureContext(childViewModel);
            childViewModel.ConfigureLibraryParent(parentTab.NoteId);
            _notes[child.Id] = childViewModel;
            RefreshHome();
            await PopulateWorkspaceMetadataAsync(parentTab);
            await OpenInWorkspaceSplitCoreAsync(childViewModel.Id, true);
            _log.Write(
                "Embedded Note heading creation timing: " +
                $"flush={flushElapsed}ms persistence={persistenceElapsed}ms " +
                $"ui={total.ElapsedMilliseconds-flushElapsed-persistenceElapsed}ms " +
                $"total={total.ElapsedMilliseconds}ms");
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                move
                    ? "The section could not be moved to an Embedded Note safely."
                    : "The section could not be copied to an Embedded Note safely.",
                exception);
        }
    }

    /// <summary>
    /// Flushes pending edits, then stores a snapshot of the in-memory note as a `Manual` version.
    /// The metadata refresh afterwards makes the new version appear in the tab's version list.
    /// </summary>
    private async Task CreateWorkspaceVersionAsync(WorkspaceTabViewModel tab)
    {
        try
        {
            await FlushNoteAsync(tab.NoteId);
            await _workspacePersistence.CreateVersionAsync(
                tab.Note.SnapshotNote(),
                NoteVersionReason.Manual,
                "Manual version");
            await PopulateWorkspaceMetadataAsync(tab);
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "A Note version could not be created.",
                exception);
        }
    }

    /// <summary>
    /// Imports an image file as a managed asset and inserts an image block at the given block index
    /// and character offset. The alt text defaults to the file name. Returns the new block, or null
    /// when the tab is read-only or any step fails.
    /// </summary>
    private async Task<RichTextBlock?> ImportWorkspaceImageAsync(
        WorkspaceTabViewModel tab,
        string path,
        int blockIndex,
        int characterOffset)
    {
        if (tab.IsReadOnly)
        {
            return null;
        }
        try
        {
            var asset = await _assetService.ImportFileAsync(path);
            var block = new RichTextBlock
            {
                Type = "image",
                Payload = new RichBlockPayload
                {
                    AssetId = asset.Id,
                    DisplayName = asset.FileName,
                    MimeType = asset.MimeType,
                    Width = asset.Width,
                    Height = asset.Height,
                    AltText = asset.FileName,
                    PreserveAspectRatio = true
                }
            };
            // `InsertBlockAtTextPosition` changes the loaded document in place and returns the
            // sort order, which is then used to register the asset reference against the new
            // block's id.
            var document = tab.LoadDocument();
            var sortOrder = RichDocumentOperations.InsertBlockAtTextPosition(
                document, blockIndex, characterOffset, block);
            // The reference is registered before the tab document changes. If registration throws,
            // the tab keeps its old document while the imported asset stays stored.
            await _assetService.AddReferenceAsync(
                tab.NoteId, asset, block.Id, sortOrder);
            tab.UpdateDocument(
                document,
                this,
                NoteTextHistoryUpdate.Clear);
            await PopulateWorkspaceMetadataAsync(tab);
            return block;
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "The image could not be added to this Note.",
                exception);
            return null;
        }
    }

    /// <summary>
    /// The editor supplies the block id and sort order. The clipboard bytes are wrapped in a
    /// read-only stream for import, and the resolved file path is registered on the tab and
    /// returned together with the asset id. Returns null when the tab is read-only or on any
    /// failure.
    /// </summary>
    private async Task<WorkspaceImportedAsset?> ImportWorkspacePastedAssetAsync(
        WorkspaceTabViewModel tab, ClipboardAssetContent content, int sortOrder)
    {
        if (tab.IsReadOnly)
        {
            return null;
        }
        try
        {
            using var stream = new MemoryStream(content.Bytes, writable: false);
            var asset = await _assetService.ImportAsync(
                stream, content.FileName, content.MimeType);
            await _assetService.AddReferenceAsync(
                tab.NoteId, asset, content.BlockId, sortOrder);
            var path = _assetService.ResolvePath(asset);
            tab.RegisterAssetPath(asset.Id, path);
            return new WorkspaceImportedAsset(asset.Id, path);
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "Clipboard media could not be added to this Note.",
                exception);
            return null;
        }
    }

    /// <summary>
    /// Drops the asset reference tied to one block. Failures are reported and not rethrown.
    /// </summary>
    private async Task RemoveWorkspaceAssetReferenceAsync(
        WorkspaceTabViewModel tab,
        string blockId)
    {
        try
        {
            await _assetService.RemoveReferenceAsync(tab.NoteId, blockId);
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "The image reference could not be removed.",
                exception);
        }
    }

    /// <summary>
    /// Removes every Embedded block whose payload points at `childNoteId`; the match is by note id.
    /// The change is routed through `ApplyWorkspaceDocumentEditAsync`, whose removal path trashes
    /// the child. Read-only or Embedded tabs return without change.
    /// </summary>
    private async Task RemoveEmbeddedNoteReferenceAsync(
        WorkspaceTabViewModel tab,
        string blockId,
        Guid childNoteId)
    {
        if (tab.IsReadOnly || tab.IsEmbeddedNote)
        {
            return;
        }
        try
        {
            var desired = tab.LoadDocument();
            var removedCount = desired.Blocks.RemoveAll(
                block => block.Type == RichEditorBlockTypes.Embedded &&
                    block.Payload?.NoteId == childNoteId);
            // No matching block means the reference has already gone. This throws, so the failure
            // is reported and nothing is trashed.
            if (removedCount == 0)
            {
                throw new InvalidOperationException("The Embedded Note reference no longer exists.");
            }
            if (desired.Blocks.Count == 0)
            {
                // A document left with no blocks gets one default block, so the parent never
                // persists an empty block list.
                desired.Blocks.Add(new RichTextBlock());
            }
            await ApplyWorkspaceDocumentEditAsync(tab, desired);
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "The Embedded Note could not be moved to Trash safely.",
                exception);
        }
    }

    /// <summary>
    /// Applies a desired document to a tab by comparing the Embedded reference ids before and
    /// after. When no ids differ, the document is applied with its history kept. Removed ids trash
    /// the owned subnotes. Added ids can only restore relations recorded earlier for this parent.
    /// An edit that both removes and adds ids is refused.
    /// </summary>
    private async Task ApplyWorkspaceDocumentEditAsync(
        WorkspaceTabViewModel tab,
        RichTextDocument desired)
    {
        if (tab.IsReadOnly)
        {
            return;
        }
        Home.RecordExplicitNoteEdit(tab.Note);
        // Embedded tabs skip the ownership comparison, since ownership changes are handled only
        // for parent notes.
        if (tab.IsEmbeddedNote)
        {
            tab.UpdateDocument(desired, this, NoteTextHistoryUpdate.Preserve);
            return;
        }
        var before = tab.LoadDocument();
        // For example, before {A,B} and desired {B} give removed {A} and restored {}, which leads
        // to trashing. Desired {B,C} gives removed {A} and restored {C}, which throws.
        var removed = EmbeddedReferenceIds(before)
            .Except(EmbeddedReferenceIds(desired)).ToArray();
        var restored = EmbeddedReferenceIds(desired)
            .Except(EmbeddedReferenceIds(before)).ToArray();
        if (removed.Length > 0 && restored.Length > 0)
        {
            throw new InvalidOperationException(
                "Replacing one Embedded ownership block with another is not a single safe edit.");
        }
        if (removed.Length == 0 && restored.Length == 0)
        {
            tab.UpdateDocument(desired, this, NoteTextHistoryUpdate.Preserve);
            return;
        }

        // Both ownership paths flush the parent first, so the persisted parent content is current
        // before persistence rewrites it.
        await FlushNoteAsync(tab.NoteId);
        if (removed.Length > 0)
        {
            // Pending saves for each note listed as owned by a removed child are flushed before
            // those notes are trashed.
            foreach (var childId in removed)
            {
                foreach (var childOwnedId in await _workspacePersistence.ListOwnedNoteIdsAsync(childId))
                {
                    await FlushNoteAsync(childOwnedId);
                }
            }
            // Persistence returns the resulting parent document, the relations it removed, and the
            // notes it moved to Trash.
            var result = await _workspacePersistence.RemoveOwnedSubnotesToTrashAsync(
                tab.NoteId, removed, desired);
            tab.Note.UpdateEditorDocument(
                result.ParentDocument,
                true,
                this,
                NoteTextHistoryUpdate.Clear);
            foreach (var relation in result.RemovedRelations)
            {
                // Each removed relation is kept under its (parent, child) pair, so a later edit
                // that brings the block back can restore that exact relation. A repeated removal
                // overwrites the stored entry.
                _removedEmbeddedRelationships[(relation.ParentNoteId, relation.ChildNoteId)] = relation;
                if (_notes.TryGetValue(relation.ChildNoteId, out var ownedChild))
                {
                    ownedChild.ConfigureLibraryParent(parentNoteId: null);
                }
            }
            await ApplyOwnedLifecycleResultAsync(result.TrashedNotes, closePresentations: true);
        }
        else
        {
            // Every restored id must have a recorded relation for this parent. A single miss
            // throws before any flush or persistence call.
            var relations = restored.Select(childId =>
                    _removedEmbeddedRelationships.TryGetValue((tab.NoteId, childId), out var relation)
                        ? relation
                        : throw new InvalidOperationException("The Embedded Note removal cannot be restored outside its current editing session."))
                .ToArray();
            foreach (var childId in restored)
            {
                foreach (var childOwnedId in await _workspacePersistence.ListOwnedNoteIdsAsync(childId))
                {
                    await FlushNoteAsync(childOwnedId);
                }
            }
            // The desired document is persisted together with the recorded relations, and the
            // notes returned by that call get their persisted lifecycle applied below while their
            // presentations stay open.
            var restoredNotes = await _workspacePersistence.RestoreOwnedSubnotesAsync(
                tab.NoteId, relations, desired);
            tab.Note.UpdateEditorDocument(
                desired,
                true,
                this,
                NoteTextHistoryUpdate.Clear);
            foreach (var relation in relations)
            {
                if (_notes.TryGetValue(relation.ChildNoteId, out var restoredChild))
                {
                    // Restored children are reattached to this parent in the library view.
                    restoredChild.ConfigureLibraryParent(tab.NoteId);
                }
            }
            await ApplyOwnedLifecycleResultAsync(restoredNotes, closePresentations: false);
        }
        RefreshHome();
        await PopulateWorkspaceMetadataAsync(tab);
    }

    /// <summary>
    /// Only notes known in `_notes` are touched. Each one's pending save is discarded before its
    /// persisted lifecycle is applied. When `closePresentations` is true, the note is marked
    /// closed, its window is closed, and it is closed in every workspace tab.
    /// </summary>
    private async Task ApplyOwnedLifecycleResultAsync(
        IEnumerable<RoostNote> persistedNotes,
        bool closePresentations)
    {
        foreach (var persisted in persistedNotes)
        {
            if (!_notes.TryGetValue(persisted.Id, out var viewModel))
            {
                continue;
            }
            _saves.Discard(NoteKey(persisted.Id));
            viewModel.ApplyPersistedLifecycle(persisted);
            if (closePresentations)
            {
                viewModel.SetOpenState(false);
                _windowManager.CloseForDelete(persisted.Id);
                await Home.Workspace.CloseNoteEverywhereAsync(persisted.Id);
            }
        }
    }
    /// <summary>
    /// Collects the child ids of Embedded blocks that carry a note id. Blocks without an id are
    /// ignored, and duplicate references collapse into one entry.
    /// </summary>
    private static HashSet<Guid> EmbeddedReferenceIds(RichTextDocument document) =>
        document.Blocks.Where(block =>
                block.Type == RichEditorBlockTypes.Embedded &&
                block.Payload?.NoteId is not null)
            .Select(block => block.Payload!.NoteId!.Value)
            .ToHashSet();

    /// <summary>
    /// Rebuilds a tab's breadcrumbs, subnote list, versions and asset paths. The store reads happen
    /// inside one session, and the results are applied on the UI thread. `operationId` only tags
    /// the trace marks.
    /// </summary>
    private async Task PopulateWorkspaceMetadataAsync(
        WorkspaceTabViewModel tab,
        Guid? operationId = null)
    {
        try
        {
            var breadcrumbs = new List<WorkspaceBreadcrumbItem>();
            var children = new List<GeneralNoteViewModel>();
            var metadataWatch = Stopwatch.StartNew();
            IReadOnlyList<NoteVersion> versions;
            IReadOnlyList<ManagedAsset> assets;
            await using (var session = await _store.OpenSessionAsync())
            {
                // Walks upward through the first listed parent each time. It stops when a note has
                // no parent, when a parent repeats, or after 100 steps. For example, C→B→A gives
                // the chain [C,B,A], which is reversed to [A,B,C] with the tab's own note last.
                var noteId = tab.NoteId;
                var chain = new List<Guid> { noteId };
                var visitedParents = new HashSet<Guid> { noteId };
                const int maximumBreadcrumbDepth = 100;
                for (var depth = 0; depth < maximumBreadcrumbDepth; depth++)
                {
                    var parents = await session.NoteRelations.ListParentsAsync(noteId);
                    var immediateParent = parents.FirstOrDefault();
                    if (immediateParent is null || !visitedParents.Add(immediateParent.ParentNoteId))
                    {
                        break;
                    }
                    chain.Add(immediateParent.ParentNoteId);
                    noteId = immediateParent.ParentNoteId;
                }
                chain.Reverse();
                foreach (var ancestorId in chain)
                {
                    // Ancestors without a view model are left out of the breadcrumbs, while the
                    // chain still includes the ancestors above them.
                    if (_notes.TryGetValue(ancestorId, out var ancestor))
                    {
                        breadcrumbs.Add(new WorkspaceBreadcrumbItem(
                            ancestorId,
                            ancestor.DisplayTitle,
                            OpenInWorkspaceAsync));
                    }
                }
                // Child relations are filtered to notes that have view models; the order of the
                // list is set later by the document.
                foreach (var relation in await session.NoteRelations.ListChildrenAsync(tab.NoteId))
                {
                    if (_notes.TryGetValue(relation.ChildNoteId, out var child))
                    {
                        children.Add(child);
                    }
                }
                versions = await session.NoteVersions.ListForNoteAsync(tab.NoteId);
                assets = await session.ManagedAssets.ListForNoteAsync(tab.NoteId);
            }
            NoteOpenTrace.Mark(
                operationId ?? Guid.Empty,
                "metadata-lookup",
                metadataWatch.ElapsedMilliseconds,
                ("breadcrumbCount", breadcrumbs.Count),
                ("siblingCount", children.Count),
                ("versionCount", versions.Count),
                ("assetCount", assets.Count));
            RunOnUi(() =>
            {
                tab.Breadcrumbs.Clear();
                foreach (var crumb in breadcrumbs)
                {
                    tab.Breadcrumbs.Add(crumb);
                }
                tab.Subnotes.Clear();
                // Subnotes follow the order of Embedded blocks in the derived document. A child
                // that has a relation but no block is not listed, a block with no known child is
                // skipped, and two blocks for one child produce two items.
                foreach (var reference in tab.LoadDerivedDocument().Blocks.Where(block =>
                    block.Type == RichEditorBlockTypes.Embedded && block.Payload?.NoteId is not null))
                {
                    var child = children.FirstOrDefault(item => item.Id == reference.Payload!.NoteId);
                    if (child is not null)
                    {
                        tab.Subnotes.Add(new WorkspaceSubnoteItemViewModel(
                            child, reference.Id, child.ContentPreview, 0,
                            OpenInWorkspaceSplitAsync, OpenCompactByIdAsync,
                            (blockId, childId) => RemoveEmbeddedNoteReferenceAsync(tab, blockId, childId)));
                    }
                }
                tab.Versions.Clear();
                foreach (var version in versions)
                {
                    tab.Versions.Add(new WorkspaceVersionViewModel(
                        version, RestoreVersionAsync, RestoreVersionAsNewAsync, DeleteVersionAsync));
                }
                // The asset path map is replaced as a whole rather than merged.
                tab.ReplaceAssetPaths(assets.Select(asset => (asset.Id, _assetService.ResolvePath(asset))));
                tab.RefreshDerived();
                // The tab is marked as loaded only after every collection has been rebuilt; the
                // open paths check this flag to skip reloading.
                tab.MarkMetadataLoaded();
                NoteOpenTrace.Mark(
                    operationId ?? Guid.Empty,
                    "sibling-context-rebuild",
                    0L,
                    ("breadcrumbCount", tab.Breadcrumbs.Count),
                    ("siblingCount", tab.Subnotes.Count));
            });
        }
        catch (Exception exception)
        {
            ReportOperationFailure(
                "Workspace details could not be refreshed.",
                exception);
        }
    }

    /// <summary>
    /// Opening action given to subnote items. Unknown or trashed notes are ignored; any other note
    /// is passed to `OpenNoteAsync`.
    /// </summary>
    private async Task OpenCompactByIdAsync(Guid noteId)
    {
        if (_notes.TryGetValue(noteId, out var note) && !note.IsTrashed)
        {
            await OpenNoteAsync(note);
        }
    }
}
