/*
 * Persists the attachment of notes to Contexts: it creates notes, reattaches, moves and detaches
 * them, and maintains the file-evidence and remembered-resolution links stored against a Context.
 * Each public operation opens its own writable session from the store, stages reads and writes
 * through that session's repositories and calls CommitAsync once at the end; early returns and
 * exceptions skip that commit. Attach-style operations follow one order: LoadContextsAsync
 * snapshots every Context with its matchers and decoded links, ResolveTargetAsync picks or creates
 * a target Context, the note rows change, and ApplyRememberedResolutionAsync optionally records
 * the user's file choice. Removing a note from a Context goes through DeleteContextIfEmptyAsync,
 * which drops that Context only when nothing else refers to it.
 */
using Roost.Core.FileIdentity;
using Roost.Core.Matching;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace Roost.Data.Services;

/// <summary>
/// Owns the durable attachment, creation, and detachment transactions.
/// Creation, reattachment, and the remembered-Context side effect share one owned save operation.
/// </summary>
public sealed class AttachedNotePersistenceService
{
    /// <summary>
    /// The only instance state; sessions are opened per call and never kept between operations, so
    /// concurrent calls work on separate sessions.
    /// </summary>
    private readonly IRoostDataStore _store;

    public AttachedNotePersistenceService(IRoostDataStore store)
    {
        // A null store fails at construction rather than on the first operation.
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Throwing form of TryCreateAsync with no recovery request: a successful outcome yields its
    /// record, and any other status becomes an exception chosen by RequireRecord.
    /// </summary>
    public async Task<AttachedNoteRecord> CreateAsync(
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        CancellationToken cancellationToken = default)
    {
        var outcome = await TryCreateAsync(candidate, fileObservation, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return RequireRecord(candidate, outcome);
    }

    /// <summary>
    /// Convenience overload for callers without a file observation, so resolution runs on window
    /// evidence alone and any new Context is created as Generic.
    /// </summary>
    public Task<AttachedNoteRecord> CreateAsync(
        WindowContextCandidate candidate,
        CancellationToken cancellationToken = default)
        => CreateAsync(candidate, fileObservation: null, cancellationToken);

    /// <summary>
    /// Throwing form of TryAttachAsync with no recovery request; a missing note becomes
    /// InvalidOperationException through RequireRecord.
    /// </summary>
    public async Task<AttachedNoteRecord> AttachAsync(
        Guid noteId,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        CancellationToken cancellationToken = default)
    {
        var outcome = await TryAttachAsync(noteId, candidate, fileObservation, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return RequireRecord(candidate, outcome);
    }

    public Task<AttachedNoteRecord> AttachAsync(
        Guid noteId,
        WindowContextCandidate candidate,
        CancellationToken cancellationToken = default)
        => AttachAsync(noteId, candidate, fileObservation: null, cancellationToken);

    /// <summary>
    /// Resolves or creates the target Context, then adds a new note with a closed placement and
    /// default display settings, all in one session. Failures come back as a status, resolution and
    /// reason rather than as exceptions, except for an invalid candidate.
    /// </summary>
    public async Task<AttachmentPersistenceOutcome> TryCreateAsync(
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        ContextRecoveryCommitRequest? recoveryRequest = null,
        CancellationToken cancellationToken = default)
    {
        // Runs before the session is opened, so an unusable candidate throws without touching the
        // store.
        Validate(candidate);
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        // The snapshot is read in the same session that later writes, so resolution and the new
        // rows are staged together.
        ExistingContext[] existingContexts = await LoadContextsAsync(session, cancellationToken)
            .ConfigureAwait(false);

        var target = await ResolveTargetAsync(
                session,
                candidate,
                fileObservation,
                recoveryRequest,
                existingContexts,
                cancellationToken)
            .ConfigureAwait(false);
        // Returns before CommitAsync, so nothing from this call reaches the store when no target
        // is found or the recovery request is rejected.
        if (!target.Succeeded)
            return new AttachmentPersistenceOutcome(
                target.Status,
                null,
                target.Resolution,
                target.Reason);

        // The Context is non-null whenever Succeeded is true.

        var now = DateTimeOffset.UtcNow;
        // The note's Id is read on the next line before the note is added, so it must already be
        // set once the object initializer finishes.
        var note = new RoostNote
        {
            ContextId = target.Context!.Id,
            CreatedUtc = now,
            UpdatedUtc = now,
        };
        // A newly created note starts with WasOpen false, unlike a reattached note, which is
        // marked open.
        var placement = new NoteWindowPlacement { NoteId = note.Id, WasOpen = false };
        var displaySettings = NoteDisplaySettings.ForNote(note);

        await session.Notes.AddAsync(note, cancellationToken).ConfigureAwait(false);
        await session.Placements.UpsertAsync(placement, cancellationToken).ConfigureAwait(false);
        await session.DisplaySettings.UpsertAsync(displaySettings, cancellationToken).ConfigureAwait(false);
        // Runs after the note rows are staged and before the single commit, so the remembered
        // choice and the new note are saved or lost together.
        var remembered = await ApplyRememberedResolutionAsync(
                session,
                recoveryRequest,
                target.Context,
                fileObservation,
                cancellationToken)
            .ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);

        // The outcome carries the resolution even on success, so callers can see whether an
        // existing Context matched or a new one was created.
        return new AttachmentPersistenceOutcome(
            AttachmentPersistenceStatus.Success,
            new AttachedNoteRecord(
                target.Context,
                target.Matchers,
                note,
                placement,
                displaySettings,
                target.FileEvidence),
            target.Resolution,
            RememberedChange: remembered);
    }

    /// <summary>
    /// Moves an existing note to the resolved target Context and marks its window open. When this
    /// is a plain attach, it also removes the Context the note left if that Context is now empty.
    /// </summary>
    public async Task<AttachmentPersistenceOutcome> TryAttachAsync(
        Guid noteId,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        ContextRecoveryCommitRequest? recoveryRequest = null,
        CancellationToken cancellationToken = default)
    {
        Validate(candidate);
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        // The note is looked up before any Context work, so a deleted note costs no resolution
        // against the stored Contexts.
        RoostNote? note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false);
        if (note is null)
        {
            // Resolution runs against an empty candidate list only so the failure outcome still
            // carries a resolution that describes this window.
            RuntimeContextResolutionResult missingNoteResolution = RuntimeContextResolver.Resolve(
                candidate,
                fileObservation,
                Array.Empty<RuntimeContextCandidate>());
            return new AttachmentPersistenceOutcome(
                AttachmentPersistenceStatus.MissingNoteOrContext,
                null,
                missingNoteResolution,
                "The note no longer exists.");
        }

        // This snapshot is taken after the note check and inside the same session that later
        // writes the reattachment.
        ExistingContext[] existingContexts = await LoadContextsAsync(session, cancellationToken)
            .ConfigureAwait(false);
        var target = await ResolveTargetAsync(
                session,
                candidate,
                fileObservation,
                recoveryRequest,
                existingContexts,
                cancellationToken)
            .ConfigureAwait(false);
        if (!target.Succeeded)
            return new AttachmentPersistenceOutcome(
                target.Status,
                null,
                target.Resolution,
                target.Reason);
        // Succeeded guarantees a non-null Context, so the null-forgiving operator cannot yield
        // null here.
        var activeTarget = target.Context!;

        // A note without a stored placement gets a fresh one, which the Upsert below then creates.
        NoteWindowPlacement placement = await session.Placements.GetForNoteAsync(noteId, cancellationToken)
            .ConfigureAwait(false)
            ?? new NoteWindowPlacement { NoteId = noteId };
        // Missing display settings fall back to the defaults for this note, so the Upsert writes a
        // row for notes that had none.
        NoteDisplaySettings displaySettings = await session.DisplaySettings.GetForNoteAsync(
                noteId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? NoteDisplaySettings.ForNote(note);
        // Captured before ContextId is overwritten; it is the only record of which Context the
        // note is leaving.
        Guid? oldContextId = note.ContextId;

        note.ContextId = activeTarget.Id;
        note.UpdatedUtc = DateTimeOffset.UtcNow;
        // A reattached note is recorded as open, in contrast to CreateAsync, which stores WasOpen
        // false.
        placement.WasOpen = true;
        placement.UpdatedUtc = DateTimeOffset.UtcNow;
        await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);
        await session.Placements.UpsertAsync(placement, cancellationToken).ConfigureAwait(false);
        await session.DisplaySettings.UpsertAsync(displaySettings, cancellationToken).ConfigureAwait(false);

        // Cleanup runs only when no recovery request was given and the note actually changed
        // Context; with a recovery request the old Context is left as is. Reattaching to the same
        // Context deletes nothing.
        if (recoveryRequest is null && oldContextId is not null && oldContextId != activeTarget.Id)
            await DeleteContextIfEmptyAsync(session, oldContextId.Value, note.Id, cancellationToken)
                .ConfigureAwait(false);
        // The remembered choice is written against the Context the note now belongs to, not the
        // one it left.
        var remembered = await ApplyRememberedResolutionAsync(
                session,
                recoveryRequest,
                activeTarget,
                fileObservation,
                cancellationToken)
            .ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);

        return new AttachmentPersistenceOutcome(
            AttachmentPersistenceStatus.Success,
            new AttachedNoteRecord(
                activeTarget,
                target.Matchers,
                note,
                placement,
                displaySettings,
                target.FileEvidence),
            target.Resolution,
            RememberedChange: remembered);
    }

