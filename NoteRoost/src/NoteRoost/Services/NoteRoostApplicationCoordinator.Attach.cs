/*
 * Creates and attaches notes for external windows, resolves the current window to a saved Context,
 * and moves a note's owned group between Contexts or back to General. The four create and attach
 * flows share one path. They reject unsuitable or pathless Explorer windows, resolve the window
 * with ResolveExternalTarget, send interactive unresolved kinds to RunRecoveryAsync, and refuse
 * when neither attaching nor creating a Context is allowed. They then call _attachments and, on
 * success, accept the record and bind the live window. Unsuccessful outcomes go to
 * HandlePersistenceRecoveryAsync, not to exception handlers. The _contexts map of saved Contexts
 * is read throughout, and _notes gains entries when workspace notes are created.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using NoteRoost.ViewModels;
using Roost.Core.Matching;
using Roost.Core.Models;
using Roost.Core.FileIdentity;
using Roost.Core.Persistence;
using Roost.Data.Services;
using Roost.Windows;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;
public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    public async Task CreateAttachedNoteForCurrentWindowAsync()
    {
        // GetSuitableExternalWindow returns null when nothing attachable is in front, and the user
        // gets the shared no-work message.
        var window = GetSuitableExternalWindow();
        if (window is null)
        {
            _prompt.ShowMessage(NoAttachableWorkMessage);
            return;
        }
        // A pathless Explorer view is turned away with its own message before any resolution is
        // attempted.
        if (IsPathlessExplorerView(window))
        {
            _prompt.ShowMessage(PathlessExplorerViewMessage);
            return;
        }
        // The label passed with the window differs per entry point; each flow below uses its own.
        var target = ResolveExternalTarget(window, "new-current-work");
        // Recovery wins over refusal. Only non-interactive kinds reach the refusal check below,
        // because interactive ones return after RunRecoveryAsync. CanAttach comes from Resolution,
        // while the kind tested comes from BaseResolution.
        if (!target.Resolution.CanAttach &&
            ContextRecoveryPolicy.IsInteractive(target.BaseResolution.Kind))
        {
            await RunRecoveryAsync(
                ContextRecoveryOperation.CreateAttachedNote,
                window,
                target,
                attachedNote: null).ConfigureAwait(true);
            return;
        }
        // A target that cannot attach still falls through to TryCreateAsync when
        // MayCreateNewContext is true.
        if (!target.Resolution.CanAttach && !target.Resolution.MayCreateNewContext)
        {
            ReportResolutionRefusal(target.Resolution);
            return;
        }
        // Confirmation is asked only after resolution shows the attachment can proceed, and
        // declining ends the flow without a message.
        if (!_prompt.ConfirmAttachment(
            window.VisibleWindowTitle,
            window.ProcessExecutableName))
        {
            return;
        }

        try
        {
            // The file observation and session choice captured during resolution are passed on
            // unchanged, so creation works from the same evidence that was checked.
            var outcome = await _attachments.TryCreateAsync(
                window.ToCandidate(),
                target.FileObservation,
                target.AppliedSessionChoice).ConfigureAwait(true);
            // A failed outcome is a result, not an exception. attachedNote is null because no
            // existing note is involved.
            if (!outcome.Succeeded)
            {
                await HandlePersistenceRecoveryAsync(
                    ContextRecoveryOperation.CreateAttachedNote,
                    window,
                    outcome,
                    attachedNote: null).ConfigureAwait(true);
                return;
            }

            // The record is accepted before the live window is bound. The second argument is false
            // here and true in AttachNewNoteToWindowAsync.
            await AcceptCreatedAttachedRecordAsync(outcome, false).ConfigureAwait(true);
            BindLiveWindowAndReapplyForeground(
                outcome.Record.Context.Id,
                window,
                target.FileObservation);
        }
        catch (AmbiguousContextMatchException ae)
        {
            // The specific exception types are caught ahead of the general Exception clause. C#
            // rejects the reverse order, and it would also hide these cases behind the generic
            // message.
            ReportAmbiguousAttachment(ae);
        }
        catch (UnsafeContextResolutionException ex)
        {
            ReportResolutionRefusal(ex.Resolution);
        }
        catch (Exception ex)
        {
            // Any other failure is reported with the flow's own wording and the exception.
            ReportOperationFailure(
                "The attached note could not be created.",
                ex);
        }
    }

    /// <summary>
    /// The user picks from the suitable open windows instead of using the foreground one. Unlike
    /// CreateAttachedNoteForCurrentWindowAsync, no ConfirmAttachment prompt is shown.
    /// </summary>
    public async Task PickOpenWindowForNewNoteAsync()
    {
        // Without a window-capture service this returns silently, with no message.
        if (_windowCapture is null) return;
        var windows = _windowCapture.ListExternalWindows()
            .Where(IsSuitableExternalWindow)
            .ToArray();
        if (windows.Length == 0)
        {
            _prompt.ShowMessage(NoAttachableWorkMessage);
            return;
        }

        var window = _prompt.PickOpenWindow(windows);
        // Suitability is rechecked on the window the prompt returns. A cancelled pick or a window
        // that no longer qualifies ends the flow quietly.
        if (window is null || !IsSuitableExternalWindow(window)) return;
        if (IsPathlessExplorerView(window))
        {
            _prompt.ShowMessage(PathlessExplorerViewMessage);
            return;
        }
        // From here on the flow matches CreateAttachedNoteForCurrentWindowAsync, apart from its
        // label and failure text.
        var target = ResolveExternalTarget(window, "window-picker");
        if (!target.Resolution.CanAttach &&
            ContextRecoveryPolicy.IsInteractive(target.BaseResolution.Kind))
        {
            await RunRecoveryAsync(
                ContextRecoveryOperation.CreateAttachedNote,
                window,
                target,
                attachedNote: null).ConfigureAwait(true);
            return;
        }
        if (!target.Resolution.CanAttach && !target.Resolution.MayCreateNewContext)
        {
            ReportResolutionRefusal(target.Resolution);
            return;
        }
        try
        {
            var outcome = await _attachments.TryCreateAsync(
                window.ToCandidate(),
                target.FileObservation,
                target.AppliedSessionChoice).ConfigureAwait(true);
            if (!outcome.Succeeded)
            {
                await HandlePersistenceRecoveryAsync(
                    ContextRecoveryOperation.CreateAttachedNote,
                    window,
                    outcome,
                    attachedNote: null).ConfigureAwait(true);
                return;
            }

            await AcceptCreatedAttachedRecordAsync(outcome, false).ConfigureAwait(true);
            BindLiveWindowAndReapplyForeground(
                outcome.Record.Context.Id,
                window,
                target.FileObservation);
        }
        catch (AmbiguousContextMatchException ae)
        {
            ReportAmbiguousAttachment(ae);
        }
        catch (UnsafeContextResolutionException ex)
        {
            ReportResolutionRefusal(ex.Resolution);
        }
        catch (Exception ex)
        {
            ReportOperationFailure(
                "The selected-window note could not be created.",
                ex);
        }
    }

    /// <summary>
    /// Offers open windows and saved Contexts together for a new note. The General option is null
    /// because this purpose creates an attached or Context note.
    /// </summary>
    public async Task AttachToForNewNoteAsync()
    {
        var destinations = new List<AttachmentDestinationOption>();
        if (_windowCapture is not null)
        {
            // Each suitable window becomes an OpenWork option that carries the snapshot itself and
            // no Context id.
            foreach (var window in _windowCapture.ListExternalWindows().Where(IsSuitableExternalWindow))
            {
                var name = OpenWorkDisplayName(window);
                destinations.Add(new AttachmentDestinationOption(
                    AttachmentDestinationSource.OpenWork, name, window.ProcessExecutableName,
                    OpenWorkQualifier(window), null, window));
            }
        }

        // Saved Contexts are sorted by display name using the current culture and ignoring case.
        // They carry their id and no window.
        var contexts = _contexts.Values
            .OrderBy(info => info.Context.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(info => new AttachmentDestinationOption(
                AttachmentDestinationSource.SavedContext, info.Context.DisplayName,
                ContextApplication(info), ContextQualifier(info), info.Context.Id, null))
            .ToList();

        var chosen = _prompt.PickAttachmentDestination(new AttachmentDestinationRequest(
            destinations, contexts, null, AttachmentDestinationPurpose.CreateNote));
        if (chosen is null)
        {
            return;
        }
        // An option whose ContextId or Window is missing matches neither branch, and nothing
        // happens.
        if (chosen.Source == AttachmentDestinationSource.SavedContext && chosen.ContextId is { } contextId)
        {
            await CreateNoteInSavedContextAsync(contextId).ConfigureAwait(true);
        }
        else if (chosen.Source == AttachmentDestinationSource.OpenWork && chosen.Window is { } window)
        {
            await AttachNewNoteToWindowAsync(window).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// This runs for a window chosen earlier from a list. It asks for no confirmation and treats
    /// HiddenSwitchesContext differently from the other create flows.
    /// </summary>
    private async Task AttachNewNoteToWindowAsync(ExternalWindowSnapshot window)
    {
        // The snapshot may have been listed some time before, so suitability is checked again.
        if (!IsSuitableExternalWindow(window))
        {
            _prompt.ShowMessage(NoAttachableWorkMessage);
            return;
        }
        if (IsPathlessExplorerView(window))
        {
            _prompt.ShowMessage(PathlessExplorerViewMessage);
            return;
        }
        var target = ResolveExternalTarget(window, "attach-destination");
        // HiddenSwitchesContext is kept out of recovery. It falls to the check below and proceeds
        // to TryCreateAsync when MayCreateNewContext is true, otherwise it is refused.
        if (!target.Resolution.CanAttach &&
            ContextRecoveryPolicy.IsInteractive(target.BaseResolution.Kind)
            && target.BaseResolution.Kind != RuntimeContextResolutionKind.HiddenSwitchesContext)
        {
            await RunRecoveryAsync(
                ContextRecoveryOperation.CreateAttachedNote,
                window,
                target,
                attachedNote: null).ConfigureAwait(true);
            return;
        }
        if (!target.Resolution.CanAttach && !target.Resolution.MayCreateNewContext)
        {
            ReportResolutionRefusal(target.Resolution);
            return;
        }
        try
        {
            var outcome = await _attachments.TryCreateAsync(
                window.ToCandidate(),
                target.FileObservation,
                target.AppliedSessionChoice).ConfigureAwait(true);
            if (!outcome.Succeeded)
            {
                await HandlePersistenceRecoveryAsync(
                    ContextRecoveryOperation.CreateAttachedNote,
                    window,
                    outcome,
                    attachedNote: null).ConfigureAwait(true);
                return;
            }
            // true is passed here, unlike the false used by the foreground and picker flows.
            await AcceptCreatedAttachedRecordAsync(outcome, true).ConfigureAwait(true);
            BindLiveWindowAndReapplyForeground(outcome.Record.Context.Id, window, target.FileObservation);
        }
        catch (AmbiguousContextMatchException ae)
        {
            ReportAmbiguousAttachment(ae);
        }
        catch (UnsafeContextResolutionException ex)
        {
            ReportResolutionRefusal(ex.Resolution);
        }
        catch (Exception ex)
        {
            ReportOperationFailure("The note could not be created for the selected work.", ex);
        }
    }

    /// <summary>
    /// A Context that vanished since the list was built is skipped silently. Otherwise the note is
    /// created and then opened in the workspace.
    /// </summary>
    private async Task CreateNoteInSavedContextAsync(Guid contextId)
    {
        if (!_contexts.ContainsKey(contextId)) return;
        try
        {
            var created = await CreateWorkspaceNoteAsync(contextId).ConfigureAwait(true);
            await OpenInWorkspaceAsync(created).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ReportOperationFailure("A note could not be created in the selected work.", ex);
        }
    }

    /// <summary>
    /// Persists a new note, its placement and its display settings in one writable session, then
    /// builds and registers the view model. A null contextId makes a General note. If any store
    /// call or the commit throws, the view model is never built or added to _notes.
    /// </summary>
    private async Task<GeneralNoteViewModel> CreateWorkspaceNoteAsync(
        Guid? contextId, string title = "Untitled")
    {
        // A null id passes this check, but an id missing from _contexts throws before anything is
        // stored.
        if (contextId is { } requested && !_contexts.ContainsKey(requested))
        {
            throw new InvalidOperationException("The selected Context is no longer available.");
        }

        var note = new RoostNote { Title = title, ContextId = contextId, CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow };
        // The placement starts with WasOpen false. Opening is left to callers such as
        // CreateNoteInSavedContextAsync.
        var placement = new NoteWindowPlacement { NoteId = note.Id, WasOpen = false };
        var display = NoteDisplaySettings.ForNote(note);
        // await using disposes the session when the method exits, after the commit or after an
        // exception.
        await using var session = await _store.OpenSessionAsync(writable: true).ConfigureAwait(true);
        await session.Notes.AddAsync(note).ConfigureAwait(true);
        await session.Placements.UpsertAsync(placement).ConfigureAwait(true);
        await session.DisplaySettings.UpsertAsync(display).ConfigureAwait(true);
        // The three writes take effect together at commit. The in-memory registration below
        // happens only after it succeeds.
        await session.CommitAsync().ConfigureAwait(true);

        // The view model is configured for its Context before it is stored in _notes and the home
        // view is refreshed.
        var viewModel = CreateViewModel(note, placement, display);
        ConfigureContext(viewModel);
        _notes[viewModel.Id] = viewModel;
        RefreshHome();
        return viewModel;
    }

    /// <summary>
    /// Prefers the file name of a trusted path, then the window title, then the executable. For
    /// example, a trusted path C:\Work\plan.docx gives plan.docx, and an untrusted window with a
    /// blank title gives its executable name.
    /// </summary>
    private static string OpenWorkDisplayName(ExternalWindowSnapshot window)
    {
        var fileName = window.HasTrustedFilePath ? Path.GetFileName(window.ResolvedFilePath) : window.VisibleWindowTitle;
        return string.IsNullOrWhiteSpace(fileName) ? window.ProcessExecutableName : fileName;
    }

    /// <summary>
    /// Uses the folder of a trusted path, else the title, else null. C:\Work\plan.docx gives
    /// C:\Work. A root path such as C:\ has no directory name and falls back to the title.
    /// </summary>
    private static string? OpenWorkQualifier(ExternalWindowSnapshot window)
    {
        if (window.HasTrustedFilePath)
        {
            var folder = Path.GetDirectoryName(window.ResolvedFilePath);
            if (!string.IsNullOrWhiteSpace(folder)) return folder;
        }
        return string.IsNullOrWhiteSpace(window.VisibleWindowTitle) ? null : window.VisibleWindowTitle;
    }

    /// <summary>
    /// Gives the value of the first ProcessExecutable matcher, or null when there is none.
    /// </summary>
    private static string? ContextApplication(ContextInfo info) =>
        info.Matchers.FirstOrDefault(matcher => matcher.Kind == MatcherKind.ProcessExecutable)?.Value;

    /// <summary>
    /// Gives the first NormalizedWindowTitle matcher value, falling back to the application, so the
    /// result is null only when both are absent.
    /// </summary>
    private static string? ContextQualifier(ContextInfo info) =>
        info.Matchers.FirstOrDefault(matcher => matcher.Kind == MatcherKind.NormalizedWindowTitle)?.Value ?? ContextApplication(info);
    /// <summary>
    /// Attaches an existing note to the foreground window. It returns early without a message in
    /// two no-op cases: a cheap same-Context check before resolution, and a resolved-id match after
    /// it.
    /// </summary>
    public async Task AttachToCurrentWindowAsync(GeneralNoteViewModel note)
    {
        var window = GetSuitableExternalWindow();
        if (window is null)
        {
            _prompt.ShowMessage(NoAttachableWorkMessage);
            return;
        }

        if (IsWindowAlreadyThisNotesContext(note, window))
        {
            return;
        }
        if (IsPathlessExplorerView(window))
        {
            _prompt.ShowMessage(PathlessExplorerViewMessage);
            return;
        }
        var target = ResolveExternalTarget(window, "compact-attach");
        // A window that resolves to the note's current Context needs no change.
        if (target.Resolution.CanAttach &&
            target.Resolution.ResolvedContextId == note.ContextId)
        {
            return;
        }
        if (!target.Resolution.CanAttach &&
            ContextRecoveryPolicy.IsInteractive(target.BaseResolution.Kind))
        {
            // Unlike the create flows, recovery receives the note itself so it can act on the
            // existing note.
            await RunRecoveryAsync(
                ContextRecoveryOperation.AttachExistingNote,
                window,
                target,
                note).ConfigureAwait(true);
            return;
        }
        if (!target.Resolution.CanAttach && !target.Resolution.MayCreateNewContext)
        {
            ReportResolutionRefusal(target.Resolution);
            return;
        }
        if (!_prompt.ConfirmAttachment(window.VisibleWindowTitle, window.ProcessExecutableName))
        {
            return;
        }

        try
        {
            // The flush is awaited before TryAttachAsync, so it completes before the attachment
            // reads the note.
            await FlushNoteAsync(note.Id).ConfigureAwait(true);
            var outcome = await _attachments.TryAttachAsync(
                note.Id,
                window.ToCandidate(),
                target.FileObservation,
                target.AppliedSessionChoice).ConfigureAwait(true);
            if (!outcome.Succeeded)
            {
                await HandlePersistenceRecoveryAsync(
                    ContextRecoveryOperation.AttachExistingNote,
                    window,
                    outcome,
                    note).ConfigureAwait(true);
                return;
            }

            // Acceptance gets the note and the window, because here an existing view model is
            // updated rather than a new one created.
            await AcceptAttachedRecordAsync(note, window, outcome).ConfigureAwait(true);
            BindLiveWindowAndReapplyForeground(
                outcome.Record.Context.Id,
                window,
                target.FileObservation);
        }
        catch (AmbiguousContextMatchException ae)
        {
            ReportAmbiguousAttachment(ae);
        }
        catch (UnsafeContextResolutionException ex)
        {
            ReportResolutionRefusal(ex.Resolution);
        }
        catch (Exception ex)
        {
            ReportOperationFailure("The note could not be attached.", ex);
        }
    }

    /// <summary>
    /// Resolves the foreground window without creating notes. It tries, in order: activate
    /// directly, refuse non-interactive kinds, offer relinking a single file candidate, and finally
    /// general recovery.
    /// </summary>
    public async Task ResolveCurrentWorkAsync()
    {
        var window = GetSuitableExternalWindow();
        if (window is null)
        {
            _prompt.ShowMessage(NoAttachableWorkMessage);
            return;
        }

        var target = ResolveExternalTarget(window, "library-resolve");
        // When activation is allowed the Context is applied at once, with no prompt.
        if (target.Resolution.CanActivate)
        {
            ApplyExternalContext(window);
            return;
        }
        if (!ContextRecoveryPolicy.IsInteractive(target.BaseResolution.Kind))
        {
            ReportResolutionRefusal(target.Resolution);
            return;
        }
        // A single missing-file candidate gets the focused relink offer instead of the general
        // recovery dialog.
        if (TryGetSoleFileRecoveryCandidate(
            target.BaseResolution, out var soleContextId, out var soleInfo))
        {
            await RunFileLinkRecoveryOfferAsync(
                soleContextId, soleInfo!, window, target).ConfigureAwait(true);
            return;
        }
        await RunRecoveryAsync(
            ContextRecoveryOperation.ResolveCurrentWork,
            window,
            target,
            attachedNote: null).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns true only for an attention kind with exactly one candidate that is a known
    /// ExternalFile Context holding file evidence. The out values are reset first, so a false
    /// result leaves an empty Guid and null.
    /// </summary>
    private bool TryGetSoleFileRecoveryCandidate(
        RuntimeContextResolutionResult baseResolution,
        out Guid contextId,
        out ContextInfo? info)
    {
        contextId = default;
        info = null;
        if (!FileLinkAttentionPolicy.IsAttentionResolutionKind(baseResolution.Kind))
        {
            return false;
        }
        // No candidates, or two or more, fall back to general recovery in the caller.
        if (baseResolution.RecoveryCandidateContextIds.Length != 1)
        {
            return false;
        }
        var candidateId = baseResolution.RecoveryCandidateContextIds[0];
        // A candidate id no longer in _contexts, a non-file Context, or one without stored
        // evidence cannot be relinked.
        if (!_contexts.TryGetValue(candidateId, out var candidateInfo) ||
            candidateInfo.Context.Kind != ContextKind.ExternalFile ||
            candidateInfo.FileEvidence is null)
        {
            return false;
        }
        contextId = candidateId;
        info = candidateInfo;
        return true;
    }

    /// <summary>
    /// Declining the offer falls back to general recovery. Accepting it loops the file picker until
    /// the user cancels, a relink succeeds, or an outcome other than RetryRequested ends the loop.
    /// The first pass opens the chooser at the stored path.
    /// </summary>
    private async Task RunFileLinkRecoveryOfferAsync(
        Guid contextId,
        ContextInfo info,
        ExternalWindowSnapshot window,
        ResolvedWindowTarget target)
    {
        var storedPath = StoredFileLinkPath(info);
        if (!_prompt.ShowFileLinkRecoveryOffer(info.Context.DisplayName, storedPath))
        {
            await RunRecoveryAsync(
                ContextRecoveryOperation.ResolveCurrentWork,
                window,
                target,
                attachedNote: null).ConfigureAwait(true);
            return;
        }

        var chooserInitial = storedPath;
        while (true)
        {
            var selectedPath = _prompt.PickFileForRelink(chooserInitial);
            // Cancelling the picker ends the flow without falling back to general recovery.
            if (selectedPath is null)
            {
                return;
            }

            var result = await TryLocateAndRelinkAsync(contextId, selectedPath).ConfigureAwait(true);
            if (result.Outcome == FileLinkRelinkOutcome.Success)
            {
                // After a successful relink the window is applied as an external Context, just as
                // a direct activation would be.
                ApplyExternalContext(window);
                return;
            }
            if (result.Outcome != FileLinkRelinkOutcome.RetryRequested)
            {
                return;
            }

            chooserInitial = selectedPath; // reopen near the last choice
        }
    }

    /// <summary>
    /// Lists destinations for moving the note: open windows not already the note's Context, every
    /// other saved Context, and a General option. Choosing OpenWork moves the group to that window.
    /// The other choices move it to a Context id, or to General when the id is null.
    /// </summary>
    public async Task MoveNoteToAnotherContextAsync(GeneralNoteViewModel note)
    {
        if (!ValidateMovableNote(note))
        {
            return;
        }
        var destinations = new List<AttachmentDestinationOption>();
        if (_windowCapture is not null)
        {
            foreach (var window in _windowCapture.ListExternalWindows()
                .Where(IsSuitableExternalWindow)
                .Where(candidate => !IsWindowAlreadyThisNotesContext(note, candidate)))
            {
                destinations.Add(new AttachmentDestinationOption(
                    AttachmentDestinationSource.OpenWork,
                    OpenWorkDisplayName(window),
                    window.ProcessExecutableName,
                    OpenWorkQualifier(window),
                    null,
                    window));
            }
        }

        var contexts = _contexts.Values
            .Where(info => note.ContextId is not { } current ||
                info.Context.Id != current)
            .OrderBy(info => info.Context.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(info => new AttachmentDestinationOption(
                AttachmentDestinationSource.SavedContext,
                info.Context.DisplayName,
                ContextApplication(info),
                ContextQualifier(info),
                info.Context.Id,
                null))
            .ToList();

        var general = new AttachmentDestinationOption(
            AttachmentDestinationSource.General,
            "General Notes",
            null,
            "Not attached to a work Context",
            null,
            null);

        var chosen = _prompt.PickAttachmentDestination(new AttachmentDestinationRequest(
            destinations,
            contexts,
            general,
            AttachmentDestinationPurpose.MoveNote));
        if (chosen is null)
        {
            return;
        }

        try
        {
            if (chosen.Source == AttachmentDestinationSource.OpenWork &&
                chosen.Window is { } window)
            {
                await MoveOwnedGroupToOpenWorkAsync(note, window).ConfigureAwait(true);
            }
            else
            {
                // Only a SavedContext choice supplies an id. Choosing General passes null.
                var contextId = chosen.Source == AttachmentDestinationSource.SavedContext
                    ? chosen.ContextId
                    : null;
                await MoveOwnedGroupToContextAsync(note, contextId).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // Every failure, including ambiguity, is reported with this single message.
            ReportOperationFailure(
                "The note could not be moved or attached.",
                ex);
        }
    }

    /// <summary>
    /// Moving a note that is already General returns quietly after validation, since there is
    /// nothing to change.
    /// </summary>
    public async Task MoveNoteToGeneralAsync(GeneralNoteViewModel note)
    {
        if (!ValidateMovableNote(note) || note.IsGeneral)
        {
            return;
        }

        try
        {
            await MoveOwnedGroupToContextAsync(note, null).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ReportOperationFailure(
                "The note could not be moved or attached.",
                ex);
        }
    }

    /// <summary>
    /// Only active standalone notes may be moved or attached. Each rejection explains itself to the
    /// user and returns false.
    /// </summary>
    private bool ValidateMovableNote(GeneralNoteViewModel note)
    {
        if (!note.IsActive)
        {
            _prompt.ShowMessage(
                "Restore the note before moving or attaching it.");
            return false;
        }
        if (note.IsEmbeddedNote)
        {
            _prompt.ShowMessage(
                "Move / Attach is available on the owning standalone Note, not on an Embedded Note.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false when the note has no Context or its Context is gone. Otherwise it compares by
    /// file identity for ExternalFile Contexts and by executable and title for all others.
    /// </summary>
    private bool IsWindowAlreadyThisNotesContext(
        GeneralNoteViewModel note,
        ExternalWindowSnapshot window)
    {
        if (note.ContextId is not { } contextId ||
            !_contexts.TryGetValue(contextId, out var info))
        {
            return false;
        }
        if (info.Context.Kind != ContextKind.ExternalFile)
        {
            return IsWindowSameLegacyWindowContext(info, window);
        }
        return IsWindowSameFileContext(info, window);
    }

    /// <summary>
    /// Legacy name+window behavior for non-file Contexts.
    /// </summary>
    private static bool IsWindowSameLegacyWindowContext(ContextInfo info, ExternalWindowSnapshot window)
    {
        // Any file evidence disqualifies the name-and-title match. The executable matcher must be
        // non-empty and the title matcher present, and an empty title is allowed. The executable
        // is compared ignoring case, while the title must match ordinally.
        if (info.FileEvidence is not null)
        {
            return false;
        }

        var executable = info.Matchers
            .FirstOrDefault(matcher => matcher.Kind == MatcherKind.ProcessExecutable)?.Value;
        var title = info.Matchers
            .FirstOrDefault(matcher => matcher.Kind == MatcherKind.NormalizedWindowTitle)?.Value;
        return !string.IsNullOrEmpty(executable) &&
            title is not null &&
            string.Equals(executable, window.ProcessExecutableName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(title, window.NormalizedWindowTitle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches only when both the stored evidence and a fresh observation yield a trustworthy
    /// locator and the two are ordinally equal.
    /// </summary>
    private bool IsWindowSameFileContext(ContextInfo info, ExternalWindowSnapshot window)
    {
        if (info.FileEvidence is null)
        {
            return false;
        }

        var storedLocator = TemporaryTargetKey.TrustworthyLocator(info.FileEvidence);
        if (storedLocator is null)
        {
            return false;
        }

        // A new observation is taken on every call, so filtering a window list does one
        // acquisition per window.
        var live = TryAcquireFileObservation(window);
        var liveLocator = TemporaryTargetKey.TrustworthyLocator(live);
        return liveLocator is not null &&
            string.Equals(storedLocator, liveLocator, StringComparison.Ordinal);
    }

    /// <summary>
    /// Equal targets, including null to null, are a no-op. The whole owned group is flushed before
    /// the move.
    /// </summary>
    private async Task MoveOwnedGroupToContextAsync(
        GeneralNoteViewModel note,
        Guid? targetContextId)
    {
        if (targetContextId == note.ContextId)
        {
            return;
        }

        await FlushOwnedGroupAsync(note.Id).ConfigureAwait(true);
        var result = await _attachments.MoveOwnedGroupAsync(
            note.Id,
            targetContextId).ConfigureAwait(true);
        // A null result means the note or the target Context changed. Nothing is accepted, and the
        // user is told.
        if (result is null)
        {
            _prompt.ShowMessage(
                "The note or selected Context changed before the move could be saved.");
            return;
        }
        // Acceptance gets the original view model and the move result, with null as the third
        // argument.
        await AcceptMovedGroupAsync(note, result, null).ConfigureAwait(true);
    }
}
