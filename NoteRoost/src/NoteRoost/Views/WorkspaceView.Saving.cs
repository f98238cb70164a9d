/*
 * Manages the two editor panes (primary and secondary) of the workspace: it debounces saves,
 * publishes edited documents, reacts to changes from shared document sessions, decides which pane
 * may edit, and handles keyboard and wheel shortcuts. A text change marks its pane dirty and
 * records timestamps. The pane's timer then fires, and the flush clears the dirty state, formats
 * pending automatic links, converts the FlowDocument and publishes it to the tab view model. While
 * a flush or load runs, `_loadingPrimary` or `_loadingSecondary` is set, so the editor's own
 * TextChanged and SelectionChanged events are ignored. Session notifications are queued through
 * the dispatcher, and each callback re-checks whether its note and session are still active before
 * reloading.
 */
using Microsoft.Win32;
using Roost.Core.Models;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace NoteRoost.Views;

public partial class WorkspaceView : UserControl
{
    /// <summary>
    /// Reloads the primary pane when another source changes its session's content. The work is
    /// deferred with BeginInvoke, so by the time it runs the active tab may have moved to another
    /// note or session. The callback reloads only when the note and session captured here are still
    /// active, the change did not come from this view, and the revision is newer than the last one
    /// loaded.
    /// </summary>
    private void OnPrimarySessionChanged(object? sender, NoteDocumentSessionChangedEventArgs e)
    {
        // Captures the note, revision and session as they were when the event fired. The deferred
        // callback compares them with the state at callback time.
        var originNoteId = _primaryTab?.NoteId;
        var originRevision = e.Revision;
        var originSession = sender as NoteDocumentSession;
        // The pending counter is used only in the journal entries, to show how many callbacks are
        // queued at a time.
        var callbackGeneration = Interlocked.Increment(ref _pendingPrimarySessionCallbacks);
        CrashDiagnosticJournal.Record(
            "workspace-primary-session-callback-queued",
            ("originNoteId", originNoteId),
            ("originRevision", originRevision),
            ("kind", e.Kind.ToString()),
            ("sourceIsWorkspace", ReferenceEquals(e.Source, this)),
            ("activeNoteIdAtQueue", _shell?.ActiveTab?.NoteId),
            ("pending", callbackGeneration));
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Decrements the queued count and clamps the logged value at zero.
            var pendingCallbacks = Math.Max(0, Interlocked.Decrement(ref _pendingPrimarySessionCallbacks));
            var activeNoteIdAtCallback = _shell?.ActiveTab?.NoteId;
            var sameNote = originNoteId is not null && activeNoteIdAtCallback == originNoteId;
            var sameSession = originSession is not null && _shell?.ActiveTab?.Note.DocumentSession == originSession;
            // Falls back to -1 when there is no active tab. In that case sameNote is already
            // false, so the value only shows up in the log.
            var activeRevision = _shell?.ActiveTab?.Note.DocumentSession.Revision ?? -1;
            // A duplicate means the editor already holds this revision or a later one. For
            // example, if the last loaded revision is 7 and the active session is at 7, the
            // callback is skipped rather than reloading the same content.
            var duplicateRevision = sameNote && sameSession &&
                _lastPrimaryDocumentNoteId == originNoteId &&
                activeRevision <= _lastPrimaryDocumentRevision;
            CrashDiagnosticJournal.Record(
                sameNote && sameSession && !duplicateRevision
                    ? "workspace-primary-session-callback-executed"
                    : "workspace-primary-session-callback-skipped",
                ("originNoteId", originNoteId),
                ("originRevision", originRevision),
                ("activeNoteId", activeNoteIdAtCallback),
                ("activeRevision", activeRevision),
                ("kind", e.Kind.ToString()),
                ("sourceIsWorkspace", ReferenceEquals(e.Source, this)),
                ("sameNote", sameNote),
                ("sameSession", sameSession),
                ("duplicateRevision", duplicateRevision),
                ("pending", pendingCallbacks));
            // Only content changes trigger a reload. Changes published by this view itself (Source
            // == this) are skipped, because the editor already shows that text.
            if (e.Kind == NoteDocumentSessionChangeKind.ContentChanged && !ReferenceEquals(e.Source, this) &&
                sameNote && sameSession && !duplicateRevision)
            {
                LoadPrimaryTab(false);
            }

            // Ownership and undo state are refreshed even when the reload is skipped, because any
            // kind of session change can alter the owner or the history.
            UpdateOwnership();
            UpdateUndoRedoState();
        }));
    }

    /// <summary>
    /// Same deferral as the primary handler, but without the note, session and revision checks. Its
    /// own changes are recognised by comparing against SecondaryEditor, which is the owner object
    /// the secondary pane passes to Acquire and UpdateDocument.
    /// </summary>
    private void OnSecondarySessionChanged(object? sender, NoteDocumentSessionChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (e.Kind == NoteDocumentSessionChangeKind.ContentChanged && !ReferenceEquals(e.Source, SecondaryEditor))
            {
                LoadSecondaryTab(false);
            }

            UpdateOwnership();
            UpdateUndoRedoState();
        }));
    }

    private void OnActiveTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the read-only properties affect ownership, and the update is queued through the
        // dispatcher rather than run inside the property notification.
        if (e.PropertyName is nameof(WorkspaceTabViewModel.IsReadOnly) or nameof(WorkspaceTabViewModel.ReadOnlyMessage))
        {
            Dispatcher.BeginInvoke(new Action(UpdateOwnership));
        }
    }

    /// <summary>
    /// A pane is read-only when its tab is read-only, or when the session has an owner other than
    /// this pane's owner object. That owner object is this view for the primary pane and
    /// SecondaryEditor for the secondary pane. A null owner leaves the pane editable.
    /// </summary>
    private void UpdateOwnership()
    {
        if (_primaryTab != null)
        {
            var owner = _primaryTab.Note.DocumentSession.Owner;
            PrimaryEditor.IsReadOnly = _primaryTab.IsReadOnly || (owner is not null && !ReferenceEquals(owner, this));
            // The tooltip appears only when the lock comes from another owner, not when the tab
            // itself is read-only.
            PrimaryEditor.ToolTip = PrimaryEditor.IsReadOnly && !_primaryTab.IsReadOnly ? "This Note is currently being edited in another view." : null;
        }

        if (_secondaryTab != null)
        {
            var owner = _secondaryTab.Note.DocumentSession.Owner;
            SecondaryEditor.IsReadOnly = _secondaryTab.IsReadOnly ||
                (owner is not null && !ReferenceEquals(owner, SecondaryEditor));
        }
    }

    /// <summary>
    /// Focusing the primary pane makes it the focused pane and claims the session for this view
    /// when the tab is writable. Ownership is claimed before UpdateOwnership runs, so the read-only
    /// state reflects the new owner.
    /// </summary>
    private void OnPrimaryEditorGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        DisableFindSelectionStyling();
        _lastFocusedEditor = PrimaryEditor;
        _shell?.SetFocusedPane(_primaryTab);
        if (_primaryTab is { IsReadOnly: false })
        {
            _primaryTab.Note.DocumentSession.Acquire(this);
        }

        UpdateOwnership();
        UpdateFormattingControls();
        UpdateUndoRedoState();
    }

    /// <summary>
    /// Mirrors the primary focus handler but acquires the session with SecondaryEditor as owner,
    /// and does not touch Find selection styling.
    /// </summary>
    private void OnSecondaryEditorGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _lastFocusedEditor = SecondaryEditor;
        _shell?.SetFocusedPane(_secondaryTab);
        if (_secondaryTab is { IsReadOnly: false })
        {
            _secondaryTab.Note.DocumentSession.Acquire(SecondaryEditor);
        }

        UpdateOwnership();
        UpdateFormattingControls();
        UpdateUndoRedoState();
    }

    private void OnPrimaryEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // `_loadingPrimary` is also set during a flush, so edits made while applying automatic
        // links or loading content do not queue another save.
        if (_loadingPrimary || PrimaryEditor.IsReadOnly)
        {
            return;
        }

        DismissPasteOptionsForTextChange(PrimaryEditor);
        // Changes made while a paste is being applied are not reported as editor activity, but
        // they are still tracked and saved.
        if (!_applyingPaste)
        {
            ReportEditorActivity();
        }
        RecordLargeTextChange("primary", PrimaryEditor, e);
        TrackAutomaticLinkChanges(PrimaryEditor, primary: true);
        QueueEditorSave(primary: true);
    }

    /// <summary>
    /// Same sequence as the primary handler, with the secondary pane's loading flag, link set and
    /// save timer.
    /// </summary>
    private void OnSecondaryEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingSecondary || SecondaryEditor.IsReadOnly)
        {
            return;
        }

        DismissPasteOptionsForTextChange(SecondaryEditor);
        if (!_applyingPaste)
        {
            ReportEditorActivity();
        }
        RecordLargeTextChange("secondary", SecondaryEditor, e);
        TrackAutomaticLinkChanges(SecondaryEditor, primary: false);
        QueueEditorSave(primary: false);
    }

    /// <summary>
    /// Totals the added and removed lengths across all changes in the event and logs only when
    /// either total reaches 10000. For example, a paste adding 12000 characters is logged, while
    /// 9999 added and 9999 removed is not.
    /// </summary>
    private void RecordLargeTextChange(string pane, RichTextBox editor, TextChangedEventArgs e)
    {
        var added = e.Changes.Sum(change => change.AddedLength);
        var removed = e.Changes.Sum(change => change.RemovedLength);
        if (added < 10000 &&
            removed < 10000)
        {
            return;
        }

        CrashDiagnosticJournal.Record(
            "workspace-large-text-change",
            ("pane", pane),
            ("noteId", ReferenceEquals(editor, PrimaryEditor) ? _primaryTab?.NoteId : _secondaryTab?.NoteId),
            ("added", added),
            ("removed", removed),
            ("blockCount", editor.Document.Blocks.Count));
    }

    private void TrackAutomaticLinkChanges(RichTextBox editor, bool primary)
    {
        // A paste can touch many paragraphs, so per-paragraph tracking is replaced by a request to
        // rescan the whole document.
        if (_applyingPaste)
        {
            RequestFullAutomaticLinkScan(primary);
            return;
        }

        // Track the paragraphs at both selection ends and their immediate neighbours.
        var paragraphs = primary ? _primaryAutoLinkParagraphs : _secondaryAutoLinkParagraphs;
        var start = editor.Selection.Start;
        var end = editor.Selection.End;
        AddAutomaticLinkParagraph(paragraphs, start.Paragraph);
        AddAutomaticLinkParagraph(paragraphs, end.Paragraph);
        // Neighbours are reached through insertion positions, which are null at the document edges
        // (hence `?.`). This also catches the paragraph on the other side of the caret, for
        // example the one left behind when Enter splits a paragraph. The set ignores paragraphs
        // already added.
        AddAutomaticLinkParagraph(paragraphs, start.GetNextInsertionPosition(LogicalDirection.Backward)?.Paragraph);
        AddAutomaticLinkParagraph(paragraphs, end.GetNextInsertionPosition(LogicalDirection.Forward)?.Paragraph);
    }

    private static void AddAutomaticLinkParagraph(ISet<Paragraph> paragraphs, Paragraph? paragraph)
    {
        if (paragraph is not null)
        {
            paragraphs.Add(paragraph);
        }
    }

    /// <summary>
    /// A full scan covers every paragraph, so the tracked set is emptied.
    /// </summary>
    private void RequestFullAutomaticLinkScan(bool primary)
    {
        if (primary)
        {
            _primaryAutoLinkFullScan = true;
            _primaryAutoLinkParagraphs.Clear();
        }
        else
        {
            _secondaryAutoLinkFullScan = true;
            _secondaryAutoLinkParagraphs.Clear();
        }
    }

    /// <summary>
    /// Clears both the full-scan request and the tracked paragraphs once pending links have been
    /// applied.
    /// </summary>
    private void ResetAutomaticLinkTracking(bool primary)
    {
        if (primary)
        {
            _primaryAutoLinkFullScan = false;
            _primaryAutoLinkParagraphs.Clear();
        }
        else
        {
            _secondaryAutoLinkFullScan = false;
            _secondaryAutoLinkParagraphs.Clear();
        }
    }

    /// <summary>
    /// Runs inside a flush while the pane's loading flag is set, so the formatting it applies does
    /// not re-queue a save. A full scan formats the whole document; otherwise only the tracked
    /// paragraphs are formatted, and nothing is done when none are tracked.
    /// </summary>
    private void ApplyPendingAutomaticLinks(RichTextBox editor, bool primary)
    {
        var fullScan = primary ? _primaryAutoLinkFullScan : _secondaryAutoLinkFullScan;
        var paragraphs = primary ? _primaryAutoLinkParagraphs : _secondaryAutoLinkParagraphs;
        if (fullScan)
        {
            NoteAutoLinkFormatter.Apply(editor.Document);
        }
        else if (paragraphs.Count > 0)
        {
            NoteAutoLinkFormatter.ApplyChangedParagraphs(paragraphs.ToArray());
        }

        // The secondary pane always refreshes proofing exclusions. The primary pane does so only
        // when its spellcheck mode reclassifies edits. A full primary scan re-runs proofing with
        // retagging instead of just applying exclusions.
        if (!primary || EditorProofing.ReclassifiesEdits(PrimarySpellcheckMode))
        {
            if (fullScan && primary)
            {
                ApplyEditorProofing(editor, retag: true);
            }
            else if (fullScan)
            {
                ProofingExclusion.ApplyTo(editor.Document);
            }
            else foreach (var paragraph in paragraphs)
            {
                ProofingExclusion.Update(paragraph);
            }
        }

        ResetAutomaticLinkTracking(primary);
    }

    /// <summary>
    /// The timer is stopped first. Further edits can push the deadline later, so an early tick
    /// reschedules itself for the remaining delay; otherwise a non-forced flush runs.
    /// </summary>
    private void OnPrimarySaveTimer(object? sender, EventArgs e)
    {
        _primarySaveTimer.Stop();
        if (RestartSaveTimerIfEarly(primary: true))
        {
            return;
        }
        FlushPrimaryEditor(force: false);
    }

    private void OnSecondarySaveTimer(object? sender, EventArgs e)
    {
        _secondarySaveTimer.Stop();
        if (RestartSaveTimerIfEarly(primary: false))
        {
            return;
        }
        FlushSecondaryEditor(force: false);
    }

    private void FlushEditorChanges()
    {
        // Pending text style is applied before flushing so it is part of the converted document.
        ApplyPendingTextStyle();
        FlushPrimaryEditor();
        FlushSecondaryEditor();
    }

    /// <summary>
    /// Publishes any debounced editor work held by this view.
    /// </summary>
    public void FlushPendingChanges()
    {
        FlushEditorChanges();
    }

    /// <summary>
    /// Flushes only the pane that ActiveEditor resolves to, which falls back to the primary editor.
    /// </summary>
    private void FlushActiveEditor()
    {
        if (ReferenceEquals(ActiveEditor, PrimaryEditor))
        {
            FlushPrimaryEditor();
        }
        else
        {
            FlushSecondaryEditor();
        }
    }

    /// <summary>
    /// The default force is true, which skips the delay check but still requires the pane to be
    /// dirty.
    /// </summary>
    private void FlushPrimaryEditor(bool force = true)
    {
        _primarySaveTimer.Stop();
        if (_loadingPrimary || _primaryTab == null || PrimaryEditor.IsReadOnly)
        {
            return;
        }
        // Refuses to publish when the editor's loaded document belongs to a different note than
        // the current primary tab, so one note's text is never written into another note.
        if (_lastPrimaryDocumentNoteId != _primaryTab.NoteId)
        {
            CrashDiagnosticJournal.Record(
                "workspace-primary-flush-refused",
                ("reason", "editor-document-belongs-to-another-note"),
                ("primaryTabNoteId", _primaryTab.NoteId),
                ("loadedDocumentNoteId", _lastPrimaryDocumentNoteId));
            return;
        }
        // This call clears the dirty flag and timestamps before the work starts, so edits made
        // after this point open a new save window.
        if (!TryBeginEditorFlush(primary: true, force: force))
        {
            return;
        }

        // The stopwatch readings are cumulative. Each phase's duration is taken by subtracting the
        // previous reading when the flush is logged.
        var stopwatch = Stopwatch.StartNew();
        // Set so that TextChanged and SelectionChanged events raised by link formatting during the
        // flush are ignored.
        _loadingPrimary = true;
        long automaticLinksMilliseconds;
        long conversionMilliseconds;
        long publicationMilliseconds;
        long derivedMilliseconds;
        try
        {
            ApplyPendingAutomaticLinks(PrimaryEditor, primary: true);
            automaticLinksMilliseconds = stopwatch.ElapsedMilliseconds;
            var document = RichTextDocumentAdapter.FromFlowDocument(PrimaryEditor.Document);
            conversionMilliseconds = stopwatch.ElapsedMilliseconds;
            _primaryTab.UpdateDocument(document, this, NoteTextHistoryUpdate.Record);
            publicationMilliseconds = stopwatch.ElapsedMilliseconds;
            _primaryTab.RefreshDerived(document);
            derivedMilliseconds = stopwatch.ElapsedMilliseconds;
            UpdateCaretPosition(PrimaryEditor, _primaryTab);
        }
        catch
        {
            // Keep the unpublished edits dirty and retry after an interval.
            RestoreDirtyEditor(primary: true);
            // Rethrows so the caller still sees the failure; the finally block still clears
            // `_loadingPrimary`.
            throw;
        }
        finally
        {
            _loadingPrimary = false;
        }

        // Passes per-phase durations. For example, readings of 3, 10, 12 and 20 ms give links 3,
        // conversion 7, publication 2 and derived refresh 8.
        RecordSlowEditorFlush(
            "primary",
            _primaryTab.NoteId,
            PrimaryEditor.Document.Blocks.Count,
            automaticLinksMilliseconds,
            conversionMilliseconds - automaticLinksMilliseconds,
            publicationMilliseconds - conversionMilliseconds,
            derivedMilliseconds - publicationMilliseconds,
            stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Same pipeline as the primary flush, except there is no check that the document belongs to
    /// the tab's note, and SecondaryEditor is passed as the publishing owner.
    /// </summary>
    private void FlushSecondaryEditor(bool force = true)
    {
        _secondarySaveTimer.Stop();
        if (_loadingSecondary || _secondaryTab == null || SecondaryEditor.IsReadOnly ||
            !TryBeginEditorFlush(primary: false, force: force))
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        _loadingSecondary = true;
        long automaticLinksMilliseconds;
        long conversionMilliseconds;
        long publicationMilliseconds;
        long derivedMilliseconds;
        try
        {
            ApplyPendingAutomaticLinks(SecondaryEditor, primary: false);
            automaticLinksMilliseconds = stopwatch.ElapsedMilliseconds;
            var document = RichTextDocumentAdapter.FromFlowDocument(SecondaryEditor.Document);
            conversionMilliseconds = stopwatch.ElapsedMilliseconds;
            _secondaryTab.UpdateDocument(document, SecondaryEditor, NoteTextHistoryUpdate.Record);
            publicationMilliseconds = stopwatch.ElapsedMilliseconds;
            _secondaryTab.RefreshDerived(document);
            derivedMilliseconds = stopwatch.ElapsedMilliseconds;
            UpdateCaretPosition(SecondaryEditor, _secondaryTab);
        }
        catch
        {
            RestoreDirtyEditor(primary: false);
            throw;
        }
        finally
        {
            _loadingSecondary = false;
        }

        RecordSlowEditorFlush(
            "secondary",
            _secondaryTab.NoteId,
            SecondaryEditor.Document.Blocks.Count,
            automaticLinksMilliseconds,
            conversionMilliseconds - automaticLinksMilliseconds,
            publicationMilliseconds - conversionMilliseconds,
            derivedMilliseconds - publicationMilliseconds,
            stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// The first-dirty timestamp is set only on the change from clean to dirty, while the last-edit
    /// timestamp moves on every edit. The timer therefore fires at the earlier of the idle deadline
    /// and the maximum deadline.
    /// </summary>
    private void QueueEditorSave(bool primary)
    {
        var now = Stopwatch.GetTimestamp();
        if (primary)
        {
            if (!_primaryDocumentDirty)
            {
                _primaryFirstDirtyTimestamp = now;
            }
            _primaryDocumentDirty = true;
            _primaryLastEditTimestamp = now;
            RestartTimer(_primarySaveTimer, RemainingSaveDelay(primary: true, now));
        }
        else
        {
            if (!_secondaryDocumentDirty)
            {
                _secondaryFirstDirtyTimestamp = now;
            }
            _secondaryDocumentDirty = true;
            _secondaryLastEditTimestamp = now;
            RestartTimer(_secondarySaveTimer, RemainingSaveDelay(primary: false, now));
        }
    }

    /// <summary>
    /// Returns true only when the pane is dirty and its deadline has not yet passed, after
    /// rescheduling the timer for the remaining time. A clean pane returns false, and the following
    /// flush then does nothing because TryBeginEditorFlush sees no dirty state.
    /// </summary>
    private bool RestartSaveTimerIfEarly(bool primary)
    {
        if (!(primary ? _primaryDocumentDirty : _secondaryDocumentDirty))
        {
            return false;
        }

        var now = Stopwatch.GetTimestamp();
        var delay = RemainingSaveDelay(primary, now);
        if (delay <= TimeSpan.Zero)
        {
            return false;
        }

        RestartTimer(primary ? _primarySaveTimer : _secondarySaveTimer, delay);
        return true;
    }

    /// <summary>
    /// Takes the smaller of the two remaining delays and clamps it at zero. For example, with the
    /// last edit 0.4 s ago and the first dirty edit 4.8 s ago, it compares EditorIdleSaveDelay −
    /// 0.4 s with EditorMaximumSaveDelay − 4.8 s, so continuous typing cannot postpone a save past
    /// the maximum delay.
    /// </summary>
    private TimeSpan RemainingSaveDelay(bool primary, long now)
    {
        var firstDirty = primary ? _primaryFirstDirtyTimestamp : _secondaryFirstDirtyTimestamp;
        var lastEdit = primary ? _primaryLastEditTimestamp : _secondaryLastEditTimestamp;
        var idle = EditorIdleSaveDelay - StopwatchElapsed(lastEdit, now);
        var maximum = EditorMaximumSaveDelay - StopwatchElapsed(firstDirty, now);
        var delay = idle <= maximum ? idle : maximum;
        return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
    }

    /// <summary>
    /// A zero timestamp marks a cleared window and counts as no elapsed time. Otherwise the tick
    /// difference is converted to seconds with Stopwatch.Frequency.
    /// </summary>
    private static TimeSpan StopwatchElapsed(long start, long end) =>
        start == 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds((double)(end - start) / Stopwatch.Frequency);

    private static void RestartTimer(System.Windows.Threading.DispatcherTimer timer, TimeSpan delay)
    {
        timer.Stop();
        // A zero delay becomes 1 ms, so the timer is always given a positive interval and ticks
        // almost immediately.
        timer.Interval = delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds(1);
        timer.Start();
    }

    /// <summary>
    /// A pane must be dirty to flush. A non-forced flush also waits until RemainingSaveDelay
    /// reaches zero. On success the dirty state and both timestamps are cleared to zero.
    /// </summary>
    private bool TryBeginEditorFlush(bool primary, bool force)
    {
        if (!(primary ? _primaryDocumentDirty : _secondaryDocumentDirty) ||
            (!force && RemainingSaveDelay(primary, Stopwatch.GetTimestamp()) > TimeSpan.Zero))
        {
            return false;
        }

        if (primary)
        {
            _primaryDocumentDirty = false;
            _primaryFirstDirtyTimestamp = 0;
            _primaryLastEditTimestamp = 0;
        }
        else
        {
            _secondaryDocumentDirty = false;
            _secondaryFirstDirtyTimestamp = 0;
            _secondaryLastEditTimestamp = 0;
        }
        return true;
    }

    /// <summary>
    /// Re-queues the save, which marks the pane dirty again, starts a fresh first-dirty window and
    /// restarts the timer.
    /// </summary>
    private void RestoreDirtyEditor(bool primary)
    {
        QueueEditorSave(primary);
    }

    private static void RecordSlowEditorFlush(
        string pane,
        Guid noteId,
        int blockCount,
        long automaticLinksMilliseconds,
        long conversionMilliseconds,
        long publicationMilliseconds,
        long derivedMilliseconds,
        long totalMilliseconds)
    {
        // Flushes under 16 ms are not logged.
        if (totalMilliseconds < 16)
        {
            return;
        }

        CrashDiagnosticJournal.Record(
            "workspace-editor-idle-flush",
            ("pane", pane),
            ("noteId", noteId),
            ("blockCount", blockCount),
            ("automaticLinksMs", automaticLinksMilliseconds),
            ("flowConversionMs", conversionMilliseconds),
            ("modelPublicationMs", publicationMilliseconds),
            ("derivedRefreshMs", derivedMilliseconds),
            ("totalMs", totalMilliseconds));
    }

    /// <summary>
    /// Compares the selection's start parent, end parent and emptiness with the previous values for
    /// the pane, storing the new values on every call. It returns true on the first call or when
    /// any of the three differs, so moving the caret within the same element does not refresh the
    /// formatting controls.
    /// </summary>
    private bool FormattingSelectionChanged(RichTextBox editor, bool primary)
    {
        var identity = new SelectionFormattingIdentity(
            editor.Selection.Start.Parent,
            editor.Selection.End.Parent,
            editor.Selection.IsEmpty);
        var previous = primary ? _primaryFormattingIdentity : _secondaryFormattingIdentity;
        if (primary)
        {
            _primaryFormattingIdentity = identity;
        }
        else
        {
            _secondaryFormattingIdentity = identity;
        }

        return previous is not { } last ||
            last.StartParent != identity.StartParent ||
            last.EndParent != identity.EndParent ||
            last.IsEmpty != identity.IsEmpty;
    }

    /// <summary>
    /// Stores the current selection identity without comparing, so the next
    /// FormattingSelectionChanged measures against it. Any editor other than PrimaryEditor is
    /// stored as the secondary.
    /// </summary>
    private void RememberFormattingSelection(RichTextBox editor)
    {
        var identity = new SelectionFormattingIdentity(
            editor.Selection.Start.Parent,
            editor.Selection.End.Parent,
            editor.Selection.IsEmpty);
        if (ReferenceEquals(editor, PrimaryEditor))
        {
            _primaryFormattingIdentity = identity;
        }
        else
        {
            _secondaryFormattingIdentity = identity;
        }
    }

    private static void UpdateCaretPosition(RichTextBox editor, WorkspaceTabViewModel tab)
    {
        var caret = editor.CaretPosition;
        var text = new TextRange(editor.Document.ContentStart, caret).Text;
        var line = text.Count(character => character == '\n') + 1;
        var lastNewline = text.LastIndexOf('\n');
        tab.UpdateCaret(line, text.Length - lastNewline);
    }

    /// <summary>
    /// The secondary editor counts as active only if it was focused last and has a tab; otherwise
    /// the primary editor is used.
    /// </summary>
    private RichTextBox ActiveEditor =>
        ReferenceEquals(_lastFocusedEditor, SecondaryEditor) && _secondaryTab != null
            ? SecondaryEditor
            : PrimaryEditor;

    /// <summary>
    /// Can be null when the primary pane has no tab.
    /// </summary>
    private WorkspaceTabViewModel? ActiveEditorTab =>
        ReferenceEquals(ActiveEditor, SecondaryEditor) ? _secondaryTab : _primaryTab;

    private void OnEditorSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not RichTextBox editor)
        {
            return;
        }
        var primary = ReferenceEquals(editor, PrimaryEditor);
        // Selection changes caused by loading or flushing are ignored, so they do not move focus
        // or refresh controls.
        if ((primary && _loadingPrimary) || (!primary && _loadingSecondary))
        {
            return;
        }
        _lastFocusedEditor = editor;
        var paneTab = primary ? _primaryTab : _secondaryTab;
        // The focused pane is updated before the null-tab check, so an empty pane can still take
        // focus.
        _shell?.SetFocusedPane(paneTab);
        DismissPasteOptionsForSelection(editor);
        if (paneTab is null)
        {
            return;
        }

        // Record only transitions between an empty caret and a non-empty selection.
        var nonEmpty = !editor.Selection.IsEmpty;
        var previous = primary ? _primarySelectionWasNonEmpty : _secondarySelectionWasNonEmpty;
        if (nonEmpty != previous)
        {
            if (primary)
            {
                _primarySelectionWasNonEmpty = nonEmpty;
            }
            else
            {
                _secondarySelectionWasNonEmpty = nonEmpty;
            }

            CrashDiagnosticJournal.Record(
                "workspace-selection-state",
                ("pane", primary ? "primary" : "secondary"),
                ("noteId", paneTab.NoteId),
                ("nonEmpty", nonEmpty),
                ("spansParagraphs", nonEmpty && !ReferenceEquals(
                    editor.Selection.Start.Paragraph,
                    editor.Selection.End.Paragraph)),
                ("blockCount", editor.Document.Blocks.Count));
        }

        // Formatting controls are refreshed only when the selection's start element, end element
        // or emptiness has changed.
        if (FormattingSelectionChanged(editor, primary))
        {
            UpdateFormattingControls();
        }

        // The caret position is refreshed, debounced, only for an empty selection in the primary pane.
        if (!primary || nonEmpty)
        {
            return;
        }
        // Stopping and starting the timer again debounces the refresh, so only the last selection
        // change in a burst updates the caret.
        _caretRefreshTimer.Stop();
        _caretRefreshTimer.Start();
    }

    /// <summary>
    /// Skips the refresh while the active pane is dirty; the pending flush calls
    /// UpdateCaretPosition itself once it publishes.
    /// </summary>
    private void OnCaretRefreshTimer(object? sender, EventArgs e)
    {
        _caretRefreshTimer.Stop();
        var editor = ActiveEditor;
        var tab = ActiveEditorTab;
        if (tab is not null &&
            !(ReferenceEquals(editor, PrimaryEditor) ? _primaryDocumentDirty : _secondaryDocumentDirty))
        {
            UpdateCaretPosition(editor, tab);
        }
    }

    private async void OnWorkspacePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Checks run in order: Enter inside the Find panel, then F2 without Ctrl, then navigation
        // shortcuts, and finally Ctrl shortcuts. A key handled by an earlier step never reaches
        // the later ones.
        var modifiers = Keyboard.Modifiers;
        // Enter in the focused Find panel steps through matches; Shift steps backwards.
        if (FindPanel.Visibility == Visibility.Visible && FindPanel.IsKeyboardFocusWithin &&
            e.Key == Key.Enter)
        {
            e.Handled = true;
            SelectFindMatch((modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
            return;
        }

        if (e.Key == Key.F2 && (modifiers & ModifierKeys.Control) == 0)
        {
            RenameActiveNoteOnItsRow();
            e.Handled = true;
            return;
        }
        if (TryExecuteNavigation(e.Key, modifiers))
        {
            e.Handled = true;
            return;
        }

        if ((modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        if (e.Key == Key.Z)
        {
            await UndoActiveEditorAsync().ConfigureAwait(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Y)
        {
            await RedoActiveEditorAsync().ConfigureAwait(true);
            e.Handled = true;
        }
        else if (e.Key == Key.W)
        {
            // Pending debounced edits are flushed before the tab closes, so they are published
            // rather than left in the editor.
            FlushEditorChanges();
            _shell?.CloseTabCommand.Execute(_shell.ActiveTab);
            e.Handled = true;
        }
        else if (e.Key == Key.S)
        {
            // Edits are flushed before the save command runs. Notes backed by an external file are
            // also written to that file.
            FlushEditorChanges();
            _shell?.SaveNowCommand.Execute(null);
            if (ActiveEditorTab?.Note is { IsExternalFileBacked: true })
            {
                await SaveActiveExternalFileAsync().ConfigureAwait(true);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.F)
        {
            ShowFind(replaceMode: false);
            e.Handled = true;
        }
        else if (e.Key == Key.H)
        {
            ShowFind(replaceMode: true);
            e.Handled = true;
        }
        else if (e.Key == Key.D0)
        {
            _shell?.ResetZoomCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.OemPlus || e.Key == Key.Add)
        {
            _shell?.ZoomInCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
        {
            _shell?.ZoomOutCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns true only when a shell exists to run the command, so the key is not marked handled
    /// when nothing happened.
    /// </summary>
    private bool TryExecuteNavigation(Key key, ModifierKeys modifiers)
    {
        switch (WorkspaceNavigationShortcutPolicy.Resolve(key, modifiers))
        {
            case WorkspaceNavigationAction.NextNote:
                _shell?.NextTabCommand.Execute(null);
                return _shell is not null;
            case WorkspaceNavigationAction.PreviousNote:
                _shell?.PreviousTabCommand.Execute(null);
                return _shell is not null;
            case WorkspaceNavigationAction.NextWork:
                _shell?.NextContextCommand.Execute(null);
                return _shell is not null;
            case WorkspaceNavigationAction.PreviousWork:
                _shell?.PreviousContextCommand.Execute(null);
                return _shell is not null;
            default:
                return false;
        }
    }

    /// <summary>
    /// Without Ctrl, or without a shell, the wheel scrolls normally. With Ctrl, the pane under the
    /// wheel becomes focused, a positive delta zooms in and any other delta zooms out. The event is
    /// marked handled so the editor does not also scroll.
    /// </summary>
    private void OnEditorPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || _shell == null)
        {
            return;
        }
        if (sender is RichTextBox editor)
        {
            _lastFocusedEditor = editor;
            _shell.SetFocusedPane(ReferenceEquals(editor, SecondaryEditor) ? _secondaryTab : _primaryTab);
        }

        (e.Delta > 0 ? _shell.ZoomInCommand : _shell.ZoomOutCommand).Execute(null);
        e.Handled = true;
    }
}
