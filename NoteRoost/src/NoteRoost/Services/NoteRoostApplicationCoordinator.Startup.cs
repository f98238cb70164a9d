/*
 * Loads the persisted store into the in-memory `_contexts` and `_notes` maps at startup, then
 * restores the Home view, handles recovery, starts foreground tracking and reopens desktop-pinned
 * notes. The other methods create notes from scratch, from a linked Markdown file or from an
 * imported text file, and save or reload file-backed notes. Every creation path runs in the same
 * order: build the model, placement and display settings, write all three in one store session and
 * commit, then create the view model, add it to `_notes`, refresh Home and show it. Because the
 * commit comes first, a failed write leaves `_notes` unchanged.
 */
using System.Collections.Concurrent;
using Roost.Core.FileIdentity;
using Roost.Core.Persistence;
using Roost.Data.Services;
using Roost.Windows.WindowTracking;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using System.IO.Compression;
using System.Text.Json;
using Roost.Core.Models;
using Rect = System.Windows.Rect;
using Brush = System.Windows.Media.Brush;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Windows.Media.Color;
using BrushConverter = System.Windows.Media.BrushConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using DataFormats = System.Windows.DataFormats;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Must finish before other members rely on `_contexts` or `_notes`. Contexts are loaded before
    /// notes, so `_contexts` is complete by the time `ConfigureContext` runs for each note view
    /// model.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _store.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // One session serves every read in this method. `await using` keeps it open until the
        // method ends, which includes the UI restore and recovery steps below.
        await using var session = await _store.OpenSessionAsync(false, cancellationToken).ConfigureAwait(false);
        var contexts = await session.Contexts.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var context in contexts)
        {
            var matchers = await session.Matchers.ListForContextAsync(context.Id, cancellationToken).ConfigureAwait(false);
            var externalLinks = await session.ExternalLinks.ListForContextAsync(context.Id, cancellationToken).ConfigureAwait(false);
            // Evidence, remembered state and health all come from the same external-link list.
            // They are stored together under the context id, so a repeated id overwrites the
            // earlier entry instead of adding a duplicate.
            var evidence = ResolveStoredFileEvidence(context, externalLinks);
            var rememberedState = ResolveRememberedContextState(context, externalLinks);
            var health = ResolveStoredFileLinkHealth(externalLinks);
            _contexts[context.Id] = new ContextInfo(context, matchers, evidence, rememberedState) { Health = health };
        }

        var notes = await session.Notes.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var note in notes)
        {
            // A note with no stored placement or display row still gets a view model with
            // defaults. Those defaults are not written back to the store here.
            var placement = await session.Placements.GetForNoteAsync(note.Id, cancellationToken).ConfigureAwait(false)
                ?? new NoteWindowPlacement { NoteId = note.Id };
            var displaySettings = await session.DisplaySettings.GetForNoteAsync(note.Id, cancellationToken).ConfigureAwait(false)
                ?? NoteDisplaySettings.ForNote(note);
            var viewModel = CreateViewModel(note, placement, displaySettings);
            ConfigureContext(viewModel);
            _notes[note.Id] = viewModel;
        }

        // Collects notes with more than one parent relation so they can be reported instead of
        // changed.
        var multipleOwnerNotes = new List<(Guid NoteId, int OwnerCount)>();
        foreach (var note in _notes.Values)
        {
            var parents = await session.NoteRelations.ListParentsAsync(note.Id, cancellationToken).ConfigureAwait(false);
            // Only the first parent is used, or null when there is none. For example, a note with
            // parents A and B gets A as its library parent (in whatever order `ListParentsAsync`
            // returns them) and is logged with owners=2.
            note.ConfigureLibraryParent(parents.FirstOrDefault()?.ParentNoteId);
            if (parents.Count > 1)
                multipleOwnerNotes.Add((note.Id, parents.Count));
        }

        if (multipleOwnerNotes.Count > 0)
        {
            // Only logs. The relations stay in the store as they are.
            _log.Write("Embedded Note ownership reconciliation required: " + string.Join(", ", multipleOwnerNotes.Select(item =>
                $"noteId={item.NoteId:D} owners={item.OwnerCount}")) + ". Existing relationships were preserved; no automatic repair was attempted.");
        }

        // Workspace state is read under the key "default". When it is absent, a fresh
        // `WorkspaceState` is used and also kept in `_persistedWorkspaceState`.
        var workspaceState = await session.WorkspaceState.GetAsync("default", cancellationToken).ConfigureAwait(false)
            ?? new WorkspaceState();
        _persistedWorkspaceState = workspaceState;
        var lastUsedNotes = await session.LastUsedNotes.ListAsync(cancellationToken).ConfigureAwait(false);
        var databaseRecoveries = await session.NoteRecovery.ListAsync(cancellationToken).ConfigureAwait(false);
        var fileRecoveries = await _workspacePersistence.ListFileRecoveryAsync(cancellationToken).ConfigureAwait(false);
        // Merges database and file recovery records and keeps only the newest per note, then sorts
        // newest first. For example, a database record for note N at 10:00 and a file record at
        // 10:05 leave just the file record. On an exact tie the database record wins, because LINQ
        // ordering is stable and those records come first in the concatenation.
        var recoveries = databaseRecoveries.Concat(fileRecoveries)
            .GroupBy(recovery => recovery.NoteId)
            .Select(group => group.OrderByDescending(recovery => recovery.UpdatedUtc).First())
            .OrderByDescending(recovery => recovery.UpdatedUtc)
            .ToArray();

        WriteDuplicateMatcherDiagnostics();
        // The earlier awaits used `ConfigureAwait(false)`, so this code may be on a pool thread,
        // and Home work is sent to the UI thread. `RefreshHome` runs first so the restore calls
        // see the loaded notes, and `BeginStartupRouting` runs last, after all restored state is
        // in place.
        RunOnUi(() =>
        {
            RefreshHome();
            if (multipleOwnerNotes.Count > 0)
                Home.StatusMessage = $"{multipleOwnerNotes.Count} Embedded Note ownership conflict(s) require reconciliation.";
            Home.SeedLastUsedPreferences(lastUsedNotes);
            Home.RestoreWorkspaceSession(_notes.Values, workspaceState);
            Home.RestoreShellLayout(workspaceState);
            Home.ConfigureAutomaticBackups(
                workspaceState,
                SetAutomaticBackupsEnabledAsync);
            Home.RestoreLastVisibleLibraryPage(workspaceState.LastVisibleLibraryPage);
            Home.BeginStartupRouting();
        });

        // Recovery is handled after Home is restored and before foreground tracking starts.
        await HandleRecoveryAsync(recoveries, cancellationToken).ConfigureAwait(false);

        // Tracking is optional. The diagnostics event is hooked only when the tracker also
        // implements that interface, and both handlers are attached before `Start` so that early
        // events are delivered.
        if (_foregroundTracker is not null)
        {
            if (_foregroundTracker is Roost.Windows.WindowTracking.IForegroundTrackingDiagnostics foregroundTrackingDiagnostics)
            {
                foregroundTrackingDiagnostics.ForegroundSignalObserved += OnForegroundSignalObserved;
            }
            _foregroundTracker.ExternalForegroundChanged += OnExternalForegroundChanged;
            try
            {
                // A failed start is logged and the user is told; startup still continues.
                _foregroundTracker.Start();
            }
            catch (Exception trackingException)
            {
                _log.Write("Foreground-window tracking could not be started.", trackingException);
                RunOnUi(() => _prompt.ShowMessage(
                    "Attached notes cannot follow windows right now. General notes are still available."));
            }
        }

        RunOnUi(() =>
        {
            // Reopens only notes that are active, pinned to the desktop and were open when last
            // saved. This runs after tracking has been set up.
            foreach (var note in _notes.Values.Where(note => note.IsActive && note.IsPinnedToDesktop && note.WasOpen))
                _windowManager.Open(note);
        });

        // Opportunistic best-effort lease refresh in the background; it must not delay startup.
        if (_licenseStateMutator is not null)
        {
            // Fire-and-forget: every exception is caught inside the task, so none goes unobserved.
            // It uses the default token, so cancelling startup does not cancel the refresh.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _licenseStateMutator.TryRefreshLeaseIfNeededAsync(default).ConfigureAwait(false);
                }
                catch (Exception refreshException)
                {
                    _log.Write("Opportunistic Pro lease refresh failed unexpectedly.", refreshException);
                }
            });
        }
    }

    /// <summary>
    /// `ConfigureAwait(true)` keeps continuations on the caller's context, which the `Home` and
    /// window-manager calls need. Any failure, including a store error, goes to
    /// `ReportOperationFailure` instead of being thrown.
    /// </summary>
    public async Task CreateGeneralNoteAsync()
    {
        try
        {
            var model = new RoostNote { CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow };
            // Saved as not open. Only the separate-window branch below marks the note open.
            var placement = new NoteWindowPlacement { NoteId = model.Id, WasOpen = false };
            var displaySettings = NoteDisplaySettings.ForNote(model);
            await using var session = await _store.OpenSessionAsync().ConfigureAwait(true);
            await session.Notes.AddAsync(model).ConfigureAwait(true);
            await session.Placements.UpsertAsync(placement).ConfigureAwait(true);
            await session.DisplaySettings.UpsertAsync(displaySettings).ConfigureAwait(true);
            await session.CommitAsync().ConfigureAwait(true);
            var viewModel = CreateViewModel(model, placement, displaySettings);
            _notes[model.Id] = viewModel;
            RefreshHome();
            Home.RecordGeneralNoteUsed(viewModel);
            // When the workspace is visible and split, the note opens there. Otherwise it is
            // marked open, flushed, and then given its own window.
            if (Home.IsWorkspaceVisible && Home.Workspace.HasSplit)
            {
                await OpenInWorkspaceAsync(viewModel).ConfigureAwait(true);
            }
            else
            {
                viewModel.SetOpenState(true);
                await FlushNoteAsync(viewModel.Id).ConfigureAwait(true);
                _windowManager.Open(viewModel);
            }
        }
        catch (Exception exception)
        {
            ReportOperationFailure("A new note could not be saved.", exception);
        }
    }

    /// <summary>
    /// A Markdown file opened this way stays linked: the note keeps the file's path and fingerprint
    /// for later saves and reloads.
    /// </summary>
    public async Task OpenMarkdownFileAsync(string path)
    {
        string normalized;
        try
        {
            // An invalid path is reported to the user and stops the method before anything is
            // read.
            normalized = ExternalMarkdownFileService.NormalizePath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or PathTooLongException or NotSupportedException)
        {
            _prompt.ShowMessage("That Markdown file path is not valid.");
            return;
        }

        // If an active note is already linked to the same file (compared with `PathsEqual`), that
        // note is shown instead of a duplicate being created.
        var existing = _notes.Values.FirstOrDefault(note =>
            note.IsActive && note.ExternalFilePath is { } open &&
            ExternalMarkdownFileService.PathsEqual(open, normalized));
        if (existing is not null)
        {
            await OpenInWorkspaceAsync(existing).ConfigureAwait(true);
            return;
        }

        // A Missing outcome gives a plain message. A Failed outcome is wrapped in an `IOException`
        // carrying the read's message, or "Unknown error" when there is none. Any other outcome
        // continues.
        var read = await ExternalMarkdownFileService.TryReadAsync(normalized).ConfigureAwait(true);
        if (read.Outcome == ExternalFileReadOutcome.Missing)
        {
            _prompt.ShowMessage("The file could not be found:\n" + normalized);
            return;
        }
        if (read.Outcome == ExternalFileReadOutcome.Failed)
        {
            ReportOperationFailure("The Markdown file could not be opened.", new IOException(read.ErrorMessage ?? "Unknown error"));
            return;
        }

        try
        {
            // The parsed document is stored twice: as plain text in `Text` and in serialized
            // rich-text form. The fingerprint from the read is kept with the path.
            var document = MarkdownDocumentCodec.Parse(read.Content ?? string.Empty);
            var rawTitle = Path.GetFileNameWithoutExtension(normalized);
            var model = new RoostNote
            {
                Title = string.IsNullOrWhiteSpace(rawTitle) ? "Untitled" : rawTitle,
                Text = RichTextDocumentCodec.ToPlainText(document),
                ContentFormat = NoteContentFormat.RoostRichText,
                FormattedContent = RichTextDocumentCodec.Serialize(document),
                NoteFormat = NoteFormatMode.Markdown,
                ExternalFilePath = normalized,
                ExternalFileFingerprint = read.Fingerprint,
                CreatedUtc = DateTimeOffset.UtcNow,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            var placement = new NoteWindowPlacement { NoteId = model.Id, WasOpen = false };
            var displaySettings = NoteDisplaySettings.ForNote(model);
            await using var session = await _store.OpenSessionAsync().ConfigureAwait(true);
            await session.Notes.AddAsync(model).ConfigureAwait(true);
            await session.Placements.UpsertAsync(placement).ConfigureAwait(true);
            await session.DisplaySettings.UpsertAsync(displaySettings).ConfigureAwait(true);
            await session.CommitAsync().ConfigureAwait(true);
            var viewModel = CreateViewModel(model, placement, displaySettings);
            _notes[model.Id] = viewModel;
            RefreshHome();
            Home.RecordGeneralNoteUsed(viewModel);
            // Unlike a new general note, a linked file always opens in the workspace.
            await OpenInWorkspaceAsync(viewModel).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            ReportOperationFailure("The Markdown file could not be opened.", exception);
        }
    }

    /// <summary>
    /// Supported Markdown paths are opened as linked files. Paths outside the plain-text import
    /// list go straight to import, which either accepts them as Markdown imports or explains that
    /// they are unsupported.
    /// </summary>
    public async Task HandleFileActivationAsync(string path)
    {
        if (ExternalMarkdownFileService.IsSupportedMarkdownPath(path))
        {
            await OpenMarkdownFileAsync(path).ConfigureAwait(true);
            return;
        }

        if (!IsImportCapablePath(path))
        {
            await ImportFileAsNoteAsync(path).ConfigureAwait(true);
            return;
        }

        // Text and code files are imported only after the user confirms.
        if (_prompt.ConfirmImportUnsupportedDirectOpen(Path.GetFileName(path)))
        {
            await ImportFileAsNoteAsync(path).ConfigureAwait(true);
        }
    }

    /// <summary>True when <paramref name="path"/>'s extension is one of the plain-text
    /// formats that <see cref="ImportFileAsNoteAsync"/> accepts.</summary>
    private static bool IsImportCapablePath(string? path)
        => !string.IsNullOrEmpty(path) && ImportPlainTextExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Checks run in this order: path, extension, existence, size, read, then the large-import
    /// confirmation. The first check that fails shows a message and returns without saving
    /// anything.
    /// </summary>
    public async Task ImportFileAsNoteAsync(string path)
    {
        string normalized;
        try { normalized = ExternalMarkdownFileService.NormalizePath(path); }
        catch (Exception exception) when (exception is ArgumentException or PathTooLongException or NotSupportedException)
        {
            _prompt.ShowMessage("That file path is not valid.");
            return;
        }

        var extension = Path.GetExtension(normalized);
        // An extension found in both sets is treated as Markdown, because plain-text eligibility
        // requires not being Markdown.
        var isMarkdown = ImportMarkdownExtensions.Contains(extension);
        var isPlainTextEligible = !isMarkdown && ImportPlainTextExtensions.Contains(extension);
        if (!isMarkdown && !isPlainTextEligible)
        {
            _prompt.ShowMessage(string.IsNullOrEmpty(extension)
                ? "ClingNote can't import a file with no extension. Supported: Markdown and common text/code files."
                : $"ClingNote can't import \"{extension}\" files. Supported: Markdown and common text/code files.");
            return;
        }

        // Existence is checked first so a missing file gets a plain message. A file removed after
        // this point is caught by the size check or by the read's Missing outcome.
        if (!File.Exists(normalized))
        {
            _prompt.ShowMessage("The file could not be found:\n" + normalized);
            return;
        }

        long fileSizeBytes;
        try
        {
            // A file exactly at the limit passes; only a larger one is rejected. File-system and
            // access errors while reading the size are reported as an import failure.
            fileSizeBytes = new FileInfo(normalized).Length;
            if (fileSizeBytes > ImportFileSizeLimitBytes)
            {
                _prompt.ShowMessage("That file is too large to import as a note (over 16 MB).");
                return;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            ReportOperationFailure("The file could not be imported.", exception);
            return;
        }

        var read = await ExternalMarkdownFileService.TryReadAsync(normalized).ConfigureAwait(true);
        if (read.Outcome == ExternalFileReadOutcome.Missing)
        {
            _prompt.ShowMessage("The file could not be found:\n" + normalized);
            return;
        }
        if (read.Outcome == ExternalFileReadOutcome.Failed)
        {
            ReportOperationFailure("The file could not be imported.", new IOException(read.ErrorMessage ?? "Unknown error"));
            return;
        }

        var content = read.Content ?? string.Empty;
        var lineCount = CountLines(content);
        // Either threshold alone makes the import large, so a small file with many short lines
        // still asks for confirmation. Declining returns without saving.
        var isLargeImport = lineCount >= LargeImportLineCountThreshold || fileSizeBytes >= LargeImportFileSizeBytesThreshold;
        if (isLargeImport && !_prompt.ConfirmLargeImport(Path.GetFileName(normalized), fileSizeBytes, lineCount))
            return;
        // The preparing window exists only for large imports. `using` disposes it on every exit,
        // including exceptions and the timeout below, and a null value is allowed and does
        // nothing.
        using var preparingWindow = isLargeImport
            ? await _prompt.ShowPreparingNoteAsync().ConfigureAwait(true)
            : null;

        try
        {
            // Sanitizing can empty the title, in which case "Untitled" is used as in the Markdown
            // path.
            var sanitized = NoteTitleSanitizer.Sanitize(Path.GetFileNameWithoutExtension(normalized));
            var title = string.IsNullOrEmpty(sanitized) ? "Untitled" : sanitized;

            RoostNote model;
            if (isMarkdown)
            {
                // Same shape as OpenMarkdownFileAsync's note, but without an external file path.
                var document = MarkdownDocumentCodec.Parse(content);
                model = new RoostNote
                {
                    Title = title,
                    Text = RichTextDocumentCodec.ToPlainText(document),
                    ContentFormat = NoteContentFormat.RoostRichText,
                    FormattedContent = RichTextDocumentCodec.Serialize(document),
                    NoteFormat = NoteFormatMode.Markdown,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
            }
            else
            {
                // Plain text import keeps the raw content and has no formatted payload.
                model = new RoostNote
                {
                    Title = title,
                    Text = content,
                    ContentFormat = NoteContentFormat.PlainText,
                    FormattedContent = null,
                    NoteFormat = NoteFormatMode.PlainText,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
            }

            var placement = new NoteWindowPlacement { NoteId = model.Id, WasOpen = false };
            var displaySettings = NoteDisplaySettings.ForNote(model);
            await using var session = await _store.OpenSessionAsync().ConfigureAwait(true);
            await session.Notes.AddAsync(model).ConfigureAwait(true);
            await session.Placements.UpsertAsync(placement).ConfigureAwait(true);
            await session.DisplaySettings.UpsertAsync(displaySettings).ConfigureAwait(true);
            await session.CommitAsync().ConfigureAwait(true);

            var viewModel = CreateViewModel(model, placement, displaySettings);
            _notes[model.Id] = viewModel;
            RefreshHome();
            Home.RecordGeneralNoteUsed(viewModel);
            // The readiness task is requested before `OpenInWorkspaceAsync`, so it is already
            // waiting when the note starts loading. `WhenAny` does not rethrow a faulted readiness
            // task, and after the timeout the method returns even if the note is not ready.
            var loadReady = isLargeImport ? Home.WaitForNoteVisuallyReadyAsync(model.Id) : null;
            await OpenInWorkspaceAsync(viewModel).ConfigureAwait(true);
            if (loadReady is not null)
                await Task.WhenAny(loadReady, Task.Delay(LargeImportVisualReadyTimeout)).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            ReportOperationFailure("The file could not be imported.", exception);
        }
    }

    /// <summary>Line count of <paramref name="content"/>, treating a final unterminated line as a
    /// line and <c>\r\n</c>/<c>\r</c>/<c>\n</c> all as valid separators. An empty string still
    /// counts as one line.</summary>
    private static int CountLines(string content)
    {
        // Examples: "a\r\nb" is 2 lines, because the '\r' before '\n' is skipped and the '\n'
        // counts. "a\n" is 2 lines, because a trailing separator adds an empty final line.
        // "a\rb\n" is 3 lines.
        if (content.Length == 0) return 1;
        var lines = 1;
        for (var i = 0; i < content.Length; i++)
        {
            var ch = content[i];
            if (ch == '\n')
                lines++;
            else if (ch == '\r')
            {
                // A lone '\r', including one at the very end, counts as a separator. A '\r'
                // followed by '\n' leaves the count to the '\n'.
                if (i + 1 >= content.Length || content[i + 1] != '\n')
                    lines++;
            }
        }
        return lines;
    }

    /// <summary>
    /// A note without a file fails without touching the disk. Any outcome other than Saved is
    /// returned as is, and the note is not marked synced.
    /// </summary>
    public async Task<ExternalFileSaveResult> SaveExternalFileAsync(GeneralNoteViewModel note, bool force = false)
    {
        if (!note.IsExternalFileBacked) return new ExternalFileSaveResult(ExternalFileSaveOutcome.Failed, null, "Not a file-backed note.");
        // Serialize the editor document, falling back to the note's plain text.
        var markdown = (note.LoadEditorDocument().Document ?? RichTextDocumentCodec.FromPlainText(note.Model.Text)).ToMarkdown();
        // With `force` the stored fingerprint is withheld and null is passed. Otherwise
        // `TrySaveAsync` receives the fingerprint recorded at the last read or save.
        var result = await ExternalMarkdownFileService.TrySaveAsync(note.Model.ExternalFilePath!, markdown, force ? null : note.Model.ExternalFileFingerprint).ConfigureAwait(true);
        if (result.Outcome == ExternalFileSaveOutcome.Saved)
        {
            // Stores the fingerprint of this write, so the next non-forced save is checked against
            // it.
            note.MarkExternalFileSynced(note.Model.ExternalFilePath!, result.Fingerprint);
        }
        return result;
    }

    /// <summary>
    /// There is no file-backed check here, so any note can be written to a new path.
    /// `NormalizePath` exceptions are not caught and reach the caller.
    /// </summary>
    public async Task<ExternalFileSaveResult> SaveExternalFileAsAsync(GeneralNoteViewModel note, string newPath)
    {
        var normalized = ExternalMarkdownFileService.NormalizePath(newPath);
        var document = note.LoadEditorDocument().Document ?? RichTextDocumentCodec.FromPlainText(note.Model.Text);
        var markdown = document.ToMarkdown();
        var result = await ExternalMarkdownFileService.TrySaveAsync(normalized, markdown, null).ConfigureAwait(true);
        if (result.Outcome == ExternalFileSaveOutcome.Saved)
        {
            // On success the note receives the new path and fingerprint.
            note.MarkExternalFileSynced(normalized, result.Fingerprint);
        }
        return result;
    }

    public async Task<bool> ReloadExternalFileAsync(GeneralNoteViewModel note)
    {
        if (!note.IsExternalFileBacked) return false;
        var result = await ExternalMarkdownFileService.TryReadAsync(note.Model.ExternalFilePath!).ConfigureAwait(true);
        // Missing and every other non-Loaded outcome show a message and return false without
        // changing the note.
        if (result.Outcome != ExternalFileReadOutcome.Loaded)
        {
            _prompt.ShowMessage(result.Outcome == ExternalFileReadOutcome.Missing
                ? "The file could not be found:\n" + note.Model.ExternalFilePath
                : "The file could not be read: " + result.ErrorMessage);
            return false;
        }
        var document = MarkdownDocumentCodec.Parse(result.Content ?? string.Empty);
        // The fingerprint is asserted non-null because the outcome here is Loaded.
        note.ReplaceContentFromExternalFile(document, result.Fingerprint!);
        return true;
    }

    /// <summary>
    /// Reuses an active, unpinned note in the same context (a null `contextId` matches only notes
    /// with no context) whose title is exactly "Untitled" and whose text is blank. Otherwise it
    /// creates and stores such a note, runs `ConfigureContext` on it, and returns it without
    /// opening or recording it.
    /// </summary>
    private async Task<GeneralNoteViewModel> GetOrCreateWorkspaceFallbackAsync(Guid? contextId)
    {
        var existing = _notes.Values.FirstOrDefault(note =>
            note.IsActive
            && note.ContextId == contextId
            && !note.IsPinnedToDesktop
            && string.Equals(note.Title, "Untitled", StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(note.Text));
        if (existing is not null) return existing;

        var model = new RoostNote
        {
            Title = "Untitled",
            ContextId = contextId,
            CreatedUtc = DateTimeOffset.UtcNow,
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        var placement = new NoteWindowPlacement { NoteId = model.Id, WasOpen = false };
        var display = NoteDisplaySettings.ForNote(model);
        await using var session = await _store.OpenSessionAsync().ConfigureAwait(true);
        await session.Notes.AddAsync(model).ConfigureAwait(true);
        await session.Placements.UpsertAsync(placement).ConfigureAwait(true);
        await session.DisplaySettings.UpsertAsync(display).ConfigureAwait(true);
        await session.CommitAsync().ConfigureAwait(true);
        var viewModel = CreateViewModel(model, placement, display);
        ConfigureContext(viewModel);
        _notes[model.Id] = viewModel;
        RefreshHome();
        return viewModel;
    }
}
