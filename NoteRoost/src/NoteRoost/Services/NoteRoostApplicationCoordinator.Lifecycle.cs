using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using NoteRoost.ViewModels;
using Roost;
using Roost.Core;
using Roost.Core.Models;
using Roost.Core.Persistence;
using Roost.Data.Services;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Persistence restores the version first; the editor is refreshed only when the note is loaded
    /// here, and otherwise the call ends after the stored restore.
    /// </summary>
    private async Task RestoreVersionAsync(Guid versionId)
    {
        try
        {
            var note = await _workspacePersistence.RestoreVersionAsync(versionId);
            if (!_notes.TryGetValue(note.Id, out var viewModel)) return;
            // Rich text is decoded from its stored form, and any other format is wrapped from the
            // plain-text projection so both paths yield one document type.
            var loaded = note.ContentFormat == NoteContentFormat.RoostRichText
                ? RichTextDocumentCodec.Deserialize(note.FormattedContent)
                : new RichTextLoadResult(true, RichTextDocumentCodec.FromPlainText(note.Text), string.Empty, null, false);
            // Unsupported data is sent to the shared catch, so it is reported like any other
            // restore failure.
            if (!loaded.IsSupported || loaded.Document is null) throw new InvalidDataException("The selected version contains unsupported document data.");
            // Clearing text history stops undo from stepping back across the restore into the
            // replaced content.
            viewModel.UpdateEditorDocument(loaded.Document, note.ContentFormat == NoteContentFormat.RoostRichText, this, NoteTextHistoryUpdate.Clear);
            var active = Home.Workspace.ActiveTab;
            // The active tab's metadata is refreshed even when it shows a different note, so an
            // open version list stays current.
            if (active is not null) await PopulateWorkspaceMetadataAsync(active);
        }
        catch (Exception exception) { ReportOperationFailure("The selected Note version could not be restored.", exception); }
    }
    /// <summary>
    /// The new note's placement and display rows are read in a short session that closes before the
    /// view model is built; a missing row falls back to defaults for that note.
    /// </summary>
    private async Task RestoreVersionAsNewAsync(Guid versionId)
    {
        try
        {
            var restored = await _workspacePersistence.RestoreVersionAsNewNoteAsync(versionId);
            NoteWindowPlacement placement;
            NoteDisplaySettings display;
            await using (var session = await _store.OpenSessionAsync())
            {
                placement = await session.Placements.GetForNoteAsync(restored.Id) ?? new NoteWindowPlacement { NoteId = restored.Id };
                display = await session.DisplaySettings.GetForNoteAsync(restored.Id)
                    ?? NoteDisplaySettings.ForNote(restored);
            }
            var viewModel = CreateViewModel(restored, placement, display);
            // The Context labels are configured before registration, so RefreshHome and the
            // workspace see a fully configured note.
            ConfigureContext(viewModel);
            // The note must be in _notes before RefreshHome and OpenInWorkspaceAsync, because both
            // work from that dictionary.
            _notes[viewModel.Id] = viewModel;
            RefreshHome();
            await OpenInWorkspaceAsync(viewModel);
        }
        catch (Exception exception) { ReportOperationFailure("The version could not be restored as a new Note.", exception); }
    }
    /// <summary>
    /// One session serves the lookup and the delete, and the confirmation prompt sits between them.
    /// A version that is gone, or whose note is not loaded, ends silently with no prompt.
    /// </summary>
    private async Task DeleteVersionAsync(Guid versionId)
    {
        try
        {
            await using var lookup = await _store.OpenSessionAsync();
            var version = await lookup.NoteVersions.GetAsync(versionId);
            if (version is null || !_notes.TryGetValue(version.NoteId, out var note)) return;
            // An unlabeled version is shown by its local creation time in the short "g" date and
            // time format.
            var label = version.Label ?? version.CreatedUtc.LocalDateTime.ToString("g");
            if (!_prompt.ConfirmDeleteVersion(note.DisplayTitle, label)) return;
            await lookup.NoteVersions.DeleteAsync(versionId);
            // Only an open tab of the owning note needs its metadata refreshed.
            var active = Home.Workspace.FindOpenTab(version.NoteId);
            if (active is not null) await PopulateWorkspaceMetadataAsync(active);
        }
        catch (Exception exception) { ReportOperationFailure("The Note version could not be deleted.", exception); }
    }

    public async Task CloseNoteAsync(GeneralNoteViewModel note)
    {
        // Open state changes before the flush, so any save it schedules is written by the flush
        // below.
        note.SetOpenState(false);
        await FlushNoteAsync(note.Id);
        RefreshHome();
    }

    public async Task DeleteNoteAsync(GeneralNoteViewModel note)
    {
        // Lifecycle actions always act on the owning root. An embedded note is deleted with its
        // whole owned group, and an unresolvable ownership chain aborts with no prompt.
        var root = ResolveOwnedLifecycleRoot(note);
        if (root is null) return;
        note = root;
        // Permanent deletion applies only to a trashed root, and only after explicit confirmation.
        if (!note.IsTrashed || !_prompt.ConfirmPermanentDelete(note.DisplayTitle)) return;
        try
        {
            var noteIds = await _workspacePersistence.ListOwnedNoteIdsAsync(note.Id);
            // Context ids are collected now, because the loop below removes the view models that
            // carry them.
            var contextIds = noteIds
                .Select(id => _notes.GetValueOrDefault(id)?.ContextId)
                .OfType<Guid>().Distinct().ToArray();
            // Pending saves are written before the rows are deleted; the Discard calls then drop
            // anything still queued for a removed note.
            foreach (var id in noteIds) await FlushNoteAsync(id);
            // This is captured before the tabs are closed, because closing them changes what the
            // workspace shows.
            var wasActive = WorkspaceShowsAnyNote(noteIds);
            var deleted = await _workspacePersistence.DeleteOwnedGroupAsync(note.Id);
            // Cleanup follows the ids that persistence actually deleted, not the list read before
            // deletion.
            foreach (var noteId in deleted)
            {
                _saves.Discard(NoteKey(noteId));
                _saves.Discard(PlacementKey(noteId));
                _saves.Discard(DisplayKey(noteId));
                if (_notes.TryGetValue(noteId, out var loaded))
                {
                    Home.InvalidateLastUsedNote(loaded);
                    loaded.DocumentSession.ClearTextHistory(noteId);
                }
                _windowManager.CloseForDelete(noteId);
                await Home.Workspace.CloseNoteEverywhereAsync(noteId);
                _notes.Remove(noteId);
            }
            // Contexts are checked only after their notes are gone, since the store may have
            // removed a Context along with its last note.
            foreach (var contextId in contextIds) await RemoveContextCacheIfGoneAsync(contextId);
            RefreshHome();
            // Rerouting runs after RefreshHome, so the new destination comes from the updated
            // lists.
            if (wasActive) Home.RerouteAfterActiveNoteRemoved();
        }
        catch (Exception exception) { ReportOperationFailure("The note could not be deleted.", exception); }
    }

    public async Task ArchiveNoteAsync(GeneralNoteViewModel note)
    {
        var root = ResolveOwnedLifecycleRoot(note);
        if (root is null) return;
        note = root;
        // Only an active note can be archived. _lifecycleOperations blocks a second archive or
        // trash of the same root while the prompt or save is still running, and the finally
        // releases it even when the user cancels.
        if (!note.IsActive || !_lifecycleOperations.Add(note.Id)) return;
        try
        {
            if (!_prompt.ConfirmArchive(note.DisplayTitle)) return;
            await SetOwnedGroupLifecycleAsync(note, NoteLifecycleState.Archived);
        }
        catch (Exception exception) { ReportOperationFailure("The Note could not be archived.", exception); }
        finally { _lifecycleOperations.Remove(note.Id); }
    }
    public async Task RestoreNoteAsync(GeneralNoteViewModel note)
    {
        var root = ResolveOwnedLifecycleRoot(note);
        if (root is null) return;
        note = root;
        if (note.IsActive) return;
        // Former parents are read before the state change, so the restored note can be re-linked
        // into every parent it had.
        IReadOnlyList<NoteRelation> formerParents;
        await using (var lookup = await _store.OpenSessionAsync())
        {
            formerParents = await lookup.NoteRelations.ListParentsAsync(note.Id);
        }
        try
        {
            await SetOwnedGroupLifecycleAsync(note, NoteLifecycleState.Active);
            foreach (var relation in formerParents)
            {
                // Parents that are not loaded are skipped entirely, including the persisted
                // reference restore.
                if (_notes.TryGetValue(relation.ParentNoteId, out var parent))
                {
                    var document = await _workspacePersistence.RestoreSubnoteReferenceAsync(relation.ParentNoteId, note.Id);
                    // The parent's document is replaced with the one holding the restored subnote
                    // reference, and its text history is cleared.
                    parent.UpdateEditorDocument(document, true, this, NoteTextHistoryUpdate.Clear);
                    var tab = Home.Workspace.FindOpenTab(parent.Id);
                    if (tab is not null) await PopulateWorkspaceMetadataAsync(tab);
                }
            }
            // With several former parents, the first listed becomes the library parent; with none
            // it is cleared to null.
            note.ConfigureLibraryParent(formerParents.FirstOrDefault()?.ParentNoteId);
            RefreshHome();
        }
        catch (Exception exception) { ReportOperationFailure("The Note could not be restored.", exception); }
    }

    public async Task MoveNoteToTrashAsync(GeneralNoteViewModel note)
    {
        var root = ResolveOwnedLifecycleRoot(note);
        if (root is null) return;
        note = root;
        // Same guard as archiving: a root already in Trash, or one with an operation in progress,
        // is ignored.
        if (note.IsTrashed || !_lifecycleOperations.Add(note.Id)) return;
        try
        {
            if (!_prompt.ConfirmMoveToTrash(note.DisplayTitle)) return;
            await SetOwnedGroupLifecycleAsync(note, NoteLifecycleState.Trash);
        }
        catch (Exception exception) { ReportOperationFailure("The Note could not be moved to Trash.", exception); }
        finally { _lifecycleOperations.Remove(note.Id); }
    }
    /// <summary>
    /// Every owned note is flushed before its state changes, so no earlier edit is lost or written
    /// after the change. Only the pending content save is discarded afterwards; placement and
    /// display saves stay queued.
    /// </summary>
    private async Task SetOwnedGroupLifecycleAsync(GeneralNoteViewModel parent, NoteLifecycleState state)
    {
        var noteIds = await _workspacePersistence.ListOwnedNoteIdsAsync(parent.Id);
        foreach (var id in noteIds) await FlushNoteAsync(id);
        var wasActive = WorkspaceShowsAnyNote(noteIds);
        var updated = await _workspacePersistence.SetOwnedGroupLifecycleAsync(parent.Id, state);
        foreach (var persisted in updated)
            if (_notes.TryGetValue(persisted.Id, out var loaded))
            {
                _saves.Discard(NoteKey(persisted.Id));
                loaded.ApplyPersistedLifecycle(persisted);
                loaded.SetOpenState(false);
                Home.InvalidateLastUsedNote(loaded);
                _windowManager.CloseForDelete(persisted.Id);
                await Home.Workspace.CloseNoteEverywhereAsync(persisted.Id);
            }
        RefreshHome();
        if (wasActive) Home.RerouteAfterActiveNoteRemoved();
    }
    /// <summary>
    /// Both the active tab and the split tab count, so removing a note shown in either pane
    /// triggers a reroute.
    /// </summary>
    private bool WorkspaceShowsAnyNote(IReadOnlyCollection<Guid> noteIds) =>
        Home.Workspace.ActiveTab?.NoteId is { } a && noteIds.Contains(a) ||
        Home.Workspace.SplitTab?.NoteId is { } s && noteIds.Contains(s);

    /// <summary>
    /// Walks LibraryParentNoteId up to the owning root. For example, C→B→A returns A, and a note
    /// with no parent returns itself. A cycle such as A→B→A returns null when A is seen again, and
    /// so does a parent that is not loaded. Callers treat null as "do nothing".
    /// </summary>
    private GeneralNoteViewModel? ResolveOwnedLifecycleRoot(GeneralNoteViewModel note)
    {
        var seen = new HashSet<Guid>();
        while (note.LibraryParentNoteId is { } parentId)
        {
            if (!seen.Add(note.Id) || !_notes.TryGetValue(parentId, out var parent))
            {
                _log.Write("Embedded Note lifecycle refused: " +
                    $"noteId={note.Id:D} has an invalid or unavailable owning parent.");
                Home.StatusMessage = "The Embedded Note ownership graph requires reconciliation.";
                return null;
            }
            note = parent;
        }
        return note;
    }

    public async Task ToggleAutoShowAsync(GeneralNoteViewModel note)
    {
        // The saved auto-show flag stays unchanged while Context Following is off.
        if (!ContextFollowingEnabled)
        {
            Home.StatusMessage = "Auto Pop Out requires Context Following. Your saved setting was not changed.";
            return;
        }

        // Auto-show applies only to attached notes.
        if (!note.IsAttached)
        {
            return;
        }

        // Open state follows the new auto-show value, and both are flushed before any window is
        // shown or hidden.
        note.SetAutoShow(!note.AutoShowWithContext);
        note.SetOpenState(note.AutoShowWithContext);
        await FlushNoteAsync(note.Id);

        if (!note.AutoShowWithContext)
        {
            _windowManager.HideAutomatic(note.Id);
        }
        else if (note.IsActive && note.IsFloating && note.ContextId == _activeContextId)
        {
            // The window is shown only when the note is active, floating, and belongs to the
            // Context currently in the foreground.
            _windowManager.ShowAutomatic(note);
        }

        RefreshHome();
    }

    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        // A second call does nothing. _shutdownCompleted is set only after the final flush
        // succeeds, so a cancelled or failed flush lets a later call run again.
        if (_disposed || _shutdownCompleted) return;
        if (_foregroundTracker != null)
        {
            // Handlers are detached before the tracker is disposed, so no foreground event reaches
            // the coordinator during teardown.
            if (_foregroundTracker is IForegroundTrackingDiagnostics diagnostics) diagnostics.ForegroundSignalObserved -= OnForegroundSignalObserved;
            _foregroundTracker.ExternalForegroundChanged -= OnExternalForegroundChanged;
            _foregroundTracker.Dispose();
        }
        // Workspace state is scheduled before FlushAllAsync so that it is written by the same
        // flush.
        ScheduleWorkspaceStateSave();
        // Windows close before the flush, so saves they schedule while closing are included.
        _windowManager.CloseAllForShutdown();
        ClearAllTemporaryResolutions(Roost.Core.FileIdentity.TemporaryResolutionPruneReason.ApplicationShutdown);
        await _saves.FlushAllAsync(cancellationToken);
        _shutdownCompleted = true;
    }
    /// <summary>
    /// An external foreground window counts only if it matches the last observed window exactly.
    /// When NoteRoost itself is in front, the last observed external window is used instead,
    /// provided it is still suitable and its handle is still valid.
    /// </summary>
    private ExternalWindowSnapshot? GetSuitableExternalWindow()
    {
        if (_windowCapture is null)
        {
            return null;
        }

        var capture = _windowCapture.CaptureForegroundWindow();
        switch (capture.Kind)
        {
            case ForegroundCaptureKind.ExternalObserved:
                return IsAcceptedExternalWindow(capture.Window) ? capture.Window : null;
            case ForegroundCaptureKind.NoteRoostForeground:
                return IsSuitableExternalWindow(_lastObservedExternalWindow) &&
                       _windowCapture.IsWindowValid(_lastObservedExternalWindow!)
                    ? _lastObservedExternalWindow
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// This matches handle, process id, executable name (ignoring case) and title (ordinal). Unlike
    /// SameObservedWindow, it does not compare the resolved file path.
    /// </summary>
    private bool IsAcceptedExternalWindow(ExternalWindowSnapshot? window) =>
        IsSuitableExternalWindow(window) &&
        _lastObservedExternalWindow is not null &&
        window!.NativeHandle == _lastObservedExternalWindow.NativeHandle &&
        window.ProcessId == _lastObservedExternalWindow.ProcessId &&
        string.Equals(window.ProcessExecutableName, _lastObservedExternalWindow.ProcessExecutableName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(window.NormalizedWindowTitle, _lastObservedExternalWindow.NormalizedWindowTitle, StringComparison.Ordinal);

    /// <summary>
    /// Also requires the same resolved file path, compared ignoring case, so a window now showing a
    /// different file is not treated as the same.
    /// </summary>
    private static bool SameObservedWindow(ExternalWindowSnapshot? left, ExternalWindowSnapshot? right) =>
        left is not null && right is not null &&
        left.NativeHandle == right.NativeHandle && left.ProcessId == right.ProcessId &&
        string.Equals(left.ProcessExecutableName, right.ProcessExecutableName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.NormalizedWindowTitle, right.NormalizedWindowTitle, StringComparison.Ordinal) &&
        string.Equals(left.ResolvedFilePath, right.ResolvedFilePath, StringComparison.OrdinalIgnoreCase);

    private void BindLiveWindowAndReapplyForeground(
        Guid contextId,
        ExternalWindowSnapshot window,
        Roost.Core.FileIdentity.FileIdentitySnapshot? fileObservation)
    {
        // The binding is stored without conditional-replacement confirmation.
        SetSessionResolution(contextId, window, fileObservation, conditionalReplacementConfirmed: false);
        // The visible Context updates right away, but only when the bound window is still the last
        // observed one.
        ReapplyForegroundAfterAttach(window);
    }

    private void ReapplyForegroundAfterAttach(ExternalWindowSnapshot window)
    {
        if (SameObservedWindow(_lastObservedExternalWindow, window))
        {
            ApplyExternalContext(_lastObservedExternalWindow!);
        }
    }

    private Roost.Core.FileIdentity.TemporaryTargetKey? BuildTargetKey(
        ExternalWindowSnapshot window,
        Roost.Core.FileIdentity.FileIdentitySnapshot? fileObservation)
    {
        var process = _livenessProbe.ResolveProcessInstance(window.ProcessId);
        // Null means the process instance could not be resolved; every caller treats that as "no
        // key", and nothing is stored or cleared.
        return process is null
            ? null
            : Roost.Core.FileIdentity.TemporaryTargetKey.Create(
                process, window.NativeHandle, window.ToCandidate(), fileObservation);
    }

    private bool TrySetSessionResolution(
        Roost.Core.FileIdentity.ContextRecoveryCommitRequest request,
        ExternalWindowSnapshot window,
        ResolvedWindowTarget target,
        IReadOnlyList<Roost.Core.FileIdentity.RuntimeContextCandidate> runtimeCandidates)
    {
        var resolution = Roost.Core.FileIdentity.ContextRecoveryPolicy.CreateSessionResolution(
            request, window.ToCandidate(), target.FileObservation, target.BaseResolution, runtimeCandidates);
        // The policy may decline to create a resolution, and that also returns false.
        return resolution is not null && StoreTemporaryResolution(
            resolution, window, target.FileObservation, source: "the accepted foreground target");
    }

    private bool SetSessionResolution(
        Guid contextId, ExternalWindowSnapshot window,
        Roost.Core.FileIdentity.FileIdentitySnapshot? fileObservation,
        bool conditionalReplacementConfirmed) =>
        StoreTemporaryResolution(
            new Roost.Core.FileIdentity.ContextSessionResolution(
                contextId, window.ToCandidate(), fileObservation, conditionalReplacementConfirmed),
            window, fileObservation, source: "a validated persistence action");

    private bool StoreTemporaryResolution(
        Roost.Core.FileIdentity.ContextSessionResolution resolution,
        ExternalWindowSnapshot window,
        Roost.Core.FileIdentity.FileIdentitySnapshot? fileObservation,
        string source)
    {
        var key = BuildTargetKey(window, fileObservation);
        if (key is null)
        {
            _log.Write("A temporary Context resolution was not stored because the target could not be " +
                $"identified strictly enough: process=\"{SanitizeDiagnostic(window.ProcessExecutableName)}\".");
            // Exact-target mappings are optional short-session memory, not continuity
            // state. Failing to identify one cannot attach or create a runtime record.
            return false;
        }

        // An identity-less key (no FileIdentity observation AND nothing to derive one from) is too
        // coarse to safely remember a File-backed Context: a window re-titling onto different
        // content, or a later window sharing the same process/title, could transiently resurrect
        // this Context's visual identity for unrelated content. Logical Contexts (and pathless
        // Explorer/Desktop views) remain title-keyed by design -- title is their only meaningful
        // identity signal.
        if (!key.IsIdentityBacked &&
            _contexts.TryGetValue(resolution.ContextId, out var ctx) &&
            ctx.Context.Kind == ContextKind.ExternalFile)
        {
            _log.Write("A temporary Context resolution was refused: the target Context is File-backed, " +
                "but the current window could not supply identity evidence to key the memory by -- " +
                "remembering it by window/title alone could let it leak onto unrelated later content. " +
                $"contextId={resolution.ContextId:D}; process=\"{SanitizeDiagnostic(window.ProcessExecutableName)}\".");
            return false;
        }

        // Storing under an existing key depends on Set. The window handle and the current time are
        // kept with the entry.
        _temporaryResolutions.Set(key, resolution, window.NativeHandle, DateTimeOffset.UtcNow);
        _log.Write(
            $"Temporary Context resolution stored for {SanitizeDiagnostic(source)} while the target remains open: " +
            $"process=\"{SanitizeDiagnostic(window.ProcessExecutableName)}\"; " +
            $"normalizedTitle={DiagnosticPrivacyFormatter.DescribeWindowTitle(window.NormalizedWindowTitle)}; " +
            $"identityBacked={key.IsIdentityBacked}; entries={_temporaryResolutions.Count}.");
        // The threshold is checked after each store, so growth is noticed when it happens.
        ReportDiagnosticThreshold();
        return true;
    }

    private void LogPruned(IReadOnlyList<Roost.Core.FileIdentity.TemporaryResolutionPruneRecord> removed)
    {
        foreach (var record in removed)
        {
            // The count logged is the one after the whole batch was removed, so every record in a
            // batch shows the same value.
            _log.Write(
                "Temporary Context resolution ended: " +
                $"reason={record.Reason}; identityBacked={record.Key.IsIdentityBacked}; " +
                $"entries={_temporaryResolutions.Count}.");
        }
    }

    /// <summary>Ends the temporary Context resolutions whose window or process is gone.</summary>
    private void PruneTemporaryResolutions()
        => LogPruned(_temporaryResolutions.PruneEndedTargets(_livenessProbe));

    /// <summary>
    /// Logs once each time the threshold is crossed. The flag resets as soon as the count is back
    /// under it. Ended targets are pruned first, so only live entries can trigger the message.
    /// </summary>
    private void ReportDiagnosticThreshold()
    {
        if (!_temporaryResolutions.ExceedsDiagnosticThreshold)
        {
            _diagnosticThresholdReported = false;
            return;
        }

        PruneTemporaryResolutions();
        if (_diagnosticThresholdReported || !_temporaryResolutions.ExceedsDiagnosticThreshold)
        {
            return;
        }

        _diagnosticThresholdReported = true;
        // Entries end only with their physical target. We deliberately do not expire a
        // live target just because a counter reached a number; that would replace
        // deterministic target liveness with a heuristic.
        _log.Write("Temporary Context resolutions exceeded the diagnostic threshold after pruning: " +
            $"entries={_temporaryResolutions.Count}. Live entries are retained by design.");
    }

    public bool ClearTemporaryResolutionForCurrentTarget()
    {
        var window = _lastObservedExternalWindow;
        if (window is null) return false;
        // The key is rebuilt the same way it was stored, with a file observation only for a
        // trusted path. A key that differs from the stored one finds nothing and returns false.
        var observation = window.HasTrustedFilePath ? TryAcquireFileObservation(window) : null;
        var key = BuildTargetKey(window, observation);
        if (key is null) return false;
        var removed = _temporaryResolutions.ClearTarget(key);
        if (removed is null) return false;
        LogPruned([removed]);
        // After the memory is removed, the current window is re-resolved without it.
        ApplyExternalContext(window);
        return true;
    }

    private void ClearAllTemporaryResolutions(Roost.Core.FileIdentity.TemporaryResolutionPruneReason reason) =>
        LogPruned(_temporaryResolutions.Clear(reason));

    private void EndTemporaryResolutionForTarget(
        ExternalWindowSnapshot window,
        Roost.Core.FileIdentity.FileIdentitySnapshot? fileObservation,
        string reason)
    {
        if (window is null) return;
        var key = BuildTargetKey(window, fileObservation);
        if (key is null) return;
        if (_temporaryResolutions.ClearTarget(key) is null) return;
        _log.Write($"Temporary Context resolution ended for one target because {SanitizeDiagnostic(reason)}; " +
            $"entries={_temporaryResolutions.Count}.");
    }

    private static bool IsPathlessExplorerView(ExternalWindowSnapshot? window) =>
        window is not null && !window.HasTrustedFilePath &&
        string.Equals(window.ProcessExecutableName, "explorer.exe", StringComparison.OrdinalIgnoreCase);

    private static bool IsSuitableExternalWindow(ExternalWindowSnapshot? window)
    {
        return window is not null &&
               ExternalWindowSuitability.IsSuitableExternalWindow(
                   window.ProcessExecutableName,
                   null,
                   window.VisibleWindowTitle);
    }
    /// <summary>
    /// Comparing the visible centre before and after the change records whether this foreground
    /// change rerouted the view. The outcome waits for the next signal log.
    /// </summary>
    private void OnExternalForegroundChanged(object? sender, ExternalForegroundChangedEventArgs args) =>
        RunOnUi(() =>
        {
            var beforeCenter = VisibleCenterIdentity();
            ApplyExternalContext(args.Window);
            _pendingForegroundCenterOutcome = string.Equals(
                beforeCenter, VisibleCenterIdentity(), StringComparison.Ordinal) ? "Preserved" : "Rerouted";
        });
    private void OnForegroundSignalObserved(object? sender, ForegroundSignalObservedEventArgs args) =>
        RunOnUi(() =>
        {
            _wasNoteRoostRecentlyForeground = args.CaptureKind == ForegroundCaptureKind.NoteRoostForeground;
            // The pending outcome applies only when the signal raised a transition event. It is
            // cleared every time, so an outcome is never reported on a later, unrelated signal.
            var center = args.TransitionEventRaised
                ? _pendingForegroundCenterOutcome ?? "Preserved" : "Preserved";
            _pendingForegroundCenterOutcome = null;
            // The captured window is preferred, then the baseline before the change, then the one
            // after it.
            var window = args.CapturedWindow ?? args.BaselineBefore ?? args.BaselineAfter;
            _log.Write("Foreground signal: " +
                $"source={args.Source}; capture={args.CaptureKind}; " +
                $"classification={args.Disposition}; window={WindowIdentity(window)}; " +
                $"center={center}; reason={SanitizeDiagnostic(args.Reason)}.");
        });
    /// <summary>
    /// A missing tab formats as empty, for example "Workspace:&lt;active id&gt;:" when there is no
    /// split tab.
    /// </summary>
    private string VisibleCenterIdentity() =>
        Home.IsWorkspaceVisible
            ? $"Workspace:{Home.Workspace.ActiveTab?.NoteId:D}:{Home.Workspace.SplitTab?.NoteId:D}"
            : $"Browse:{Home.SelectedPage}:{Home.ShowNoWorkHome}:{Home.LibraryPreviewItem?.NoteId:D}";
    private static string WindowIdentity(ExternalWindowSnapshot? window) => window is null ? "none" :
        $"hwnd=0x{window.NativeHandle:X}," +
        $"pid={window.ProcessId}," +
        $"process='{SanitizeDiagnostic(window.ProcessExecutableName)}'," +
        $"title={DiagnosticPrivacyFormatter.DescribeWindowTitle(window.NormalizedWindowTitle)}";
}
