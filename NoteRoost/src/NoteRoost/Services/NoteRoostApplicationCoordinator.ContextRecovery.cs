/*
 * Moves, attaches and creates Context-bound notes for the foreground external window, and falls
 * back to an interactive recovery dialog when the window cannot be matched to a single Context.
 * Each path first flushes pending note edits, then asks _attachments to persist the change, and
 * only on success updates the in-memory _contexts and _notes caches, the Home workspace and the
 * window manager. Failed persistence is either sent back through RunRecoveryAsync with a freshly
 * resolved target or reported through ReportRecoveryOutcome. The remembered choice for a Context
 * is kept both in _contexts and in a single _rememberedUndo slot, so only the latest clear or
 * remember can be undone.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using NoteRoost.ViewModels;
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Roost.Data.Services;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Moves the note's owned group to the Context matched by the given window, after a chain of
    /// early exits: an unsuitable window, a window already showing this note's Context, or a
    /// pathless Explorer view.
    /// </summary>
    private async Task MoveOwnedGroupToOpenWorkAsync(GeneralNoteViewModel note, ExternalWindowSnapshot window)
    {
        if (!IsSuitableExternalWindow(window))
        {
            _prompt.ShowMessage(NoAttachableWorkMessage);
            return;
        }
        if (IsWindowAlreadyThisNotesContext(note, window)) return;
        if (IsPathlessExplorerView(window))
        {
            _prompt.ShowMessage(PathlessExplorerViewMessage);
            return;
        }
        // The string tags the resolution for diagnostics; the persistence-recovery path uses a
        // different tag.
        ResolvedWindowTarget target = ResolveExternalTarget(window, "move-attachment-destination");
        // Already resolved to the note's own Context, so there is nothing to move.
        if (target.Resolution.CanAttach && target.Resolution.ResolvedContextId == note.ContextId) return;
        // An unattachable result whose kind the recovery policy treats as interactive opens the
        // dialog, except UnsupportedTarget, which falls through to the refusal below.
        if (!target.Resolution.CanAttach && ContextRecoveryPolicy.IsInteractive(target.BaseResolution.Kind) && target.BaseResolution.Kind != RuntimeContextResolutionKind.UnsupportedTarget)
        {
            await RunRecoveryAsync(ContextRecoveryOperation.MoveExistingNote, window, target, note).ConfigureAwait(true);
            return;
        }
        // Without attachment or permission to create a new Context, the move is refused before
        // anything is flushed.
        if (!target.Resolution.CanAttach && !target.Resolution.MayCreateNewContext) { ReportResolutionRefusal(target.Resolution); return; }
        // Unsaved edits in every open owned note are written first so the move persists their
        // current text.
        await FlushOwnedGroupAsync(note.Id).ConfigureAwait(true);
        NoteGroupMoveOutcome outcome = await _attachments.TryMoveOwnedGroupAsync(note.Id, window.ToCandidate(), target.FileObservation, target.AppliedSessionChoice).ConfigureAwait(true);
        // On failure, RecoveryRequired re-resolves the window and runs the dialog; any other
        // status is only reported.
        if (!outcome.Succeeded) { if (outcome.Status == AttachmentPersistenceStatus.RecoveryRequired) await RunRecoveryAsync(ContextRecoveryOperation.MoveExistingNote, window, ResolveExternalTarget(window, "move-persistence-recovery"), note).ConfigureAwait(true); else ReportRecoveryOutcome(outcome.Status, outcome.Reason); return; }
        await AcceptMovedGroupAsync(note, outcome.Result, outcome.FileEvidence, outcome.RememberedChange).ConfigureAwait(true);
        // Relies on the successful move result carrying a ContextId.
        BindLiveWindowAndReapplyForeground(outcome.Result.ContextId!.Value, window, target.FileObservation);
    }

    /// <summary>
    /// Lists owned note ids from persistence and flushes only those that currently have a view
    /// model in _notes; ids with no view model are skipped.
    /// </summary>
    private async Task FlushOwnedGroupAsync(Guid parentNoteId)
    {
        IReadOnlyList<Guid> ownedNoteIds = await _workspacePersistence.ListOwnedNoteIdsAsync(parentNoteId).ConfigureAwait(true);
        foreach (Guid noteId in ownedNoteIds)
        {
            if (_notes.ContainsKey(noteId)) await FlushNoteAsync(noteId).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Applies a persisted group move to the in-memory state: Context cache, each moved note's
    /// Context fields, the workspace layout and the parent's window presentation.
    /// </summary>
    private async Task AcceptMovedGroupAsync(GeneralNoteViewModel parent, NoteGroupMoveResult moved, FileIdentitySnapshot? fileEvidence = null, RememberedResolutionChange? rememberedChange = null)
    {
        Guid? oldContextId = moved.PreviousContextId;
        Home.InvalidateLastUsedNote(parent);
        if (moved.Context is not null)
        {
            ContextInfo? existing = _contexts.GetValueOrDefault(moved.Context.Id);
            // A remembered change from the move wins; otherwise the cached remembered state for
            // that Context is kept.
            RememberedContextState? remembered = rememberedChange is not null ? DecodeRemembered(rememberedChange.AppliedLink) : existing?.Remembered;
            // Health is copied from the earlier cache entry so replacing the entry does not reset
            // it.
            _contexts[moved.Context.Id] = new ContextInfo(moved.Context, moved.Matchers, fileEvidence ?? existing?.FileEvidence, remembered) { Health = existing?.Health };
        }
        // Executable and title matchers supply the values shown on each moved note; either may be
        // absent and then passes null.
        ContextMatcher? executable = moved.Matchers.FirstOrDefault(matcher => matcher.Kind == MatcherKind.ProcessExecutable);
        ContextMatcher? title = moved.Matchers.FirstOrDefault(matcher => matcher.Kind == MatcherKind.NormalizedWindowTitle);
        foreach (Roost.Core.Models.RoostNote note in moved.Notes)
            if (_notes.TryGetValue(note.Id, out GeneralNoteViewModel? viewModel))
                viewModel.ConfigureContext(moved.ContextId, moved.Context?.DisplayName, executable?.Value, title?.Value);
        Home.Workspace.RelocateOpenNote(parent);
        // Every moved note after the first is closed in the workspace; for a group of three notes
        // this makes two close calls.
        foreach (Roost.Core.Models.RoostNote note in moved.Notes.Skip(1))
            await Home.Workspace.CloseNoteEverywhereAsync(note.Id).ConfigureAwait(true);
        // The old Context's cache is only checked for removal when the group actually left it; a
        // move within the same Context skips this.
        if (oldContextId is not null && oldContextId != moved.ContextId)
            await RemoveContextCacheIfGoneAsync(oldContextId.Value).ConfigureAwait(true);
        RefreshHome();
        await OpenInWorkspaceAsync(parent).ConfigureAwait(true);
        Home.RecordGeneralNoteUsed(parent);
        // wasOpen is read after reopening in the workspace but before any presentation change; an
        // open note gets ApplyPresentation here.
        bool wasOpen = _windowManager.IsOpen(parent.Id);
        if (wasOpen) _windowManager.ApplyPresentation(parent);
        // A pinned note is presented once either way: if it was open that happened above,
        // otherwise it happens here.
        if (parent.IsPinnedToDesktop)
        {
            if (!wasOpen) _windowManager.ApplyPresentation(parent);
        }
        else if (parent.IsGeneral)
        {
            _windowManager.MakeGeneral(parent.Id);
        }
        else if (ContextFollowingEnabled && parent.IsFloating && parent.AutoShowWithContext && parent.WasOpen && _activeContextId == parent.ContextId)
        {
            _windowManager.ShowAutomatic(parent);
        }
        else if (ContextFollowingEnabled)
        {
            _windowManager.HideAutomatic(parent.Id);
        }
        if (rememberedChange is not null) ApplyRememberedChange(rememberedChange);
        // A move with no Context is labelled General Notes; IsNoOp selects the "already in"
        // wording.
        string contextLabel = moved.Context?.DisplayName ?? "General Notes";
        Home.StatusMessage = moved.IsNoOp
            ? $"\"{parent.DisplayTitle}\" is already in {contextLabel}."
            : $"Moved \"{parent.DisplayTitle}\" to {contextLabel}.";
    }

    /// <summary>
    /// Does nothing unless the active Context is cached and has a remembered state.
    /// </summary>
    public async Task ClearRememberedChoiceAsync()
    {
        if (_activeContextId is null || !_contexts.TryGetValue(_activeContextId.Value, out ContextInfo? info) || info.Remembered is null) return;
        try
        {
            ExternalContextLink? previous = await _attachments.ClearRememberedResolutionAsync(info.Context.Id).ConfigureAwait(true);
            // A null result means persistence had nothing to clear, so no undo state or UI change
            // is made.
            if (previous is null) return;
            // The previous link is cloned into the single undo slot, replacing any earlier undo.
            _rememberedUndo = new RememberedUndoState(info.Context.Id, CloneExternalLink(previous));
            SetRememberedState(info.Context.Id, null);
            // Any temporary resolution for the last observed window is ended so the next
            // resolution no longer uses the cleared choice.
            EndTemporaryResolutionForTarget(_lastObservedExternalWindow, _lastObservedExternalWindow is null ? null : TryAcquireFileObservation(_lastObservedExternalWindow), "the remembered choice was cleared");
            if (_lastObservedExternalWindow is not null) ApplyExternalContext(_lastObservedExternalWindow);
            else Home.UpdateContextRecoveryActions(false, false, true);
            Home.StatusMessage = "Remembered Context choice cleared. You can undo this action.";
        }
        catch (Exception ex) { ReportOperationFailure("The remembered choice could not be cleared.", ex); }
    }

    /// <summary>
    /// Reverses the last clear or remember recorded in _rememberedUndo.
    /// </summary>
    public async Task UndoRememberedChoiceAsync()
    {
        RememberedUndoState? undo = _rememberedUndo;
        if (undo is null) return;
        try
        {
            // A null RestoreLink means no link existed before the last remember, so undoing clears
            // the choice instead of restoring one.
            if (undo.RestoreLink is null) { await _attachments.ClearRememberedResolutionAsync(undo.ContextId).ConfigureAwait(true); SetRememberedState(undo.ContextId, null); }
            else { await _attachments.RestoreRememberedResolutionAsync(undo.RestoreLink).ConfigureAwait(true); SetRememberedState(undo.ContextId, undo.RestoreLink); }
            // The slot is emptied only after persistence succeeded; an exception leaves it for
            // another try.
            _rememberedUndo = null;
            EndTemporaryResolutionForTarget(_lastObservedExternalWindow, _lastObservedExternalWindow is null ? null : TryAcquireFileObservation(_lastObservedExternalWindow), "the remembered choice undo state changed");
            if (_lastObservedExternalWindow is not null) ApplyExternalContext(_lastObservedExternalWindow);
            else Home.UpdateContextRecoveryActions(false, false, false);
            Home.StatusMessage = "Remembered Context choice restored.";
        }
        catch (Exception ex) { ReportOperationFailure("The remembered choice could not be restored.", ex); }
    }

    /// <summary>
    /// Opens the recovery dialog and applies the decision according to the operation: session or
    /// remembered choice for current work, group move, single-note attach, or creation of a new
    /// attached note.
    /// </summary>
    private async Task RunRecoveryAsync(ContextRecoveryOperation operation, ExternalWindowSnapshot window, ResolvedWindowTarget target, GeneralNoteViewModel? attachedNote = null)
    {
        RuntimeContextCandidate[] candidates = RuntimeCandidates().ToArray();
        // Begin returns null while another recovery workflow is open, and only one dialog is shown
        // at a time.
        ContextRecoveryWorkflow? recovery = _recoveryWorkflows.Begin(operation, window, target.FileObservation, target.BaseResolution, candidates, RecoverySources(), OpenPreviewNoteAsync, attachedNote?.Id);
        if (recovery is null) { _prompt.ShowMessage("A Context recovery window is already open."); return; }
        ContextRecoveryDialogDecision decision = _prompt.ShowContextRecovery(recovery.Dialog);
        // A token that can no longer be consumed means the request was superseded while the dialog
        // was open, so the decision is ignored.
        if (!_recoveryWorkflows.TryConsume(recovery.Dialog.RequestToken)) return;
        if (decision.Action == ContextRecoveryDialogAction.Cancel) return;
        if (decision.Action == ContextRecoveryDialogAction.SaveWithoutAttaching)
        {
            // Saving without attaching creates a general note only for CreateAttachedNote; other
            // operations just stop.
            if (operation == ContextRecoveryOperation.CreateAttachedNote) await CreateGeneralNoteAsync().ConfigureAwait(true);
            return;
        }
        ContextRecoveryCommitRequest commit = recovery.CreateCommit(decision);
        try
        {
            // The is-or pattern binds before &&, so this branch needs one of the two current-work
            // operations and the UseContext action.
            if (operation is ContextRecoveryOperation.AssignCurrentWorkSession or ContextRecoveryOperation.ResolveCurrentWork && decision.Action == ContextRecoveryDialogAction.UseContext)
            {
                if (decision.Scope == ContextRecoverySelectionScope.Remember)
                {
                    // The Remember scope persists the choice; other scopes only set an in-session
                    // resolution.
                    RememberedResolutionPersistenceOutcome rememberedOutcome = await _attachments.TryRememberResolutionAsync(window.ToCandidate(), target.FileObservation, commit).ConfigureAwait(true);
                    if (!rememberedOutcome.Succeeded) { ReportRecoveryOutcome(rememberedOutcome.Status, rememberedOutcome.Reason); return; }
                    ApplyRememberedChange(rememberedOutcome.Change!);
                }
                else
                {
                    // The session choice fails when the foreground target changed, which is
                    // reported as a stale resolution.
                    if (!TrySetSessionResolution(commit, window, target, candidates)) { ReportRecoveryOutcome(AttachmentPersistenceStatus.StaleContextResolution, "The foreground target changed before the session choice could be applied."); return; }
                }
                ApplyExternalContext(window);
                // A one-time choice is applied to the current window and then ended at once, so it
                // does not persist past this resolution.
                if (decision.Scope == ContextRecoverySelectionScope.Once) EndTemporaryResolutionForTarget(window, target.FileObservation, "the one-time Context choice completed");
                return;
            }
            if (operation == ContextRecoveryOperation.MoveExistingNote && attachedNote is not null)
            {
                await FlushOwnedGroupAsync(attachedNote.Id).ConfigureAwait(true);
                NoteGroupMoveOutcome moveOutcome = await _attachments.TryMoveOwnedGroupAsync(attachedNote.Id, window.ToCandidate(), target.FileObservation, commit).ConfigureAwait(true);
                if (!moveOutcome.Succeeded) { ReportRecoveryOutcome(moveOutcome.Status, moveOutcome.Reason); return; }
                // Session scope or creating a new Context pins the session to the resulting
                // Context id.
                if (decision.Scope == ContextRecoverySelectionScope.Session || decision.Action == ContextRecoveryDialogAction.CreateNewContext)
                    SetSessionResolution(moveOutcome.Result.ContextId!.Value, window, target.FileObservation, commit.ConditionalReplacementConfirmed);
                await AcceptMovedGroupAsync(attachedNote, moveOutcome.Result, moveOutcome.FileEvidence, moveOutcome.RememberedChange).ConfigureAwait(true);
                ApplyExternalContext(window);
                return;
            }
            AttachmentPersistenceOutcome outcome;
            if (operation == ContextRecoveryOperation.AttachExistingNote && attachedNote is not null)
            {
                // Only this note is flushed, unlike the group flush used for moves.
                await FlushNoteAsync(attachedNote.Id).ConfigureAwait(true);
                outcome = await _attachments.TryAttachAsync(attachedNote.Id, window.ToCandidate(), target.FileObservation, commit).ConfigureAwait(true);
                if (!outcome.Succeeded) { ReportRecoveryOutcome(outcome.Status, outcome.Reason); return; }
                if (decision.Scope == ContextRecoverySelectionScope.Session) SetSessionResolution(outcome.Record!.Context.Id, window, target.FileObservation, commit.ConditionalReplacementConfirmed);
                await AcceptAttachedRecordAsync(attachedNote, window, outcome).ConfigureAwait(true);
            }
            else
            {
                // Reached for operations other than the two handled above, or when attachedNote is
                // null.
                outcome = await _attachments.TryCreateAsync(window.ToCandidate(), target.FileObservation, commit).ConfigureAwait(true);
                if (!outcome.Succeeded) { ReportRecoveryOutcome(outcome.Status, outcome.Reason); return; }
                if (decision.Scope == ContextRecoverySelectionScope.Session || decision.Action == ContextRecoveryDialogAction.CreateNewContext)
                    SetSessionResolution(outcome.Record!.Context.Id, window, target.FileObservation, commit.ConditionalReplacementConfirmed);
                await AcceptCreatedAttachedRecordAsync(outcome).ConfigureAwait(true);
            }
            // Remembered changes from attach or create update the cache and undo slot before the
            // window's Context is reapplied.
            if (outcome.RememberedChange is not null) ApplyRememberedChange(outcome.RememberedChange);
            ApplyExternalContext(window);
        }
        catch (Exception ex) { ReportOperationFailure("The Context choice could not be saved.", ex); }
    }

    /// <summary>
    /// Reruns recovery against a freshly resolved target when persistence asks for it; any other
    /// status is reported.
    /// </summary>
    private async Task HandlePersistenceRecoveryAsync(ContextRecoveryOperation operation, ExternalWindowSnapshot window, AttachmentPersistenceOutcome outcome, GeneralNoteViewModel? attachedNote = null)
    {
        if (outcome.Status == AttachmentPersistenceStatus.RecoveryRequired)
        { ResolvedWindowTarget currentTarget = ResolveExternalTarget(window, "persistence-recovery"); await RunRecoveryAsync(operation, window, currentTarget, attachedNote).ConfigureAwait(true); return; }
        ReportRecoveryOutcome(outcome.Status, outcome.Reason);
    }

    /// <summary>
    /// Maps a refusal status to a user message; for example StaleContextResolution gives the
    /// "changed while open" text, and any status without its own case gets the generic text.
    /// </summary>
    private void ReportRecoveryOutcome(AttachmentPersistenceStatus status, string? reason)
    {
        string message = status switch
        {
            AttachmentPersistenceStatus.StaleContextResolution => "The current file or saved Contexts changed while the recovery window was open. No change was made.",
            AttachmentPersistenceStatus.MissingOrStaleTargetContext => "The note or selected Context is no longer available. No change was made.",
            _ => "That recovery action is no longer available. No change was made."
        };
        _prompt.ShowMessage(message);
        // A null reason is logged as an empty string after sanitizing.
        _log.Write($"Context recovery was refused: status={status}; reason={SanitizeDiagnostic(reason ?? string.Empty)}");
    }

    /// <summary>
    /// Builds one recovery source per cached Context, with its notes and whether the workspace
    /// shows it unhidden.
    /// </summary>
    private IReadOnlyList<ContextRecoverySource> RecoverySources()
        => _contexts.Values.Select(info => new ContextRecoverySource(
            info.Context,
            info.Matchers,
            info.FileEvidence,
            _notes.Values.Where(note => note.ContextId == info.Context.Id).ToArray(),
            Home.Workspace.Contexts.Any(context => context.ContextId == info.Context.Id && !context.IsHidden)))
        .ToArray();

    /// <summary>
    /// Preview opening ignores ids without a loaded view model.
    /// </summary>
    private Task OpenPreviewNoteAsync(Guid noteId)
        => _notes.TryGetValue(noteId, out GeneralNoteViewModel? note)
            ? OpenInWorkspaceAsync(note)
            : Task.CompletedTask;

    /// <summary>
    /// Registers a newly created note and its Context in the caches and opens it in the workspace.
    /// </summary>
    private async Task AcceptCreatedAttachedRecordAsync(AttachmentPersistenceOutcome outcome, bool openWorkspace = false, string? initialText = null)
    {
        AttachedNoteRecord record = outcome.Record!;
        RememberedContextState? remembered = outcome.RememberedChange is not null ? DecodeRemembered(outcome.RememberedChange.AppliedLink) : _contexts.GetValueOrDefault(record.Context.Id)?.Remembered;
        _contexts[record.Context.Id] = new ContextInfo(record.Context, record.Matchers, record.FileEvidence, remembered)
        { Health = _contexts.GetValueOrDefault(record.Context.Id)?.Health };
        GeneralNoteViewModel viewModel = CreateViewModel(record.Note, record.Placement, record.DisplaySettings);
        // Non-empty initial text is recorded into the editor history and flushed before opening,
        // so the new note is saved with that text.
        if (!string.IsNullOrEmpty(initialText)) viewModel.UpdateEditorDocument(RichTextDocumentCodec.FromPlainText(initialText), false, this, NoteTextHistoryUpdate.Record);
        ConfigureContext(viewModel);
        _notes[viewModel.Id] = viewModel;
        RefreshHome();
        if (!string.IsNullOrEmpty(initialText)) await FlushNoteAsync(viewModel.Id).ConfigureAwait(true);
        await OpenInWorkspaceAsync(viewModel).ConfigureAwait(true);
    }

    /// <summary>
    /// Binds an existing note to the attached Context using the window's executable and visible
    /// title, then saves its open state.
    /// </summary>
    private async Task AcceptAttachedRecordAsync(GeneralNoteViewModel note, ExternalWindowSnapshot window, AttachmentPersistenceOutcome outcome)
    {
        AttachedNoteRecord record = outcome.Record!;
        RememberedContextState? remembered = outcome.RememberedChange is not null ? DecodeRemembered(outcome.RememberedChange.AppliedLink) : _contexts.GetValueOrDefault(record.Context.Id)?.Remembered;
        _contexts[record.Context.Id] = new ContextInfo(record.Context, record.Matchers, record.FileEvidence, remembered)
        { Health = _contexts.GetValueOrDefault(record.Context.Id)?.Health };
        note.ConfigureContext(record.Context.Id, record.Context.DisplayName, window.ProcessExecutableName, window.VisibleWindowTitle);
        Home.Workspace.RelocateOpenNote(note);
        note.SetOpenState(true);
        await FlushNoteAsync(note.Id).ConfigureAwait(true);
        RefreshHome();
        // A pinned note keeps its own presentation; otherwise following Context shows it
        // automatically, and with following off an open window is refreshed.
        if (note.IsPinnedToDesktop) _windowManager.ApplyPresentation(note);
        else if (ContextFollowingEnabled) _windowManager.ShowAutomatic(note);
        else if (_windowManager.IsOpen(note.Id)) _windowManager.ApplyPresentation(note);
    }

    /// <summary>
    /// Stores the applied link and keeps a clone of the previous link for undo; a null previous
    /// link makes undo clear instead.
    /// </summary>
    private void ApplyRememberedChange(RememberedResolutionChange change)
    {
        SetRememberedState(change.ContextId, change.AppliedLink);
        _rememberedUndo = new RememberedUndoState(change.ContextId, change.PreviousLink is null ? null : CloneExternalLink(change.PreviousLink));
        Home.StatusMessage = "Context choice remembered. You can undo this action.";
    }

    private void SetRememberedState(Guid contextId, ExternalContextLink? link)
    {
        // A Context missing from the cache is ignored; the cached record is replaced through a
        // with-copy.
        if (!_contexts.TryGetValue(contextId, out ContextInfo? info)) return;
        _contexts[contextId] = info with { Remembered = link is null ? null : DecodeRemembered(link) };
    }

    /// <summary>
    /// Yields null when the link cannot be decoded or decodes without a file identity; otherwise
    /// stores a clone of the link.
    /// </summary>
    private static RememberedContextState? DecodeRemembered(ExternalContextLink link)
        => ManualContextResolutionCodec.TryDecode(link, out FileIdentitySnapshot? file) && file is not null
            ? new RememberedContextState(CloneExternalLink(link), file)
            : null;

    public async Task DetachNoteAsync(GeneralNoteViewModel note)
    {
        // Edits are flushed before detaching, and the old Context id is captured before
        // ConfigureContext clears it so its cache can be checked for removal.
        try { Guid? oldContext = note.ContextId; await FlushNoteAsync(note.Id).ConfigureAwait(true); await _attachments.DetachAsync(note.Id).ConfigureAwait(true); note.ConfigureContext(null, null, null, null); if (oldContext is not null) await RemoveContextCacheIfGoneAsync(oldContext.Value).ConfigureAwait(true); if (note.IsPinnedToDesktop) _windowManager.ApplyPresentation(note); else _windowManager.MakeGeneral(note.Id); RefreshHome(); }
        catch (Exception ex) { ReportOperationFailure("The note could not be detached.", ex); }
    }

    public async Task ConvertToScreenPinnedAsync(GeneralNoteViewModel note)
    {
        if (note.IsPinnedToDesktop) return;
        // The window is opened first so pinning can read the current screen position before the
        // change is saved and presented.
        try { note.SetOpenState(true); if (!_windowManager.IsOpen(note.Id)) _windowManager.Open(note); note.PinToCurrentScreenPosition(); await FlushNoteAsync(note.Id).ConfigureAwait(true); _windowManager.ApplyPresentation(note); RefreshHome(); }
        catch (Exception ex) { ReportOperationFailure("The note could not be pinned to the screen.", ex); }
    }

    /// <summary>
    /// Returns a pinned note to Floating at its current position; non-pinned notes are ignored.
    /// </summary>
    public async Task ReturnToFloatingAsync(GeneralNoteViewModel note)
    {
        if (!note.IsPinnedToDesktop) return;
        try
        {
            bool wasOpen = _windowManager.IsOpen(note.Id);
            note.ReturnToFloatingAtCurrentPosition();
            await FlushNoteAsync(note.Id).ConfigureAwait(true);
            _windowManager.ApplyPresentation(note);
            // When following is on for an attached, auto-showing note outside its active Context,
            // it is shown and then hidden through the automatic path.
            if (ContextFollowingEnabled && note.IsAttached && note.AutoShowWithContext && note.WasOpen && _activeContextId == note.ContextId) _windowManager.ShowAutomatic(note);
            else if (ContextFollowingEnabled && note.IsAttached && note.AutoShowWithContext) { _windowManager.ShowAutomatic(note); _windowManager.HideAutomatic(note.Id); }
            else if (ContextFollowingEnabled && wasOpen) _windowManager.MakeGeneral(note.Id);
            RefreshHome();
        }
        catch (Exception ex) { ReportOperationFailure("The note could not be returned to Floating.", ex); }
    }

    /// <summary>
    /// Marks the note used and open, and saves that state before the window opens.
    /// </summary>
    public async Task OpenNoteAsync(GeneralNoteViewModel note)
    {
        Home.RecordGeneralNoteUsed(note);
        note.SetOpenState(true);
        await FlushNoteAsync(note.Id).ConfigureAwait(true);
        _windowManager.Open(note);
    }

    /// <summary>
    /// Creates the first attached note for detected unattached work and returns it, or null on any
    /// refusal or failure.
    /// </summary>
    private async Task<GeneralNoteViewModel?> MaterializeDetectedWorkBlankAsync(string initialText)
    {
        ExternalWindowSnapshot? window = _lastObservedExternalWindow;
        if (!IsSuitableExternalWindow(window) || Home.CurrentWorkKind != CurrentWorkKind.DetectedUnattachedWork) return null;
        try
        {
            if (IsPathlessExplorerView(window))
            {
                _prompt.ShowMessage(PathlessExplorerViewMessage);
                return null;
            }
            ResolvedWindowTarget target = ResolveExternalTarget(window, "writable-blank");
            // A resolution that may not create a new Context yields null without a message.
            if (!target.Resolution.MayCreateNewContext) return null;
            AttachmentPersistenceOutcome outcome = await _attachments.TryCreateAsync(window.ToCandidate(), target.FileObservation, target.AppliedSessionChoice).ConfigureAwait(true);
            if (!outcome.Succeeded) { ReportOperationFailure("The first note for this work could not be created.", new InvalidOperationException(outcome.Reason)); return null; }
            Guid noteId = outcome.Record!.Note.Id;
            await AcceptCreatedAttachedRecordAsync(outcome, openWorkspace: true, initialText: initialText).ConfigureAwait(true);
            // The new Context becomes the session resolution for this window, without conditional
            // replacement confirmed.
            SetSessionResolution(outcome.Record.Context.Id, window, target.FileObservation, false);
            ApplyExternalContext(window);
            // The note is looked up by id in _notes, where the acceptance step registered it.
            return _notes.GetValueOrDefault(noteId);
        }
        catch (Exception ex) { ReportOperationFailure("The first note for this work could not be created.", ex); return null; }
    }
}
