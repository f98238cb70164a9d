/*
 * Handles the storage side of the coordinator: reading stored link evidence into per-context
 * state, building note view models, rebuilding the home lists and queuing saves. Stored links are
 * read by the three Resolve methods, which log and return null when the data is ambiguous or
 * malformed, so callers never have to choose between conflicting rows. View-model callbacks lead
 * back into ScheduleNoteSave, SchedulePlacementSave and ScheduleDisplaySave. Each of these
 * snapshots the data at once and queues a job on _saves under a per-note key, and FlushNoteAsync
 * drains those same three keys. The shared caches _contexts and _notes feed the diagnostics, the
 * home lists and the attention list.
 */
using System.Collections.Concurrent;
using NoteRoost.ViewModels;
using Roost.Core.Matching;
using Roost.Core.Models;
using Roost.Core.Persistence;
using Roost.Data.Services;
using Roost.Core.FileIdentity;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Only writes log lines and changes no state. For each cached context it takes the first
    /// required process-executable matcher and the first required normalized-title matcher, and
    /// skips contexts that lack either. Contexts with the same key are grouped, and each group of
    /// two or more produces one ambiguity line tagged "startup-scan".
    /// </summary>
    private void WriteDuplicateMatcherDiagnostics()
    {
        var duplicates = _contexts.Values
            .Select(context => new
            {
                Info = context,
                Process = context.Matchers.FirstOrDefault(matcher => matcher.IsRequired && matcher.Kind == MatcherKind.ProcessExecutable)?.Value,
                Title = context.Matchers.FirstOrDefault(matcher => matcher.IsRequired && matcher.Kind == MatcherKind.NormalizedWindowTitle)?.Value
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Process) && !string.IsNullOrWhiteSpace(item.Title))
            .GroupBy(
                item => new LegacyMatcherKey(item.Process!.ToUpperInvariant(), item.Title!),
                LegacyMatcherKeyComparer.Instance)
            .Where(group => group.Count() > 1);

        foreach (var duplicate in duplicates)
        {
            // The group carries only the normalized title, so that value fills both title
            // arguments of the candidate.
            WriteAmbiguityDiagnostic(
                new WindowContextCandidate(
                    duplicate.Key.ProcessExecutableName,
                    duplicate.Key.NormalizedWindowTitle,
                    duplicate.Key.NormalizedWindowTitle),
                duplicate.Select(item => item.Info.Context.Id).ToArray(),
                "startup-scan");
        }
    }

    /// <summary>
    /// Versioned file-evidence links take precedence. Exactly one is decoded, and more than one
    /// yields null with a log line. Only when there are none does it fall back to the ExternalPath
    /// of every link.
    /// </summary>
    private FileIdentitySnapshot? ResolveStoredFileEvidence(
        RoostContext context,
        IReadOnlyList<ExternalContextLink> links)
    {
        var codecLinks = links.Where(ExternalContextFileEvidenceCodec.IsFileEvidenceLink).ToArray();
        if (codecLinks.Length > 1)
        {
            _log.Write(
                $"Context {context.Id:D} has multiple versioned file-evidence links; none were selected.");
            return null;
        }

        // A decode failure goes through LogInvalid, which logs and returns null, so the caller
        // sees the same null as when no evidence exists.
        if (codecLinks.Length == 1)
        {
            return ExternalContextFileEvidenceCodec.TryDecode(
                codecLinks[0],
                out var evidence)
                ? evidence
                : LogInvalid();
        }

        // The set ignores case and holds full paths, so "C:\a\b.txt" and "c:\A\..\A\B.TXT"
        // collapse to one entry. Relative paths are dropped without a log line.
        var legacyPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in links.Select(link => link.ExternalPath))
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            try
            {
                if (Path.IsPathFullyQualified(path))
                {
                    legacyPaths.Add(Path.GetFullPath(path));
                }
            }
            catch (Exception exception)
                when (exception is ArgumentException or NotSupportedException
                    or PathTooLongException)
            {
                _log.Write(
                    $"Context {context.Id:D} has an invalid legacy external path; it was ignored.");
            }
        }

        var uniquePaths = legacyPaths.ToArray();
        // Both zero paths and several paths give null, but only the several-paths case is logged.
        if (uniquePaths.Length != 1)
        {
            if (uniquePaths.Length > 1)
            {
                _log.Write(
                    $"Context {context.Id:D} has multiple legacy external paths; none were selected.");
            }

            return null;
        }

        // Evidence is read from the single path; no link row is written here.
        var evidenceResult = _fileIdentityAcquisition.Acquire(uniquePaths[0]);
        _log.Write(
            $"Context {context.Id:D} uses read-only evidence acquired from one existing stored path; " +
            "the legacy row was not modified.");
        return evidenceResult;

        // This local function is shared by the decode path so that every malformed-evidence case
        // logs the same message.
        FileIdentitySnapshot? LogInvalid()
        {
            _log.Write(
                $"Context {context.Id:D} has malformed or unsupported versioned file evidence.");
            return null;
        }
    }

    /// <summary>
    /// Takes the first file-evidence link even when there are several, unlike
    /// ResolveStoredFileEvidence, which refuses that case. Returns null when there is no such link
    /// or when none of its three health fields is set.
    /// </summary>
    private static FileLinkHealthSnapshot? ResolveStoredFileLinkHealth(
        IReadOnlyList<ExternalContextLink> links)
    {
        var link = links.FirstOrDefault(
            ExternalContextFileEvidenceCodec.IsFileEvidenceLink);
        if (link is null)
        {
            return null;
        }

        var verified = link.LastVerifiedUtc;
        // A missing, empty or unparseable kind becomes null instead of throwing. Enum.TryParse
        // also accepts numeric text such as "2".
        var resolution = link.LastResolutionKind is { Length: > 0 } value
            && Enum.TryParse<RuntimeContextResolutionKind>(value, out var parsed)
            ? (RuntimeContextResolutionKind?)parsed
            : null;
        var reason = link.LastResolutionReason;
        // A snapshot is built as soon as any one field is present. For example, a link with only a
        // reason gives a snapshot with a null time and a null kind.
        return verified.HasValue || resolution.HasValue || reason is not null
            ? new FileLinkHealthSnapshot(verified, resolution, reason)
            : null;
    }

    /// <summary>
    /// At most one manual-resolution link may apply. Zero links give null silently, and two or more
    /// give null with a log line. A decode failure or null evidence gives a logged null.
    /// </summary>
    private RememberedContextState? ResolveRememberedContextState(
        RoostContext context,
        IReadOnlyList<ExternalContextLink> links)
    {
        var manualLinks = links
            .Where(ManualContextResolutionCodec.IsManualResolution)
            .ToArray();
        if (manualLinks.Length > 1)
        {
            _log.Write(
                $"Context {context.Id:D} has multiple remembered file choices; none were applied.");
            return null;
        }

        if (manualLinks.Length == 0)
        {
            return null;
        }

        return ManualContextResolutionCodec.TryDecode(manualLinks[0], out var evidence)
            && evidence is not null
            ? new RememberedContextState(
                CloneExternalLink(manualLinks[0]),
                evidence)
            : LogInvalid();

        RememberedContextState? LogInvalid()
        {
            _log.Write(
                $"Context {context.Id:D} has a malformed remembered file choice.");
            return null;
        }
    }

    /// <summary>
    /// Copies exactly these ten properties into a new instance. LastVerifiedUtc, LastResolutionKind
    /// and LastResolutionReason are not assigned, so the clone keeps whatever the type initializes
    /// them to.
    /// </summary>
    private static ExternalContextLink CloneExternalLink(ExternalContextLink link) =>
        new()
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
            UpdatedUtc = link.UpdatedUtc
        };

    /// <summary>
    /// Writes one log line for a set of contexts that match the same window. Ids missing from
    /// _contexts are reported with "unknown" fields instead of throwing.
    /// </summary>
    private void WriteAmbiguityDiagnostic(
        WindowContextCandidate candidate,
        IReadOnlyList<Guid> matchingContextIds,
        string source)
    {
        var membershipSummary = string.Join(", ", matchingContextIds.Select(id =>
        {
            if (!_contexts.TryGetValue(id, out var info))
            {
                return $"contextId={id:D} noteCount=unknown updatedUtc=unknown";
            }

            // Each id scans every loaded note, so the cost grows with notes times matching ids.
            var noteCount = _notes.Values.Count(note => note.ContextId == id);
            return $"contextId={id:D} noteCount={noteCount} " +
                $"updatedUtc={info.Context.UpdatedUtc:O}";
        }));

        // The process name passes through SanitizeDiagnostic, and the title goes through
        // DiagnosticPrivacyFormatter instead of being written raw.
        _log.Write(
            "Legacy context ambiguity: " +
            $"source={source}; " +
            $"process=\"{SanitizeDiagnostic(candidate.ProcessExecutableName)}\"; " +
            $"normalizedTitle={DiagnosticPrivacyFormatter.DescribeWindowTitle(candidate.NormalizedWindowTitle)}; " +
            $"matchingContexts={matchingContextIds.Count}; members=[{membershipSummary}]");
    }

    /// <summary>
    /// Keeps a value from breaking the log line or its quoted field. For example, a"b followed by a
    /// newline and c becomes a'b c.
    /// </summary>
    private static string SanitizeDiagnostic(string value) =>
        value.Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\'');

    /// <summary>
    /// Wires the view model's actions back to coordinator methods. A Title change rewrites matching
    /// reference blocks in the parent note and records an explicit edit; a Title or Text change
    /// records activity.
    /// </summary>
    private GeneralNoteViewModel CreateViewModel(RoostNote note, NoteWindowPlacement placement, NoteDisplaySettings displaySettings)
    {
        var viewModel = new GeneralNoteViewModel(
            note,
            placement,
            displaySettings,
            ScheduleNoteSave,
            SchedulePlacementSave,
            ScheduleDisplaySave,
            item => _windowManager.ApplyPresentation(item),
            OpenNoteAsync,
            CloseNoteAsync,
            DeleteNoteAsync,
            AttachToCurrentWindowAsync,
            DetachNoteAsync,
            ConvertToScreenPinnedAsync,
            ReturnToFloatingAsync,
            ArchiveNoteAsync,
            RestoreNoteAsync,
            MoveNoteToTrashAsync,
            DeleteNoteAsync,
            ToggleAutoShowAsync,
            OpenInWorkspaceAsync,
            MoveNoteToAnotherContextAsync,
            MoveNoteToGeneralAsync,
            (item, revealDestination) => SaveExternalFileAsync(item, revealDestination),
            (item, path) => SaveExternalFileAsAsync(item, path),
            item => ReloadExternalFileAsync(item),
            _log);
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(GeneralNoteViewModel.Title))
            {
                SynchronizeEmbeddedReferenceTitles(viewModel);
                Home.RecordExplicitNoteEdit(viewModel);
            }

            // A rename matches both checks, so it records an explicit edit and activity in that
            // order.
            if (args.PropertyName is nameof(GeneralNoteViewModel.Title)
                or nameof(GeneralNoteViewModel.Text))
            {
                Home.RecordNoteActivity(viewModel);
            }
        };
        return viewModel;
    }

    /// <summary>
    /// Does nothing unless the renamed note has a parent that is loaded and whose editor document
    /// is supported. It sets the title on every "subnoteReference" block whose payload points at
    /// the renamed note.
    /// </summary>
    private void SynchronizeEmbeddedReferenceTitles(GeneralNoteViewModel renamed)
    {
        if (renamed.LibraryParentNoteId is not { } parentId ||
            !_notes.TryGetValue(parentId, out var parent))
        {
            return;
        }

        var presentation = parent.LoadEditorDocument();
        if (!presentation.IsSupported || presentation.Document is null)
        {
            return;
        }

        var changed = false;
        foreach (var block in presentation.Document.Blocks.Where(block =>
                     block.Type == "subnoteReference" &&
                     block.Payload?.NoteId == renamed.Id))
        {
            // Blocks that already show the new title are skipped, so a rename to the same text
            // leaves changed false.
            if (block.Payload!.Title == renamed.Title)
            {
                continue;
            }

            block.Payload!.Title = renamed.Title;
            changed = true;
        }

        // The parent is written back only when at least one block actually changed, so an
        // unchanged parent gets no update call.
        if (changed)
        {
            parent.UpdateEditorDocument(
                presentation.Document,
                true,
                this,
                NoteTextHistoryUpdate.Clear);
        }
    }

    /// <summary>
    /// Does nothing when the note has no context or its context is not cached. Unlike the duplicate
    /// scan, it does not require IsRequired matchers. A missing process matcher becomes an empty
    /// string, and a missing title matcher falls back to the context's display name.
    /// </summary>
    private void ConfigureContext(GeneralNoteViewModel note)
    {
        if (note.ContextId is null || !_contexts.TryGetValue(note.ContextId.Value, out var info))
        {
            return;
        }

        var processName = info.Matchers.FirstOrDefault(item => item.Kind == MatcherKind.ProcessExecutable)?.Value ?? string.Empty;
        var windowTitle = info.Matchers.FirstOrDefault(item => item.Kind == MatcherKind.NormalizedWindowTitle)?.Value ?? info.Context.DisplayName;
        note.ConfigureContext(info.Context.Id, info.Context.DisplayName, processName, windowTitle);
    }

    /// <summary>
    /// Rebuilds every home list from _notes on each call, so one note can appear in several lists,
    /// such as the library and the floating list.
    /// </summary>
    private void RefreshHome()
    {
        Home.ReplaceLibrary(_notes.Values);

        var floating = _notes.Values
            .Where(note => note.IsActive && note.IsGeneral && note.IsFloating);
        Home.ReplaceNotes(floating);

        var screenPinned = _notes.Values
            .Where(note => note.IsActive && note.IsPinnedToDesktop);
        Home.ReplaceScreenPinnedNotes(screenPinned);

        // Attached groups cover active, attached, floating, non-embedded notes with a context.
        // Groups whose context is not cached are dropped, and each group lists its newest-updated
        // notes first.
        var attachedGroups = _notes.Values
            .Where(note => note.IsActive && note.IsAttached && note.IsFloating && note.ContextId is not null && !note.IsEmbeddedNote)
            .GroupBy(note => note.ContextId!.Value)
            .Where(group => _contexts.ContainsKey(group.Key))
            .Select(group =>
            {
                var context = _contexts[group.Key];
                // First throws if a cached context with attached notes has no process-executable
                // matcher.
                var processName = context.Matchers.First(item => item.Kind == MatcherKind.ProcessExecutable).Value;
                var displayName = context.Context.DisplayName;
                return new AttachedContextViewModel(group.Key, context.Context.DisplayName, processName, displayName, group.OrderByDescending(note => note.Model.UpdatedUtc));
            });
        Home.ReplaceAttachedContexts(attachedGroups);
        // The attention list is recomputed on every home refresh.
        RefreshFileLinksAttention();
    }

    /// <summary>
    /// Lists contexts that FileLinkAttentionPolicy flags, always passing isActive as true. Items
    /// are sorted by display name with culture-aware, case-insensitive ordering and carry the
    /// stored path and last verified time.
    /// </summary>
    private void RefreshFileLinksAttention()
    {
        var items = _contexts.Values
            .Where(info => FileLinkAttentionPolicy.NeedsAttention(
                info.Context.Kind,
                info.FileEvidence is not null,
                info.Health?.LastResolutionKind,
                isActive: true))
            .OrderBy(
                info => info.Context.DisplayName,
                StringComparer.CurrentCultureIgnoreCase)
            .Select(info => new FileLinkAttentionItem(
                info.Context.Id,
                info.Context.DisplayName,
                StoredFileLinkPath(info),
                info.Health?.LastVerifiedUtc))
            .ToArray();
        Home.UpdateFileLinksNeedingAttention(items);
    }

    /// <summary>
    /// Returns a path only when the evidence exists and its NormalizedPath yields a value;
    /// otherwise returns null.
    /// </summary>
    private static string? StoredFileLinkPath(ContextInfo info) =>
        info.FileEvidence?.Identity.NormalizedPath.TryGetValue(out var path) == true
            ? path
            : null;

    /// <summary>Locate &amp; Relink from a recovery offer: the same explicit relink as <see cref="RelinkFileLinkAsync"/>.</summary>
    public Task<FileLinkRelinkResult> TryLocateAndRelinkAsync(
        Guid contextId,
        string selectedPath) =>
        RelinkFileLinkAsync(contextId, selectedPath);

    /// <summary>
    /// The snapshot is taken on the calling thread, so later edits do not change this job. Inside
    /// the job the order is: write recovery, update the note, commit, clear recovery, then report
    /// on the UI thread. A throw before the clear leaves the recovery entry in place.
    /// </summary>
    private void ScheduleNoteSave(GeneralNoteViewModel note)
    {
        var snapshot = note.SnapshotNote();
        _saves.Schedule(NoteKey(note.Id), async cancellationToken =>
        {
            // Recovery journal first: a crash mid-save leaves an unsaved copy that start-up offers back.
            await _workspacePersistence.WriteRecoveryAsync(snapshot, cancellationToken).ConfigureAwait(false);
            await using (var session = await _store.OpenSessionAsync(writable: true, cancellationToken).ConfigureAwait(false))
            {
                var current = await session.Notes.GetAsync(snapshot.Id, cancellationToken).ConfigureAwait(false);
                // A version row is considered only when the stored note differs from the snapshot
                // in format, text or formatted content.
                if (current is not null &&
                    (current.ContentFormat != snapshot.ContentFormat ||
                     current.Text != snapshot.Text ||
                     current.FormattedContent != snapshot.FormattedContent))
                {
                    var latest = (await session.NoteVersions.ListForNoteAsync(snapshot.Id, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
                    // The first listed version serves as the latest. For example, with a version
                    // at 9:45, a save at 10:00 adds none because 9:45 is not before 9:30, while a
                    // save at 10:20 adds one because 9:45 is before 9:50.
                    if (latest is null || latest.CreatedUtc < DateTimeOffset.UtcNow.AddMinutes(-30))
                    {
                        await session.NoteVersions.AddAsync(new NoteVersion
                        {
                            NoteId = current.Id,
                            CreatedUtc = DateTimeOffset.UtcNow,
                            Reason = NoteVersionReason.BeforeEditingSession,
                            Label = "Before editing session",
                            ContentFormat = current.ContentFormat,
                            TextProjection = current.Text,
                            FormattedContent = current.FormattedContent
                        }, cancellationToken).ConfigureAwait(false);
                        // Trimming uses a limit of 50 and runs only after a version is added.
                        await session.NoteVersions.TrimAsync(snapshot.Id, 50, cancellationToken).ConfigureAwait(false);
                    }
                }

                await session.Notes.UpdateAsync(snapshot, cancellationToken).ConfigureAwait(false);
                await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Recovery is cleared only after the commit returns, so a failed save keeps its
            // recovery copy.
            await _workspacePersistence.ClearRecoveryAsync(snapshot.Id, cancellationToken).ConfigureAwait(false);
            RunOnUi(() =>
            {
                Home.ResolvePendingRecoveryNote(snapshot.Id);
                note.ReportSaveSuccess();
            });
        });
        // The edited-note presentation refreshes immediately, without waiting for the queued save.
        Home.RefreshEditedNotePresentation(note);
    }

    /// <summary>
    /// Uses its own placement key, so placement jobs are queued apart from content saves for the
    /// same note.
    /// </summary>
    private void SchedulePlacementSave(GeneralNoteViewModel note)
    {
        var snapshot = note.SnapshotPlacement();
        _saves.Schedule(PlacementKey(note.Id), async cancellationToken =>
        {
            await using var session = await _store.OpenSessionAsync(false, cancellationToken).ConfigureAwait(false);
            await session.Placements.UpsertAsync(snapshot, cancellationToken).ConfigureAwait(false);
            RunOnUi(note.ReportSaveSuccess);
        });
    }

    /// <summary>
    /// RefreshHome runs at once after the job is queued, not when the save finishes.
    /// </summary>
    private void ScheduleDisplaySave(GeneralNoteViewModel note)
    {
        var snapshot = note.SnapshotDisplaySettings();
        _saves.Schedule(DisplayKey(note.Id), async cancellationToken =>
        {
            await using var session = await _store.OpenSessionAsync(false, cancellationToken).ConfigureAwait(false);
            await session.DisplaySettings.UpsertAsync(snapshot, cancellationToken).ConfigureAwait(false);
            RunOnUi(note.ReportSaveSuccess);
        });
        RefreshHome();
    }

    /// <summary>
    /// Flushes the note, placement and display keys one after another. ConfigureAwait(true) resumes
    /// on the captured context between the flushes.
    /// </summary>
    private async Task FlushNoteAsync(Guid noteId)
    {
        await _saves.FlushAsync(NoteKey(noteId)).ConfigureAwait(true);
        await _saves.FlushAsync(PlacementKey(noteId)).ConfigureAwait(true);
        await _saves.FlushAsync(DisplayKey(noteId)).ConfigureAwait(true);
    }

    /// <summary>
    /// The cache entry is removed only when the store no longer returns the context.
    /// </summary>
    private async Task RemoveContextCacheIfGoneAsync(Guid contextId)
    {
        await using var session = await _store.OpenSessionAsync(false).ConfigureAwait(true);
        if (await session.Contexts.GetAsync(contextId).ConfigureAwait(true) is null)
        {
            _contexts.Remove(contextId);
            // A session resolution must not keep pointing a window at a Context that no longer exists.
            foreach (var entry in _temporaryResolutions.Entries
                         .Where(entry => entry.Resolution.ContextId == contextId)
                         .ToArray())
            {
                if (_temporaryResolutions.ClearTarget(entry.Key) is { } removed)
                {
                    LogPruned([removed]);
                }
            }
        }
    }

    /// <summary>
    /// Logs the key and exception, then sets a status message on the UI thread. A note is marked as
    /// failed only when the key parses to a note id that is still loaded; other keys change only
    /// the status.
    /// </summary>
    private void OnSaveFailed(object? sender, SaveFailedEventArgs args)
    {
        _log.Write($"A pending ClingNote save failed for '{args.Key}'.", args.Exception);
        RunOnUi(() =>
        {
            Home.StatusMessage = "Some changes are waiting to be saved. ClingNote will retry before closing.";
            if (TryParseNoteId(args.Key, out var noteId) &&
                _notes.TryGetValue(noteId, out var note))
            {
                note.ReportSaveFailure();
            }
        });
    }
}