    /// <summary>
    /// Moves one note to a known Context by id, with no window resolution and no placement or
    /// display-settings changes. Returns null, without committing, when the note or Context is
    /// missing. The old Context is not deleted; its id is returned as previous.
    /// </summary>
    public async Task<NoteContextMoveResult?> MoveToContextAsync(
        Guid noteId,
        Guid targetContextId,
        CancellationToken cancellationToken = default)
    {
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);

        // Validate the Note and Context up front so that a failed move leaves the
        // data store completely untouched.
        RoostNote? note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false);
        RoostContext? context = await session.Contexts.GetAsync(targetContextId, cancellationToken)
            .ConfigureAwait(false);
        if (note is null || context is null)
            return null;

        // Capture the previous Context id before mutating the Note so the caller
        // can decide whether (and when) to clean up the orphaned predecessor.
        Guid? previous = note.ContextId;
        note.ContextId = context.Id;
        note.UpdatedUtc = DateTimeOffset.UtcNow;
        await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);

        // Matchers are read after the update but before commit, so the result describes the target
        // Context as seen in this session.
        IReadOnlyList<ContextMatcher> matchers = await session.Matchers.ListForContextAsync(
            context.Id,
            cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new NoteContextMoveResult(note, previous, context, matchers);
    }

    /// <summary>
    /// Moves a standalone parent note and every note it owns to a Context given by id. A null
    /// targetContextId detaches the whole group from any Context.
    /// </summary>
    public async Task<NoteGroupMoveResult?> MoveOwnedGroupAsync(
        Guid parentNoteId,
        Guid? targetContextId,
        CancellationToken cancellationToken = default)
    {
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        // The lookup is made only when an id is given; a null id leaves targetContext null on
        // purpose.
        RoostContext? targetContext = targetContextId is { } id
            ? await session.Contexts.GetAsync(id, cancellationToken).ConfigureAwait(false)
            : null;
        // A given id whose Context is missing yields null; only an absent id means detach.
        if (targetContextId is not null && targetContext is null)
            return null;

        var result = await MoveOwnedGroupInSessionAsync(session, parentNoteId, targetContext, cancellationToken)
            .ConfigureAwait(false);
        // A missing parent yields null with no commit, so nothing staged in this session reaches
        // the store.
        if (result is null)
            return null;
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Like MoveOwnedGroupAsync, but the target comes from window resolution and may be created,
    /// and the move may also record a remembered choice. The outcome reports a status instead of
    /// returning null.
    /// </summary>
    public async Task<NoteGroupMoveOutcome> TryMoveOwnedGroupAsync(
        Guid parentNoteId,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        ContextRecoveryCommitRequest? recoveryRequest = null,
        CancellationToken cancellationToken = default)
    {
        Validate(candidate);
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        var existing = await LoadContextsAsync(session, cancellationToken).ConfigureAwait(false);
        var target = await ResolveTargetAsync(
                session,
                candidate,
                fileObservation,
                recoveryRequest,
                existing,
                cancellationToken)
            .ConfigureAwait(false);
        if (!target.Succeeded)
            return new NoteGroupMoveOutcome(target.Status, null, target.Resolution, target.Reason);
        // MoveOwnedGroupInSessionAsync throws for notes that are not active, for a parent that is
        // itself owned, and for a malformed ownership graph; only a missing parent comes back as
        // null.
        var moved = await MoveOwnedGroupInSessionAsync(session, parentNoteId, target.Context!, cancellationToken)
            .ConfigureAwait(false);
        // Returning here skips CommitAsync, so a Context staged by ResolveTargetAsync in this
        // session is not committed either.
        if (moved is null)
            return new NoteGroupMoveOutcome(
                AttachmentPersistenceStatus.MissingNoteOrContext,
                null,
                target.Resolution,
                "The note no longer exists.");
        var remembered = await ApplyRememberedResolutionAsync(
                session,
                recoveryRequest,
                target.Context!,
                fileObservation,
                cancellationToken)
            .ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new NoteGroupMoveOutcome(
            AttachmentPersistenceStatus.Success,
            moved,
            target.Resolution,
            null,
            remembered,
            target.FileEvidence);
    }

    /// <summary>
    /// Removes the remembered manual resolution for a Context and returns a copy of what was
    /// removed, so a caller can put it back with RestoreRememberedResolutionAsync.
    /// </summary>
    public async Task<ExternalContextLink?> ClearRememberedResolutionAsync(
        Guid contextId,
        CancellationToken cancellationToken = default)
    {
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        var manualLinks = (await session.ExternalLinks.ListForContextAsync(contextId, cancellationToken)
                .ConfigureAwait(false))
            .Where(ManualContextResolutionCodec.IsManualResolution)
            .ToArray();
        // Zero or several manual links both yield null; nothing is deleted unless exactly one is
        // found.
        if (manualLinks.Length != 1)
            return null;
        // The clone is taken before the delete, so the returned link keeps its field values after
        // the stored row is gone.
        ExternalContextLink removed = CloneLink(manualLinks.Single());
        await session.ExternalLinks.DeleteAsync(removed.Id, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return removed;
    }

    /// <summary>
    /// Replaces the stored file evidence of an external-file Context with a new snapshot while
    /// keeping the link's Id and creation time. Returns false without writing when the Context is
    /// missing, is not ExternalFile, or has zero or several evidence links.
    /// </summary>
    public async Task<bool> TryUpdateFileEvidenceAsync(
        Guid contextId,
        FileIdentitySnapshot newEvidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(newEvidence);
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        RoostContext? context = await session.Contexts.GetAsync(contextId, cancellationToken).ConfigureAwait(false);
        if (context is null || context.Kind != ContextKind.ExternalFile)
            return false;
        var evidenceLinks = (await session.ExternalLinks.ListForContextAsync(contextId, cancellationToken)
                .ConfigureAwait(false))
            .Where(ExternalContextFileEvidenceCodec.IsFileEvidenceLink)
            .ToArray();
        if (evidenceLinks.Length != 1)
            return false;
        ExternalContextLink existing = evidenceLinks.Single();
        // A new link is encoded from the snapshot and then given the old Id and CreatedUtc, so
        // UpdateAsync rewrites the existing row instead of adding another.
        var replacement = ExternalContextFileEvidenceCodec.CreateLink(contextId, newEvidence);
        replacement.Id = existing.Id;
        replacement.CreatedUtc = existing.CreatedUtc;
        await session.ExternalLinks.UpdateAsync(replacement, cancellationToken).ConfigureAwait(false);
        // The Context's UpdatedUtc is bumped as well, so the evidence change shows on the Context
        // row.
        context.UpdatedUtc = DateTimeOffset.UtcNow;
        await session.Contexts.UpdateAsync(context, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Same replacement as TryUpdateFileEvidenceAsync, but it also records the relink: verified and
    /// relinked now, earlier resolution kind and reason cleared, and marked as not forced.
    /// </summary>
    public async Task<bool> TryRelinkFileEvidenceAsync(
        Guid contextId,
        FileIdentitySnapshot newEvidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(newEvidence);
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        RoostContext? context = await session.Contexts.GetAsync(contextId, cancellationToken).ConfigureAwait(false);
        if (context is null || context.Kind != ContextKind.ExternalFile)
            return false;
        var evidenceLinks = (await session.ExternalLinks.ListForContextAsync(contextId, cancellationToken)
                .ConfigureAwait(false))
            .Where(ExternalContextFileEvidenceCodec.IsFileEvidenceLink)
            .ToArray();
        if (evidenceLinks.Length != 1)
            return false;
        ExternalContextLink existing = evidenceLinks.Single();
        var replacement = ExternalContextFileEvidenceCodec.CreateLink(contextId, newEvidence);
        replacement.Id = existing.Id;
        replacement.CreatedUtc = existing.CreatedUtc;
        // One timestamp is shared, so LastVerifiedUtc, LastRelinkUtc and the Context's UpdatedUtc
        // all hold the same instant.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        replacement.LastVerifiedUtc = now;
        replacement.LastResolutionKind = null;
        replacement.LastResolutionReason = null;
        replacement.LastRelinkUtc = now;
        replacement.LastRelinkWasForced = false;
        await session.ExternalLinks.UpdateAsync(replacement, cancellationToken).ConfigureAwait(false);
        context.UpdatedUtc = now;
        await session.Contexts.UpdateAsync(context, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Forced variant of the relink: the new evidence is stored, LastRelinkWasForced is set to true
    /// and LastVerifiedUtc is cleared, leaving the link unverified until health is recorded again.
    /// </summary>
    public async Task<bool> TryForceRelinkFileEvidenceAsync(
        Guid contextId,
        FileIdentitySnapshot newEvidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(newEvidence);
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        RoostContext? context = await session.Contexts.GetAsync(contextId, cancellationToken).ConfigureAwait(false);
        if (context is null || context.Kind != ContextKind.ExternalFile)
            return false;
        var evidenceLinks = (await session.ExternalLinks.ListForContextAsync(contextId, cancellationToken)
                .ConfigureAwait(false))
            .Where(ExternalContextFileEvidenceCodec.IsFileEvidenceLink)
            .ToArray();
        if (evidenceLinks.Length != 1)
            return false;
        ExternalContextLink existing = evidenceLinks.Single();
        var replacement = ExternalContextFileEvidenceCodec.CreateLink(contextId, newEvidence);
        replacement.Id = existing.Id;
        replacement.CreatedUtc = existing.CreatedUtc;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Null rather than now is what separates a forced relink from a verified one in
        // TryRelinkFileEvidenceAsync.
        replacement.LastVerifiedUtc = null;
        replacement.LastResolutionKind = null;
        replacement.LastResolutionReason = null;
        replacement.LastRelinkUtc = now;
        replacement.LastRelinkWasForced = true;
        await session.ExternalLinks.UpdateAsync(replacement, cancellationToken).ConfigureAwait(false);
        context.UpdatedUtc = now;
        await session.Contexts.UpdateAsync(context, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Records the outcome of a health check on a Context's single file-evidence link. Passing
    /// nulls clears the stored values. Returns false when there is not exactly one evidence link.
    /// Unlike the evidence methods, it does not read the Context or check its kind.
    /// </summary>
    public async Task<bool> TryRecordFileLinkHealthAsync(
        Guid contextId,
        DateTimeOffset? lastVerifiedUtc,
        RuntimeContextResolutionKind? lastResolutionKind,
        string? lastResolutionReason,
        CancellationToken cancellationToken = default)
    {
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        var evidenceLinks = (await session.ExternalLinks.ListForContextAsync(contextId, cancellationToken)
                .ConfigureAwait(false))
            .Where(ExternalContextFileEvidenceCodec.IsFileEvidenceLink)
            .ToArray();
        if (evidenceLinks.Length != 1)
            return false;
        // The tracked link is edited in place rather than rebuilt, so its evidence and identity
        // fields are kept as stored.
        var link = evidenceLinks.Single();
        link.LastVerifiedUtc = lastVerifiedUtc;
        // The enum is stored by its name string; for example, AmbiguousMatch is saved as
        // "AmbiguousMatch", and null stays null.
        link.LastResolutionKind = lastResolutionKind?.ToString();
        link.LastResolutionReason = lastResolutionReason;
        link.UpdatedUtc = DateTimeOffset.UtcNow;
        await session.ExternalLinks.UpdateAsync(link, cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Saves a remembered file choice for the resolved target without attaching or moving any note.
    /// A request that is not scoped to Remember, or a call with no file observation, is reported as
    /// ActionNotPermitted.
    /// </summary>
    public async Task<RememberedResolutionPersistenceOutcome> TryRememberResolutionAsync(
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        ContextRecoveryCommitRequest request,
        CancellationToken cancellationToken = default)
    {
        Validate(candidate);
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        ExistingContext[] existing = await LoadContextsAsync(session, cancellationToken).ConfigureAwait(false);
        var target = await ResolveTargetAsync(
                session,
                candidate,
                fileObservation,
                request,
                existing,
                cancellationToken)
            .ConfigureAwait(false);
        // The extra null check on Context keeps the call below from receiving null, although
        // Succeeded already implies it.
        if (!target.Succeeded || target.Context is null)
            return new RememberedResolutionPersistenceOutcome(
                target.Status,
                target.Resolution,
                null,
                target.Reason);
        var change = await ApplyRememberedResolutionAsync(
                session,
                request,
                target.Context,
                fileObservation,
                cancellationToken)
            .ConfigureAwait(false);
        // A null change means ApplyRememberedResolutionAsync wrote nothing, so the result is
        // reported as a refusal and CommitAsync is skipped.
        if (change is null)
            return new RememberedResolutionPersistenceOutcome(
                AttachmentPersistenceStatus.ActionNotPermitted,
                target.Resolution,
                null,
                "The request did not contain a remembered file choice.");
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new RememberedResolutionPersistenceOutcome(
            AttachmentPersistenceStatus.Success,
            target.Resolution,
            change);
    }

    /// <summary>
    /// Puts back a manual-resolution link, for example one returned by
    /// ClearRememberedResolutionAsync. Any current manual links for that Context are deleted first,
    /// so afterwards exactly one exists. Throws when the link is not a manual resolution or its
    /// Context is gone.
    /// </summary>
    public async Task RestoreRememberedResolutionAsync(
        ExternalContextLink link,
        CancellationToken cancellationToken = default)
    {
        if (!ManualContextResolutionCodec.IsManualResolution(link))
            throw new ArgumentException("Only a manual Context resolution can be restored.", nameof(link));
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        if (await session.Contexts.GetAsync(link.ContextId, cancellationToken).ConfigureAwait(false) is null)
            throw new InvalidOperationException("The remembered Context no longer exists.");
        // The list is copied to an array before deleting, so deletions do not change the sequence
        // being enumerated.
        foreach (var previous in (await session.ExternalLinks.ListForContextAsync(
                        link.ContextId,
                        cancellationToken)
                    .ConfigureAwait(false))
                .Where(ManualContextResolutionCodec.IsManualResolution)
                .ToArray())
            await session.ExternalLinks.DeleteAsync(previous.Id, cancellationToken).ConfigureAwait(false);
        // A clone of the given link is added, keeping its original Id and CreatedUtc.
        await session.ExternalLinks.AddAsync(CloneLink(link), cancellationToken).ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears a note's Context and deletes that Context if nothing else refers to it. Throws when
    /// the note is missing, unlike DeleteAsync, which ignores a missing note. The window placement
    /// is left unchanged.
    /// </summary>
    public async Task DetachAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        RoostNote note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The note no longer exists.");

        Guid? oldContextId = note.ContextId;
        note.ContextId = null;
        note.UpdatedUtc = DateTimeOffset.UtcNow;
        // Display settings are loaded or defaulted and then upserted, so a detached note always
        // ends up with a settings row.
        NoteDisplaySettings displaySettings = await session.DisplaySettings.GetForNoteAsync(
                noteId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? NoteDisplaySettings.ForNote(note);

        await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);
        await session.DisplaySettings.UpsertAsync(displaySettings, cancellationToken).ConfigureAwait(false);
        // A note that was already detached has no Context to clean up.
        if (oldContextId is not null)
            await DeleteContextIfEmptyAsync(session, oldContextId.Value, note.Id, cancellationToken)
                .ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a note and then its Context if that Context is left empty. A missing note returns
    /// silently without committing.
    /// </summary>
    public async Task DeleteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        await using IRoostDataSession session = await _store.OpenSessionAsync(writable: true, cancellationToken)
            .ConfigureAwait(false);
        RoostNote? note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false);
        if (note is null)
            return;

        Guid? contextId = note.ContextId;
        // The note's id is also passed as the excluded note below, so the Context counts as empty
        // whether or not this session's listing still returns the deleted note.
        await session.Notes.DeleteAsync(noteId, cancellationToken).ConfigureAwait(false);
        if (contextId is not null)
            await DeleteContextIfEmptyAsync(session, contextId.Value, noteId, cancellationToken)
                .ConfigureAwait(false);
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the resolution snapshot: each Context with its matchers, plus the file evidence and
    /// remembered manual evidence decoded from its links. This costs two extra queries per Context.
    /// </summary>
    private static async Task<ExistingContext[]> LoadContextsAsync(
        IRoostDataSession session,
        CancellationToken cancellationToken)
    {
        var existingContexts = new List<ExistingContext>();
        IReadOnlyList<RoostContext> contexts = await session.Contexts.ListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (RoostContext existing in contexts)
        {
            IReadOnlyList<ContextMatcher> existingMatchers = await session.Matchers.ListForContextAsync(
                    existing.Id,
                    cancellationToken)
                .ConfigureAwait(false);
            IReadOnlyList<ExternalContextLink> links = await session.ExternalLinks.ListForContextAsync(
                    existing.Id,
                    cancellationToken)
                .ConfigureAwait(false);
            FileIdentitySnapshot? fileEvidence = null;
            FileIdentitySnapshot? manualEvidence = null;
            // Evidence is decoded only when exactly one evidence link exists; with zero or
            // several, the Context takes part without file evidence. TryDecode's return value is
            // ignored, so whatever it writes to the out variable is kept.
            var evidenceLinks = links.Where(ExternalContextFileEvidenceCodec.IsFileEvidenceLink).ToArray();
            if (evidenceLinks.Length == 1)
                ExternalContextFileEvidenceCodec.TryDecode(evidenceLinks.Single(), out fileEvidence);
            // The same single-link rule applies to remembered manual resolutions; duplicates leave
            // ManualEvidence null, so they do not act as a remembered choice here.
            var manualLinks = links.Where(ManualContextResolutionCodec.IsManualResolution).ToArray();
            if (manualLinks.Length == 1)
                ManualContextResolutionCodec.TryDecode(manualLinks.Single(), out manualEvidence);
            existingContexts.Add(new ExistingContext(existing, existingMatchers, fileEvidence, manualEvidence));
        }

        return existingContexts.ToArray();
    }

    /// <summary>
    /// Picks the target Context in this order: runtime resolution, then the remembered-choice
    /// overlay, then either the validated recovery request or the resolution's own verdict. It may
    /// stage a new Context, matchers and an evidence link in the session, which the caller commits
    /// or drops.
    /// </summary>
    private static async Task<TargetContextResult> ResolveTargetAsync(
        IRoostDataSession session,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        ContextRecoveryCommitRequest? recoveryRequest,
        ExistingContext[] existingContexts,
        CancellationToken cancellationToken)
    {
        // Manual evidence is not passed to the runtime resolver; it only enters through
        // ApplyRememberedChoice below.
        var runtimeCandidates = existingContexts.Select(existing => new RuntimeContextCandidate(
                existing.Context.Id,
                existing.Matchers,
                FileEvidence: existing.FileEvidence))
            .ToArray();
        RuntimeContextResolutionResult resolution = RuntimeContextResolver.Resolve(
            candidate,
            fileObservation,
            runtimeCandidates);
        // Only Contexts with decoded manual evidence are offered as remembered mappings, so one
        // with duplicate manual links never contributes one.
        resolution = ContextRecoveryPolicy.ApplyRememberedChoice(
            resolution,
            fileObservation,
            existingContexts
                .Where(existing => existing.ManualEvidence is not null)
                .Select(existing => new RememberedContextMapping(
                    existing.Context.Id,
                    existing.ManualEvidence!)));

        // With a recovery request, the user's choice replaces the resolver's verdict, but only
        // after the request is checked against the current evidence and resolution.
        if (recoveryRequest is not null)
        {
            ContextRecoveryValidationResult validation = ContextRecoveryPolicy.Validate(
                recoveryRequest,
                candidate,
                fileObservation,
                resolution,
                runtimeCandidates);
            // Validation failures are split two ways: EvidenceChanged when the validator says the
            // evidence changed, StaleRecoveryRequest for every other invalid kind.
            if (!validation.IsValid)
                return new TargetContextResult(
                    validation.Kind == ContextRecoveryValidationKind.EvidenceChanged
                        ? AttachmentPersistenceStatus.EvidenceChanged
                        : AttachmentPersistenceStatus.StaleRecoveryRequest,
                    resolution,
                    Reason: validation.Reason);
            // AttachSelected uses the Context the user picked, looked up in the snapshot; every
            // other request kind falls through to creating a new Context.
            if (recoveryRequest.Kind == ContextRecoveryCommitKind.AttachSelected)
            {
                ExistingContext? selected = existingContexts.SingleOrDefault(
                    existing => existing.Context.Id == recoveryRequest.SelectedContextId);
                return selected is null
                    ? new TargetContextResult(
                        AttachmentPersistenceStatus.StaleRecoveryRequest,
                        resolution,
                        Reason: "The selected Context no longer exists.")
                    : new TargetContextResult(
                        AttachmentPersistenceStatus.Success,
                        resolution,
                        selected.Context,
                        selected.Matchers,
                        selected.FileEvidence);
            }

            // For a recovery-driven creation, the intent depends on why recovery was needed: no
            // match is ordinary, anything else such as ambiguity is recovery.
            return await CreateContextAsync(
                    session,
                    candidate,
                    fileObservation,
                    resolution,
                    CreationIntentFor(resolution),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // A resolved id comes from the runtime candidates, which were built from this same
        // snapshot, so Single finds exactly one entry given unique Context ids.
        if (resolution.CanAttach && resolution.ResolvedContextId is { } contextId)
        {
            ExistingContext selectedContext = existingContexts.Single(existing => existing.Context.Id == contextId);
            return new TargetContextResult(
                AttachmentPersistenceStatus.Success,
                resolution,
                selectedContext.Context,
                selectedContext.Matchers,
                selectedContext.FileEvidence);
        }

        // When the resolver forbids both attaching and creating, the caller must supply a recovery
        // request; nothing is staged.
        if (!resolution.MayCreateNewContext)
            return new TargetContextResult(
                AttachmentPersistenceStatus.RecoveryRequired,
                resolution,
                Reason: "An explicit Context recovery choice is required.");

        return await CreateContextAsync(
                session,
                candidate,
                fileObservation,
                resolution,
                ContextCreationIntent.OrdinaryAttachment,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Example: a NoMatchingContext or CreatedNew resolution maps to OrdinaryAttachment; an
    /// AmbiguousMatch resolution maps to AmbiguityRecovery, which stops CreateContextAsync from
    /// storing file identity.
    /// </summary>
    private static ContextCreationIntent CreationIntentFor(RuntimeContextResolutionResult resolution)
        => resolution.Kind is RuntimeContextResolutionKind.CreatedNew or RuntimeContextResolutionKind.NoMatchingContext
            ? ContextCreationIntent.OrdinaryAttachment
            : ContextCreationIntent.AmbiguityRecovery;

    /// <summary>
    /// Stages a new Context titled from the visible window, with process-executable and
    /// normalized-title matchers and, in some cases, a file-evidence link. The returned result
    /// always reports Success.
    /// </summary>
    private static async Task<TargetContextResult> CreateContextAsync(
        IRoostDataSession session,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? fileObservation,
        RuntimeContextResolutionResult resolution,
        ContextCreationIntent intent,
        CancellationToken cancellationToken)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // File identity is stored only for ordinary creation that has a file observation;
        // otherwise the Context is Generic and has no evidence link, and the result carries null
        // file evidence.
        bool persistIdentity = intent == ContextCreationIntent.OrdinaryAttachment
            && fileObservation is not null;
        var context = new RoostContext
        {
            DisplayName = candidate.VisibleWindowTitle,
            Kind = persistIdentity ? ContextKind.ExternalFile : ContextKind.Generic,
            CreatedUtc = now,
            UpdatedUtc = now,
        };
        var matchers = new[]
        {
            new ContextMatcher
            {
                // context.Id is read before the Context is added, so the matchers depend on the Id
                // already being set when the object is built.
                ContextId = context.Id,
                Kind = MatcherKind.ProcessExecutable,
                Value = candidate.ProcessExecutableName,
                CreatedUtc = now,
                UpdatedUtc = now,
            },
            new ContextMatcher
            {
                ContextId = context.Id,
                Kind = MatcherKind.NormalizedWindowTitle,
                Value = candidate.NormalizedWindowTitle,
                CreatedUtc = now,
                UpdatedUtc = now,
            },
        };

        await session.Contexts.AddAsync(context, cancellationToken).ConfigureAwait(false);
        foreach (var matcher in matchers)
            await session.Matchers.AddAsync(matcher, cancellationToken).ConfigureAwait(false);
        // The null-forgiving operator is justified because persistIdentity already requires
        // fileObservation to be non-null.
        if (persistIdentity)
            await session.ExternalLinks.AddAsync(
                    ExternalContextFileEvidenceCodec.CreateLink(context.Id, fileObservation!),
                    cancellationToken)
                .ConfigureAwait(false);

        return new TargetContextResult(
            AttachmentPersistenceStatus.Success,
            resolution,
            context,
            matchers,
            persistIdentity ? fileObservation : null);
    }

    /// <summary>
    /// Creates or overwrites the single manual-resolution link for the Context from the current
    /// file observation. It returns the new link together with the previous one so callers can
    /// undo, or null when nothing was written.
    /// </summary>
    private static async Task<RememberedResolutionChange?> ApplyRememberedResolutionAsync(
        IRoostDataSession session,
        ContextRecoveryCommitRequest? request,
        RoostContext context,
        FileIdentitySnapshot? fileObservation,
        CancellationToken cancellationToken)
    {
        // Both conditions must hold: the request is scoped to Remember and a file was observed. A
        // null request also returns null here.
        if (request?.Scope != ContextRecoverySelectionScope.Remember || fileObservation is null)
            return null;
        ExternalContextLink[] existing = (await session.ExternalLinks.ListForContextAsync(
                    context.Id,
                    cancellationToken)
                .ConfigureAwait(false))
            .Where(ManualContextResolutionCodec.IsManualResolution)
            .ToArray();
        // Several manual links are not merged or picked between; the operation throws, and the
        // enclosing session never reaches commit.
        if (existing.Length > 1)
            throw new InvalidOperationException("Multiple remembered resolution records require manual repair.");
        // The previous link is cloned before the update, so the returned change keeps the old
        // values even if the stored row is rewritten.
        ExternalContextLink? previous = existing.Length == 1 ? CloneLink(existing.Single()) : null;
        var replacement = ManualContextResolutionCodec.Create(context.Id, fileObservation);
        if (previous is null)
            await session.ExternalLinks.AddAsync(replacement, cancellationToken).ConfigureAwait(false);
        else
        {
            // Reusing the Id and CreatedUtc makes the update overwrite the existing row while
            // keeping its original creation time.
            replacement.Id = previous.Id;
            replacement.CreatedUtc = previous.CreatedUtc;
            await session.ExternalLinks.UpdateAsync(replacement, cancellationToken).ConfigureAwait(false);
        }
        return new RememberedResolutionChange(context.Id, CloneLink(replacement), previous);
    }

    /// <summary>
    /// Turns a failed outcome into an exception for the throwing wrappers. The checks run in order:
    /// missing note or Context, then ambiguous match, then any other unsafe resolution.
    /// </summary>
    private static AttachedNoteRecord RequireRecord(
        WindowContextCandidate candidate,
        AttachmentPersistenceOutcome outcome)
    {
        if (outcome.Succeeded)
            return outcome.Record!;
        if (outcome.Status is AttachmentPersistenceStatus.MissingNoteOrContext)
            throw new InvalidOperationException(outcome.Reason ?? "The note or Context no longer exists.");
        // An ambiguous match raises its own exception carrying the candidate Context ids, so
        // callers can offer a choice; evidence-changed, stale and recovery-required statuses fall
        // through to the generic exception.
        if (outcome.Resolution.Kind is RuntimeContextResolutionKind.AmbiguousMatch)
            throw new AmbiguousContextMatchException(
                candidate,
                outcome.Resolution.DiagnosticCandidateContextIds);
        throw new UnsafeContextResolutionException(outcome.Resolution);
    }

    /// <summary>
    /// Copies the link's identity, ownership, external, evidence and timestamp fields into a new
    /// instance, so later changes to the stored link do not affect the copy.
    /// </summary>
    private static ExternalContextLink CloneLink(ExternalContextLink link)
        => new()
        {
            Id = link.Id,
            ContextId = link.ContextId,
            Provider = link.Provider,
            ExternalKind = link.ExternalKind,
            ExternalId = link.ExternalId,
            ExternalPath = link.ExternalPath,
            IdentityEvidenceVersion = link.IdentityEvidenceVersion,
            IdentityEvidenceJson = link.IdentityEvidenceJson,
            CreatedUtc = link.CreatedUtc,
            UpdatedUtc = link.UpdatedUtc,
        };

    /// <summary>
    /// Lists the root note and every note it owns, breadth first, with the root first. Example:
    /// root R owning A and B, and A owning C, gives R, A, B, C.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> LoadOwnedGroupAsync(
        IRoostDataSession session,
        Guid rootNoteId,
        CancellationToken cancellationToken)
    {
        var ordered = new List<Guid> { rootNoteId };
        var visited = new HashSet<Guid> { rootNoteId };
        // The list grows while it is walked, so each appended child is visited in turn; the loop
        // ends when no new children are found.
        for (int index = 0; index < ordered.Count; index++)
        {
            Guid ownerId = ordered[index];
            IReadOnlyList<NoteRelation> children = await session.NoteRelations.ListChildrenAsync(
                    ownerId,
                    cancellationToken)
                .ConfigureAwait(false);
            foreach (NoteRelation relation in children)
            {
                IReadOnlyList<NoteRelation> parents = await session.NoteRelations.ListParentsAsync(
                        relation.ChildNoteId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Every owned note must have exactly one parent, and that parent must be the note
                // being expanded; shared or mismatched ownership throws instead of moving part of
                // a group.
                if (parents.Count != 1 || parents[0].ParentNoteId != ownerId)
                    throw new InvalidOperationException(
                        "An Embedded Note has ambiguous ownership and requires reconciliation.");
                // A note reached twice means a cycle or duplicate edge; the HashSet catches it,
                // including a child pointing back to the root.
                if (!visited.Add(relation.ChildNoteId))
                    throw new InvalidOperationException(
                        "The Embedded Note ownership graph is invalid and requires reconciliation.");
                ordered.Add(relation.ChildNoteId);
            }
        }
        return ordered;
    }

    /// <summary>
    /// Requires a non-null candidate with a non-blank process name, visible title and normalized
    /// title. All three feed the Context name and matchers.
    /// </summary>
    private static void Validate(WindowContextCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (string.IsNullOrWhiteSpace(candidate.ProcessExecutableName)
            || string.IsNullOrWhiteSpace(candidate.VisibleWindowTitle)
            || string.IsNullOrWhiteSpace(candidate.NormalizedWindowTitle))
        {
            throw new ArgumentException(
                "A usable process and visible window title are required.",
                nameof(candidate));
        }
    }

    /// <summary>
    /// Moves an active, standalone parent and all its owned notes to targetContext (null means no
    /// Context) within the given session. It also updates last-used tracking and cleans up the old
    /// Context, but leaves committing to the caller.
    /// </summary>
    private static async Task<NoteGroupMoveResult?> MoveOwnedGroupInSessionAsync(
        IRoostDataSession session,
        Guid parentNoteId,
        RoostContext? targetContext,
        CancellationToken cancellationToken)
    {
        RoostNote? parent = await session.Notes.GetAsync(parentNoteId, cancellationToken).ConfigureAwait(false);
        if (parent is null)
            return null;
        // Lifecycle is checked before ownership, so an inactive parent gets the restore message
        // even when it is also owned.
        if (parent.LifecycleState != NoteLifecycleState.Active)
            throw new InvalidOperationException("Restore the note before moving or attaching it.");
        // A note that has any parent is itself owned, so the move must start from the top of its
        // group.
        if ((await session.NoteRelations.ListParentsAsync(parentNoteId, cancellationToken)
                .ConfigureAwait(false)).Count != 0)
            throw new InvalidOperationException("Move / Attach is available only for a standalone parent Note.");
        var groupIds = await LoadOwnedGroupAsync(session, parentNoteId, cancellationToken).ConfigureAwait(false);
        var group = new List<RoostNote>(groupIds.Count);
        foreach (Guid noteId in groupIds)
        {
            RoostNote note = await session.Notes.GetAsync(noteId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("An owned Embedded Note no longer exists.");
            if (note.LifecycleState != NoteLifecycleState.Active)
                throw new InvalidOperationException(
                    "Restore the entire owned Note group before moving or attaching it.");
            // All group members must share the parent's Context; otherwise the group is rejected
            // before any note is changed.
            if (note.ContextId != parent.ContextId)
                throw new InvalidOperationException(
                    "The Embedded Note ownership graph has inconsistent Contexts and requires reconciliation.");
            group.Add(note);
        }
        Guid? previous = parent.ContextId;
        Guid? target = targetContext?.Id;
        // Comparing nullable ids means moving an already detached group to no Context also counts
        // as unchanged, and no note rows are written.
        bool unchanged = previous == target;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!unchanged)
        {
            foreach (RoostNote note in group)
            {
                note.ContextId = target;
                note.UpdatedUtc = now;
                await session.Notes.UpdateAsync(note, cancellationToken).ConfigureAwait(false);
            }
        }
        // The last-used entry is read for the previous Context, which may be null for a detached
        // group.
        LastUsedStandaloneNote? lastUsed = await session.LastUsedNotes.GetAsync(previous, cancellationToken)
            .ConfigureAwait(false);
        // The old Context forgets this parent as its last-used note only if it was that Context's
        // last-used note and the Context actually changed.
        if (previous != target && lastUsed is not null && lastUsed.NoteId == parentNoteId)
            await session.LastUsedNotes.ClearAsync(previous, cancellationToken).ConfigureAwait(false);
        // The parent always becomes the last-used note for the target, even when nothing moved.
        await session.LastUsedNotes.SetAsync(
                new LastUsedStandaloneNote
                {
                    ContextId = target,
                    NoteId = parentNoteId,
                    UpdatedUtc = now,
                },
                cancellationToken)
            .ConfigureAwait(false);
        // Cleanup excludes only the parent id, although the whole group left the Context.
        if (!unchanged && previous is not null)
            await DeleteContextIfEmptyAsync(session, previous.Value, parentNoteId, cancellationToken)
                .ConfigureAwait(false);
        // Detached targets have no matchers, so an empty array is used instead of a query.
        IReadOnlyList<ContextMatcher> matchers = targetContext is null
            ? Array.Empty<ContextMatcher>()
            : await session.Matchers.ListForContextAsync(targetContext.Id, cancellationToken).ConfigureAwait(false);
        return new NoteGroupMoveResult(group, previous, targetContext, matchers, unchanged);
    }

    /// <summary>
    /// Deletes a Context only when no note other than excludedNoteId refers to it and it has no
    /// external links of any kind. A Context that still holds file evidence or a remembered
    /// resolution is kept even with no notes.
    /// </summary>
    private static async Task DeleteContextIfEmptyAsync(
        IRoostDataSession session,
        Guid contextId,
        Guid excludedNoteId,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<RoostNote> notes = await session.Notes.ListByContextAsync(contextId, cancellationToken)
            .ConfigureAwait(false);
        // The excluded note is ignored, so the note being moved, detached or deleted never keeps
        // its former Context alive, whatever this session's listing still returns for it.
        if (notes.Any(note => note.Id != excludedNoteId))
            return;

        IReadOnlyList<ExternalContextLink> links = await session.ExternalLinks.ListForContextAsync(
                contextId,
                cancellationToken)
            .ConfigureAwait(false);
        if (links.Count != 0)
            return;

        await session.Contexts.DeleteAsync(contextId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Snapshot row for resolution: a Context, its matchers, and its decoded file and manual
    /// evidence, each null unless exactly one matching link decoded.
    /// </summary>
    private sealed record ExistingContext(
        RoostContext Context,
        IReadOnlyList<ContextMatcher> Matchers,
        FileIdentitySnapshot? FileEvidence,
        FileIdentitySnapshot? ManualEvidence);

    /// <summary>
    /// Result of target selection, used both for success and for failure; on failure only Status,
    /// Resolution and Reason are set.
    /// </summary>
    private sealed record TargetContextResult(
        AttachmentPersistenceStatus Status,
        RuntimeContextResolutionResult Resolution,
        RoostContext? Context = null,
        IReadOnlyList<ContextMatcher>? Matchers = null,
        FileIdentitySnapshot? FileEvidence = null,
        string? Reason = null)
    {
        /// <summary>
        /// Success counts only when a Context is present, so a Success status without a Context
        /// still reads as failure.
        /// </summary>
        public bool Succeeded => Status == AttachmentPersistenceStatus.Success && Context is not null;
    }
}
