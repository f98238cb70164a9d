/*
 * Maps the foreground external window onto a saved work Context and then updates everything that
 * depends on that choice: the home view's current-work panel, the recovery actions, the automatic
 * showing and hiding of attached notes, and file-link health and continuity records.
 * ApplyExternalContext resolves the window through ResolveExternalTarget. That method acquires
 * file identity evidence and runs the runtime resolver, then lets a matching temporary session
 * resolution or a remembered choice override the base result. The final and base results then feed
 * HandleFileContinuity and RecordFileLinkHealth, which update the in-memory _contexts map on the
 * UI thread and schedule or launch background persistence. Background tasks send their state
 * changes back through RunOnUi. The _pendingEvidenceUpdates set limits each Context to one
 * in-flight evidence write, and _recoveryAttempted limits it to one active recovery search until
 * the id is removed again.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using NoteRoost.ViewModels;
using Roost.Core;
using Roost.Core.FileIdentity;
using Roost.Core.Matching;
using Roost.Core.Models;
using Roost.Data;
using Roost.Data.Services;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Runs one full pass for a newly observed foreground window, or for null. It clears session
    /// workflows when the observed window changes, resolves the target, derives the work kind and
    /// the active Context, updates file bookkeeping and the home view, and then shows or hides
    /// attached notes.
    /// </summary>
    private void ApplyExternalContext(ExternalWindowSnapshot window)
    {
        // An unsuitable window is handled exactly like no window, so the pass falls back to the
        // candidate-free resolution below.
        if (!IsSuitableExternalWindow(window))
            window = null;
        // Session recovery workflows belong to one observed window, so losing the window or
        // switching to a different one discards them.
        if (window is null || !SameObservedWindow(_lastObservedExternalWindow, window))
            _recoveryWorkflows.ClearSession();
        PruneTemporaryResolutions();
        _lastObservedExternalWindow = window;

        // Resolves with no candidate and no file observation. When there is no window, this result
        // is used as both the base and the final resolution.
        var legacyResolution = RuntimeContextResolver.Resolve(candidate: null, fileObservation: null, RuntimeCandidates());
        var target = window is null
            ? new ResolvedWindowTarget(null, legacyResolution, legacyResolution, null)
            : ResolveExternalTarget(window, "foreground");
        CurrentResolution = target.Resolution;
        var workKind = CurrentWorkClassifier.Classify(CurrentResolution);
        // A real window that matches nothing is still reported as detected-but-unattached work, so
        // the home view can describe it and may offer to save it.
        if (workKind == CurrentWorkKind.NoCurrentWork && window is not null)
            workKind = CurrentWorkKind.DetectedUnattachedWork;
        // Only an activatable resolution yields an active Context id. Any other kind leaves none,
        // so the loop below hides every followed note.
        var nextActiveContextId = CurrentResolution.CanActivate ? CurrentResolution.ResolvedContextId : null;
        var (reason, attention) = ResolutionStatus(CurrentResolution);
        // The previous id is captured before it is overwritten, because HandleFileContinuity needs
        // both values to notice a change of active Context.
        var previousActiveContextId = _activeContextId;
        _activeContextId = nextActiveContextId;
        // The resolved id may have no entry in _contexts. In that case activeInfo is null and the
        // display name and file locator passed to the home view are null too.
        var activeInfo = nextActiveContextId is { } contextId && _contexts.TryGetValue(contextId, out var info)
            ? info
            : null;
        HandleFileContinuity(target, nextActiveContextId, activeInfo, previousActiveContextId);
        RecordFileLinkHealth(target.BaseResolution);
        var detected = workKind == CurrentWorkKind.DetectedUnattachedWork && window is not null
            ? BuildDetectedTargetDescriptor(window, CurrentResolution)
            : null;
        // Read-and-reset: the flag affects only this pass. The next pass sees false unless
        // something sets it again.
        var noteRoostRecentlyForeground = _wasNoteRoostRecentlyForeground;
        _wasNoteRoostRecentlyForeground = false;
        // Example: an unattached window with no trusted file path produces a RuntimeProcess
        // descriptor, so the offer is made unless this app was recently in the foreground. A
        // trusted file path produces a File descriptor, and then no offer is made.
        var offerSaveAsWork = workKind == CurrentWorkKind.DetectedUnattachedWork
            && (detected is null || detected.TargetType != DetectedTargetType.File)
            && !noteRoostRecentlyForeground;

        // The locator passed is the value of the active Context's first FileLocator matcher, or
        // null if it has none.
        Home.UpdateCurrentWork(
            workKind,
            nextActiveContextId,
            activeInfo?.Context.DisplayName,
            activeInfo?.Matchers.FirstOrDefault(item => item.Kind == MatcherKind.FileLocator)?.Value,
            detected,
            attention,
            reason,
            activeInfo?.Context.Kind == ContextKind.ExternalFile,
            offerSaveAsWork);
        // Recovery actions are interactive only when a window exists, the base resolution kind is
        // interactive under the policy, and the final resolution still cannot activate. A session
        // or remembered override that already activates therefore hides them.
        Home.UpdateContextRecoveryActions(
            window is not null
                && ContextRecoveryPolicy.IsInteractive(target.BaseResolution.Kind)
                && !CurrentResolution.CanActivate,
            activeInfo?.Remembered is not null,
            _rememberedUndo is not null);

        var shown = 0;
        var hidden = 0;
        // Without the ContextFollowing entitlement, no note is shown or hidden and both counters
        // stay at zero.
        if (ContextFollowingEnabled)
        {
            // Unattached, inactive and desktop-pinned notes are skipped completely, so their
            // windows are never touched by context following.
            foreach (var note in _notes.Values.Where(item => item.IsAttached && item.IsActive && !item.IsPinnedToDesktop))
            {
                // Example: a note in the active Context with AutoShowWithContext and WasOpen set
                // is shown. Every other selected note is hidden, including a note in the active
                // Context that was not open.
                if (nextActiveContextId is { } activeContextId
                    && note.ContextId == activeContextId
                    && note.AutoShowWithContext
                    && note.WasOpen)
                {
                    _windowManager.ShowAutomatic(note);
                    shown++;
                }
                else
                {
                    _windowManager.HideAutomatic(note.Id);
                    hidden++;
                }
            }
        }

        // Records a diagnostic journal entry for every pass, including the counts of notes shown
        // and hidden by context following.
        CrashDiagnosticJournal.Record("external-context-applied", (
            "hasExternalWindow", window is not null),
            ("matched", nextActiveContextId.HasValue),
            ("resolution", CurrentResolution.Kind.ToString()),
            ("contextFollowing", ContextFollowingEnabled),
            ("process", window?.ProcessExecutableName),
            ("automaticShown", shown),
            ("automaticHidden", hidden));
    }

    /// <summary>
    /// Performs two independent file-continuity steps. The first re-stamps evidence when the active
    /// file Context was confirmed as moved or renamed. The second starts a one-time background
    /// search for the Context that just stopped being active.
    /// </summary>
    private void HandleFileContinuity(
        ResolvedWindowTarget target,
        Guid? activeContext,
        ContextInfo? activeInfo,
        Guid? previousActiveContextId)
    {
        // Applies only when the active Context is an external file, the final resolution is
        // Resolved, the decisive policy confirmed a move or rename, and a file observation exists
        // to persist.
        if (activeContext is { } contextId
            && activeInfo?.Context.Kind == ContextKind.ExternalFile
            && target.Resolution.Kind == RuntimeContextResolutionKind.Resolved
            && target.Resolution.DecisivePolicy?.Classification == FileIdentityPolicyClassification.MoveOrRenameConfirmed
            && target.FileObservation is not null)
        {
            // A later positive identity supersedes an earlier active-recovery
            // miss for the same session.
            _recoveryAttempted.Remove(contextId);
            // Fire-and-forget. TryPersistFileContinuityAsync ignores the call if a write for this
            // Context is already in flight.
            TryPersistFileContinuityAsync(contextId, target.FileObservation);
        }

        // Active file recovery: on a change of the active Context (no
        // window event needed), a File Context whose active candidate
        // resolution missed triggers one bounded native-id search of the
        // original drive/FileSystemId area. A found-and-verified path is
        // persisted through the same bounded-merge path as continuity
        // re-stamping; nothing found changes nothing here — it is already
        // unavailable or relinkable policy's business below.
        if (previousActiveContextId is { } previousId
            && previousId != activeContext
            && _contexts.TryGetValue(previousId, out var previousInfo)
            && previousInfo.Context.Kind == ContextKind.ExternalFile
            && previousInfo.FileEvidence is { Identity.NativeFileId.IsPresent: true } staleEvidence
            && _recoveryAttempted.Add(previousId))
        {
            // Reached only when the active Context changed away from an external-file Context
            // whose stored evidence carries a native file id. The Add in the condition both checks
            // and marks the Context, so leaving it again does not start another search until its
            // id is removed.
            TryActiveFileRecoveryAsync(previousId, staleEvidence);
        }
    }

    // File link health: an automatic activation from trusted file
    // evidence — an attachment's own file continuity or a
    // remembered-choice/temporary-undo resolution — is recorded so recovery can
    // show when each file link was last good and hold the missing-since timing
    // across restarts. Only genuine activations and fresh attention inferences
    // update the record; an unavailable-but-not-stale verdict keeps the last
    // recorded observation; nothing is probed and nothing moves. Runs on the UI
    // thread, so the fresh in-memory health is visible on the next recovery
    // render. It never enters the matching engine.
    internal void RecordFileLinkHealth(RuntimeContextResolutionResult baseResolution)
    {
        // A Resolved base result stamps only its own Context as verified. The base result is used
        // so that session or remembered overrides are not recorded as genuine matches.
        if (baseResolution.Kind == RuntimeContextResolutionKind.Resolved && baseResolution.ResolvedContextId is { } resolvedId)
        {
            StampFileLinkHealth(resolvedId, verified: true, baseResolution.Kind, baseResolution.DiagnosticReason);
        }
        else if (FileLinkAttentionPolicy.IsAttentionResolutionKind(baseResolution.Kind)
            || baseResolution.Kind == RuntimeContextResolutionKind.NoMatchingContext)
        {
            // Attention kinds and NoMatchingContext stamp every recovery candidate as unverified.
            // All other kinds stamp nothing.
            foreach (var contextId in baseResolution.RecoveryCandidateContextIds)
                StampFileLinkHealth(contextId, verified: false, baseResolution.Kind, baseResolution.DiagnosticReason);
        }
    }

    /// <summary>
    /// Builds a new health snapshot for one Context, stores it in _contexts, schedules its
    /// persistence and refreshes the file-link attention view. Contexts that are not external
    /// files, or that have no file evidence, are skipped.
    /// </summary>
    private void StampFileLinkHealth(Guid contextId, bool verified, RuntimeContextResolutionKind kind, string? reason)
    {
        if (!_contexts.TryGetValue(contextId, out var info)
            || info.Context.Kind != ContextKind.ExternalFile
            || info.FileEvidence is null)
        {
            return;
        }

        var previous = info.Health;
        FileLinkHealthSnapshot updated;

        if (verified)
        {
            // Verification sets the last-verified time to now and clears any recorded attention
            // kind and reason.
            updated = new FileLinkHealthSnapshot(DateTimeOffset.UtcNow, null, null);
        }
        else
        {
            // Only a changed attention inference is written — periodic refresh
            // ticks of an unchanged inference cost nothing.
            if (previous is not null
                && previous.LastResolutionKind == kind
                && previous.LastResolutionReason == reason)
            {
                return;
            }

            // Keeps the last-verified time and replaces the kind and reason. Example: verified at
            // time T, then found unavailable, gives (T, unavailable kind, its reason). A Context
            // that was never verified gets a null time.
            updated = new FileLinkHealthSnapshot(previous?.LastVerifiedUtc, kind, reason);
        }

        // The ContextInfo record is replaced rather than mutated, so other readers see either the
        // old snapshot or the new one.
        _contexts[contextId] = info with { Health = updated };
        TryPersistFileLinkHealthAsync(contextId, updated);
        // An already-open recovery window refreshes its file-link attention
        // without a rebuild.
        RefreshFileLinksAttention();
    }

    private void TryPersistFileLinkHealthAsync(Guid contextId, FileLinkHealthSnapshot health)
    {
        // The save is keyed per Context by FileLinkHealthKey, and the snapshot captured in the
        // lambda is the one that gets written.
        _saves.Schedule(FileLinkHealthKey(contextId), cancellationToken =>
            _attachments.TryRecordFileLinkHealthAsync(
                contextId,
                health.LastVerifiedUtc,
                health.LastResolutionKind,
                health.LastResolutionReason,
                cancellationToken));
    }

    /// <summary>
    /// The "D" format yields the hyphenated 36-character GUID form, so each Context gets its own
    /// distinct key.
    /// </summary>
    private static string FileLinkHealthKey(Guid contextId) => $"file-link-health:{contextId:D}";

    /// File continuity: a confirmed move/rename re-stamps the Context's
    /// durable evidence with the newly-proven current path, off the UI thread and
    /// once per Context at a time. A failed write leaves the previous evidence.
    private void TryPersistFileContinuityAsync(Guid contextId, FileIdentitySnapshot newEvidence)
    {
        // HashSet.Add returns false while a write for this Context is in flight, so new evidence
        // that arrives during that time is dropped, not queued.
        if (!_pendingEvidenceUpdates.Add(contextId))
            return;

        // Runs off the UI thread. The in-memory map is changed only through RunOnUi callbacks.
        _ = Task.Run(async () =>
        {
            bool persisted = false;
            try
            {
                // A false result or an exception both leave persisted false, and then the
                // in-memory evidence is left unchanged.
                persisted = await _attachments.TryUpdateFileEvidenceAsync(contextId, newEvidence).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _log.Write(
                    $"Failed to persist moved/renamed file evidence for Context {contextId:D}; " +
                    "the previous durable path/evidence was left untouched.",
                    exception);
            }

            // Memory is updated only after a successful durable write, so the in-memory evidence
            // never runs ahead of what is stored.
            if (persisted)
            {
                RunOnUi(() =>
                {
                    // The Context may have been removed while the write ran. In that case nothing
                    // is re-added.
                    if (_contexts.TryGetValue(contextId, out var info))
                        _contexts[contextId] = info with { FileEvidence = newEvidence };
                    _log.Write($"File continuity: Context {contextId:D} evidence updated to its newly-proven current path.");
                });
            }

            // Always clear the in-flight bookkeeping so a later path fix can update evidence again.
            RunOnUi(() => _pendingEvidenceUpdates.Remove(contextId));
        });
    }

    /// File continuity out of active matching: when this File
    /// Context's own remembered evidence is unusable, background-search the
    /// original drive/FileSystemId area ONCE for the native id and, on a
    /// verified find, persist the path through the same bounded-merge
    /// compare-and-swap path as continuity re-stamping — after which the
    /// ordinary ladder matches normally. Never in the activation path, never
    /// in the UI; nothing found changes nothing.
    private void TryActiveFileRecoveryAsync(Guid contextId, FileIdentitySnapshot storedEvidence)
    {
        // Runs the recovery search and its persistence entirely on a background task. Only the
        // final in-memory update is posted to the UI thread.
        _ = Task.Run(async () =>
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            FileIdentitySnapshot? recovered = null;

            try
            {
                // TryRecover is called synchronously on the thread-pool thread. An exception is
                // logged and treated the same as finding nothing.
                recovered = _continuityRecovery.TryRecover(storedEvidence);
            }
            catch (Exception exception)
            {
                _log.Write($"Active file continuity recovery failed unexpectedly for Context {contextId:D}.", exception);
            }

            stopwatch.Stop();
            // Logs the elapsed search time whether or not anything was found.
            _log.Write($"File continuity: active recovery for Context {contextId:D} {(recovered is not null ? "found and verified a current path" : "found nothing it could verify")} in {stopwatch.ElapsedMilliseconds}ms on a background thread.");

            if (recovered is null)
                return; // nothing verified: today's unavailable→relinkable verdict stands

            bool persisted = false;

            try
            {
                // Uses the same evidence update as continuity re-stamping, so a failed write
                // leaves the stored evidence as it was.
                persisted = await _attachments.TryUpdateFileEvidenceAsync(contextId, recovered).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _log.Write(
                    $"Failed to persist actively-recovered file evidence for Context {contextId:D}; " +
                    "the previous durable path/evidence was left untouched.",
                    exception);
            }

            if (persisted)
            {
                RunOnUi(() =>
                {
                    // The Context may have been removed during the search. Then only the attempt
                    // marker is cleared.
                    if (_contexts.TryGetValue(contextId, out var info))
                        _contexts[contextId] = info with { FileEvidence = recovered };

                    // Let the next positive identity attempt this Context again.
                    _recoveryAttempted.Remove(contextId);

                    // Deliberately no recovery UI work here and no ApplyExternalContext.
                    _log.Write($"File continuity: Context {contextId:D} actively recovered and persisted.");
                });
            }
        });
    }

    /// <summary>
    /// Evaluated on every access from the current license state, so an entitlement change takes
    /// effect on the next pass.
    /// </summary>
    private bool ContextFollowingEnabled => _licenseStateProvider.Current.HasEntitlement(LicenseEntitlement.ContextFollowing);

    /// Acquires durable evidence only for the already-trusted external path.
    /// A failed acquisition never enters persistence or releases note content.
    private FileIdentitySnapshot? TryAcquireFileObservation(ExternalWindowSnapshot window)
    {
        // An untrusted or missing path yields no observation, so resolution proceeds without file
        // evidence.
        if (!window.HasTrustedFilePath)
            return null;

        try
        {
            return _fileIdentityAcquisition.Acquire(window.ResolvedFilePath!);
        }
        catch (Exception exception)
        {
            _log.Write("Trusted file evidence acquisition failed unexpectedly.", exception);
            // After an unexpected exception it returns a snapshot marked failed instead of null,
            // so the resolver sees a failed acquisition rather than missing evidence.
            return FailedFileObservation(window.ResolvedFilePath!, "Unexpected file evidence acquisition failure.");
        }
    }

    /// <summary>
    /// Produces the base resolution plus the final one after overrides. A live temporary session
    /// resolution takes precedence over remembered choices, and only a conditional session result
    /// creates a temporary-undo commit request.
    /// </summary>
    private ResolvedWindowTarget ResolveExternalTarget(ExternalWindowSnapshot window, string source)
    {
        var observation = TryAcquireFileObservation(window);
        // Materialised once, so resolution, session application and any commit request all see the
        // same candidate set.
        var candidates = RuntimeCandidates().ToArray();
        var baseResolution = RuntimeContextResolver.Resolve(
            window.ToCandidate(),
            observation,
            candidates);
        var resolution = baseResolution;
        ContextRecoveryCommitRequest? recoveryCommit = null;
        var sessionApplied = false;
        // A null liveness skips both the superseded-target cleanup and the session lookup, leaving
        // only remembered choices as overrides.
        var liveness = _livenessProbe.ResolveProcessInstance(window.ProcessId);

        // Exact native-handle reuse is never target identity. A newly parsed
        // title may correct a process temporarily exposed as untitled, but it
        // must not make a previous process-local resolution visible in a
        // different tab/document that happens to reuse the same HWND.
        if (liveness is not null)
        {
            LogPruned(_temporaryResolutions.InvalidateSupersededLegacyTargets(
                liveness,
                window.NativeHandle,
                window.NormalizedWindowTitle));
        }

        // The lookup uses the process instance, native handle, window candidate and file
        // observation together.
        if (liveness is not null
            && _temporaryResolutions.TryGet(liveness, window.NativeHandle, window.ToCandidate(), observation, out var temporary))
        {
            if (ContextRecoveryPolicy.TryApplySessionResolution(
                baseResolution,
                temporary.Resolution,
                window.ToCandidate(),
                observation,
                candidates,
                out var temporaryResolution))
            {
                // Records the time of this successful reuse for the handle.
                _temporaryResolutions.MarkVerified(temporary.Key, window.NativeHandle, DateTimeOffset.UtcNow);
                resolution = temporaryResolution;
                sessionApplied = true;
                // Only a conditional result creates a commit request. It gets a fresh id, session
                // scope and the base kind and candidates, so the temporary choice can be undone or
                // committed later.
                if (temporaryResolution.Kind == RuntimeContextResolutionKind.ConditionallyResolved)
                {
                    recoveryCommit = new ContextRecoveryCommitRequest(
                        Guid.NewGuid(),
                        ContextRecoveryCommitKind.TemporaryUndo,
                        ContextRecoverySelectionScope.Session,
                        window.ToCandidate(),
                        observation,
                        baseResolution.Kind,
                        candidates,
                        temporary.Resolution.ContextId,
                        temporary.Resolution.ConditionalReplacementConfirmed,
                        baseResolution.RecoveryCandidateContextIds);
                }
            }
            else
            {
                // A stored session entry whose identity no longer applies is invalidated, so it is
                // not offered again.
                LogPruned(_temporaryResolutions.InvalidateChangedIdentity(temporary.Key, observation));
            }
        }

        if (!sessionApplied)
        {
            // Remembered choices are considered only when no session resolution applied. Every
            // Context with a remembered record contributes one mapping.
            resolution = ContextRecoveryPolicy.ApplyRememberedChoice(
            baseResolution,
            observation,
            _contexts.Values
                .Where(context => context.Remembered is not null)
                .Select(context => new RememberedContextMapping(context.Context.Id, context.Remembered!.Evidence)));
        }

        WriteResolutionDiagnostic(window, resolution, source);
        // Both results are returned because callers use the base result for link health and
        // recovery interactivity, and the final result for activation.
        return new ResolvedWindowTarget(observation, resolution, baseResolution, recoveryCommit);
    }

    /// <summary>
    /// A lazy sequence that rebuilds candidates from the current _contexts each time it is
    /// enumerated.
    /// </summary>
    private IEnumerable<RuntimeContextCandidate> RuntimeCandidates() =>
        _contexts.Values.Select(context => new RuntimeContextCandidate(
            context.Context.Id,
            context.Matchers,
            context.FileEvidence));

    /// <summary>
    /// Builds an observation in which every identity field is failed or unavailable and carries the
    /// same detail text. The only present value is the path, and only when it is not blank. The
    /// timestamp is the current UTC time.
    /// </summary>
    private static FileIdentitySnapshot FailedFileObservation(string path, string detail)
    {
        return new FileIdentitySnapshot(
            new FileLocatorEvidence(
                FileEvidence<string>.Failed(detail),
                FileEvidence<string>.Failed(detail),
                FileEvidence<ulong>.Failed(detail),
                FileEvidence<NativeFileId>.Failed(detail)),
            new FileRecognitionMetadata(
                FileEvidence<string>.Unavailable(detail),
                FileEvidence<long>.Unavailable(detail),
                FileEvidence<DateTimeOffset>.Unavailable(detail)),
            new FileAcquisitionMetadata(
                string.IsNullOrWhiteSpace(path) ? FileEvidence<string>.Unavailable(detail) : FileEvidence<string>.Present(path),
                FileEvidence<FileExistenceState>.Failed(detail),
                FileEvidence<string>.Unavailable(detail),
                FileEvidence<FileLocationKind>.Unavailable(detail),
                new FileSystemCapabilities(
                    FileCapabilityState.Failed,
                    FileCapabilityState.Failed,
                    FileCapabilityState.Failed,
                    FileCapabilityState.Unsupported,
                    FileCapabilityState.Failed),
                DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Chooses the prompt text shown when an attachment attempt is refused for a given resolution
    /// kind. Kinds that are not listed get a generic refusal.
    /// </summary>
    private void ReportResolutionRefusal(RuntimeContextResolutionResult resolution)
    {
        var message = resolution.Kind switch
        {
            RuntimeContextResolutionKind.MultipleCurrentContexts or RuntimeContextResolutionKind.AmbiguousMatch =>
                AmbiguousAttachmentMessage,
            RuntimeContextResolutionKind.ConflictingEvidence =>
                "This file may have changed during a save. ClingNote did not attach because confirmation is required.",
            RuntimeContextResolutionKind.IdentityConflict =>
                "Saved file identity evidence conflicts with the current file. ClingNote did not attach or guess.",
            RuntimeContextResolutionKind.TemporarilyUnavailableNoEvidenceMatch =>
                "The file location is not currently available. ClingNote did not attach; try again when it is reachable.",
            RuntimeContextResolutionKind.UnsupportedLocation =>
                "This file location does not expose enough identity evidence for a safe attachment.",
            RuntimeContextResolutionKind.EvaluationFailed =>
                "File identity could not be checked safely. ClingNote did not attach.",
            _ => "ClingNote could not identify this file safely and did not attach the note."
        };
        _prompt.ShowMessage(message);
    }

    /// <summary>
    /// Describes an unattached target for the home view. It is a File target when the window has a
    /// trusted path and a RuntimeProcess target otherwise.
    /// </summary>
    private static DetectedTargetDescriptor BuildDetectedTargetDescriptor(
        ExternalWindowSnapshot window,
        RuntimeContextResolutionResult resolution)
    {
        var hasFile = window.HasTrustedFilePath;
        // Example: a trusted path such as C:\Docs\plan.txt gives the title plan.txt and the folder
        // C:\Docs. Without a trusted path the visible window title is used and the folder is null.
        var title = hasFile ? Path.GetFileName(window.ResolvedFilePath) : window.VisibleWindowTitle;
        // A blank title falls back to the process executable name.
        if (string.IsNullOrWhiteSpace(title))
            title = window.ProcessExecutableName;
        var containingFolder = hasFile ? Path.GetDirectoryName(window.ResolvedFilePath) : null;
        return new DetectedTargetDescriptor(
            title,
            window.ProcessExecutableName,
            string.IsNullOrWhiteSpace(containingFolder) ? null : containingFolder,
            hasFile ? DetectedTargetType.File : DetectedTargetType.RuntimeProcess,
            resolution.MayCreateNewContext);
    }

    /// <summary>
    /// Returns a heading and an explanation for non-activating kinds. ApplyExternalContext passes
    /// them to the home view as reason and attention. Kinds that are not listed, such as successful
    /// resolutions, return (null, null).
    /// </summary>
    private static (string? Title, string? Message) ResolutionStatus(RuntimeContextResolutionResult resolution) =>
        resolution.Kind switch
        {
            RuntimeContextResolutionKind.MultipleCurrentContexts or RuntimeContextResolutionKind.AmbiguousMatch =>
                ("Current work is ambiguous", AmbiguousCurrentWorkMessage),
            RuntimeContextResolutionKind.IdentityConflict =>
                ("Current file identity conflicts", "Saved identity evidence conflicts with this file. ClingNote did not guess."),
            RuntimeContextResolutionKind.ConflictingEvidence =>
                ("Current file needs confirmation", "This file may have changed during a save. Automatic activation is paused."),
            RuntimeContextResolutionKind.TemporarilyUnavailableNoEvidenceMatch =>
                ("Current file unavailable", "File identity cannot be checked until the location is available."),
            RuntimeContextResolutionKind.UnsupportedLocation =>
                ("Current file unsupported", "This location does not expose enough identity evidence for automatic matching."),
            RuntimeContextResolutionKind.EvaluationFailed =>
                ("Current file unavailable", "File identity acquisition failed. ClingNote did not fall back to a guess."),
            RuntimeContextResolutionKind.InsufficientEvidence =>
                ("No current work", "Available evidence is insufficient to identify a saved work Context."),
            RuntimeContextResolutionKind.NoMatchingContext =>
                ("No current work", "No saved work Context matches this file."),
            _ => (null, null)
        };

    private void WriteResolutionDiagnostic(
        ExternalWindowSnapshot window,
        RuntimeContextResolutionResult resolution,
        string source)
    {
        // The candidate ids are joined in "D" format with commas and no spaces.
        var candidates = string.Join(",", resolution.DiagnosticCandidateContextIds.Select(id => id.ToString("D")));
        // With no decisive policy, the supporting and conflicting lists log as empty brackets.
        var supporting = resolution.DecisivePolicy?.SupportingEvidence.Select(fact => fact.Field.ToString()) ?? Array.Empty<string>();
        var conflicting = resolution.DecisivePolicy?.ConflictingEvidence.Select(fact => fact.Field.ToString()) ?? Array.Empty<string>();
        _log.Write(
            "Runtime context resolution: " +
            $"source={source}; kind={resolution.Kind}; fileEvidence={window.HasTrustedFilePath}; " +
            $"pathSource={window.FilePathSource}; policy={resolution.DecisivePolicy?.Classification}; " +
            $"candidateSet={resolution.CandidateSet?.Classification}; " +
            $"candidateCount={resolution.DiagnosticCandidateContextIds.Length}; " +
            $"legacyFallback={resolution.UsedLegacyFallback}; accepted={resolution.CanActivate}; " +
            $"candidates=[{candidates}]; supporting=[{string.Join(",", supporting)}]; " +
            $"conflicting=[{string.Join(",", conflicting)}]; " +
            $"reason=\"{SanitizeDiagnostic(resolution.DiagnosticReason)}\"");
    }

    /// <summary>
    /// Handles an ambiguity found at persistence time. It writes a diagnostic tagged
    /// persistence-race and shows the ambiguity message via RunOnUi, so it can be called from a
    /// non-UI thread.
    /// </summary>
    private void ReportAmbiguousAttachment(AmbiguousContextMatchException exception)
    {
        WriteAmbiguityDiagnostic(exception.Candidate, exception.MatchingContextIds, "persistence-race");
        RunOnUi(() => _prompt.ShowMessage(AmbiguousAttachmentMessage));
    }
}
