/*
 * Tracks, for one note document, which live view owns it, a content revision counter and a save
 * state string, and wraps a per-note rich-text undo/redo history. Owner, revision and save state
 * are guarded by one lock. Every change is announced through the Changed event after that lock is
 * released, carrying a snapshot of revision and save state. Publish raises the revision and moves
 * to Saving, and ReportSaved or ReportSaveError then settle the save state. Record, undo, redo and
 * clear delegate to the history and raise TextHistoryChanged only when it reports a change.
 */
using System;
using Roost.Core.Models;

namespace NoteRoost.Services;

/// <summary>
/// Process-local one-live-view coordination and content revision state for a note.
/// No host participates, and the source becomes authority before recipients are notified.
/// </summary>
public sealed class NoteDocumentSession
{
    /// <summary>
    /// Guards _owner, _revision and _saveState. The text history is called without holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly LocalDiagnosticLog? _diagnosticLog;
    private readonly RichDocumentEditHistory _textHistory = new();
    private object? _owner;
    private long _revision;
    /// <summary>
    /// Holds one of Saved, Saving or Error as set by this class, starting as Saved.
    /// </summary>
    private string _saveState = "Saved";

    public NoteDocumentSession(LocalDiagnosticLog? diagnosticLog = null)
    {
        _diagnosticLog = diagnosticLog;
    }

    public event EventHandler<NoteDocumentSessionChangedEventArgs>? Changed;

    public object? Owner { get { lock (_gate) return _owner; } }

    public long Revision { get { lock (_gate) return _revision; } }

    public string SaveState { get { lock (_gate) return _saveState; } }

    /// <summary>
    /// Owner is typed object, so == compares references, matching the ReferenceEquals checks in
    /// Acquire and Release.
    /// </summary>
    public bool IsOwner(object view) => Owner == view;

    /// <summary>
    /// Per-note availability only. This does not identify an active caret or document
    /// and never crosses note or host identity.
    /// </summary>
    public bool CanUndo(Guid noteId) => _textHistory.CanUndo(noteId);

    public bool CanRedo(Guid noteId) => _textHistory.CanRedo(noteId);

    /// <summary>
    /// Records a structural checkpoint after a user editing interaction. Adjacent
    /// keystrokes can be coalesced by a coordinator; this method does not infer intent.
    /// </summary>
    public bool RecordTextEdit(
        Guid noteId,
        RichTextDocument before,
        RichTextDocument after,
        int beforeBlock = 0,
        int beforeOffset = 0,
        int afterBlock = 0,
        int afterOffset = 0)
    {
        // The history decides whether the pair is recorded, and listeners hear nothing when it
        // returns false.
        var recorded = _textHistory.Push(
            noteId, before, after, beforeBlock, beforeOffset, afterBlock, afterOffset);
        if (recorded)
        {
            Raise(NoteDocumentSessionChangeKind.TextHistoryChanged);
        }
        return recorded;
    }

    public bool TryUndo(
        Guid noteId, RichTextDocument current, out RichDocumentHistoryResult? result,
        bool allowApply = true)
    {
        result = null;
        // With allowApply false the history is not consulted, result stays null and the call is
        // logged as a no-op.
        var applied = allowApply && _textHistory.TryUndo(noteId, current, out result);
        if (applied)
        {
            Raise(NoteDocumentSessionChangeKind.TextHistoryChanged);
        }

        // Logged after the attempt, so canUndo and canRedo show the state the undo left behind.
        LogTextHistoryInvocation("Undo", noteId, applied);
        return applied;
    }

    public bool TryRedo(
        Guid noteId, RichTextDocument current, out RichDocumentHistoryResult? result,
        bool allowApply = true)
    {
        result = null;
        var applied = allowApply && _textHistory.TryRedo(noteId, current, out result);
        if (applied)
        {
            Raise(NoteDocumentSessionChangeKind.TextHistoryChanged);
        }

        LogTextHistoryInvocation("Redo", noteId, applied);
        return applied;
    }

    public void ClearTextHistory(Guid noteId)
    {
        if (!_textHistory.Clear(noteId))
        {
            return;
        }
        Raise(NoteDocumentSessionChangeKind.TextHistoryChanged);
    }

    /// <summary>Attach a live view as the current owner.</summary>
    public void Acquire(object view)
    {
        ArgumentNullException.ThrowIfNull(view);
        bool changed;
        lock (_gate)
        {
            // Acquiring again with the same view raises nothing. A different view replaces the
            // previous owner with no release event for the old one.
            changed = !ReferenceEquals(_owner, view);
            _owner = view;
        }
        if (changed)
        {
            Raise(NoteDocumentSessionChangeKind.OwnerChanged, view);
        }
    }

    public void Release(object view)
    {
        var changed = false;
        lock (_gate)
        {
            // A view that is not the current owner cannot clear ownership, so a late release from
            // a replaced view is ignored.
            if (ReferenceEquals(_owner, view))
            {
                _owner = null;
                changed = true;
            }
        }
        if (changed)
        {
            Raise(NoteDocumentSessionChangeKind.OwnerChanged, view);
        }
    }

    /// <summary>Call only after the current in-memory document is authoritative.</summary>
    public void Publish(object? source)
    {
        lock (_gate)
        {
            // Each publish raises the revision, for example from 4 to 5, and marks the note Saving
            // until ReportSaved or ReportSaveError.
            _revision++;
            _saveState = "Saving";
        }
        // ContentChanged is raised before SaveStateChanged. Each takes its own snapshot, so both
        // show revision 5 unless another update lands in between.
        Raise(NoteDocumentSessionChangeKind.ContentChanged, source);
        Raise(NoteDocumentSessionChangeKind.SaveStateChanged, source);
    }

    public void ReportSaved(object? source)
    {
        lock (_gate)
        {
            _saveState = "Saved";
        }
        Raise(NoteDocumentSessionChangeKind.SaveStateChanged, source);
    }

    public void ReportSaveError(object? source)
    {
        lock (_gate)
        {
            _saveState = "Error";
        }
        Raise(NoteDocumentSessionChangeKind.SaveStateChanged, source);
    }

    private void Raise(NoteDocumentSessionChangeKind kind, object? source = null)
    {
        NoteDocumentSessionChangedEventArgs args;
        lock (_gate)
        {
            // Revision and save state are copied under the lock, and the event is invoked only
            // after the lock is released.
            args = new NoteDocumentSessionChangedEventArgs(kind, source, _revision, _saveState);
        }
        Changed?.Invoke(this, args);
    }

    private void LogTextHistoryInvocation(string operation, Guid noteId, bool applied)
    {
        // Nothing is written when no log was supplied to the constructor.
        _diagnosticLog?.Write(
            $"Text history {operation}: noteId={noteId:D}; " +
            $"outcome={(applied ? "applied" : "no-op")}; " +
            $"canUndo={CanUndo(noteId).ToString().ToLowerInvariant()}; " +
            $"canRedo={CanRedo(noteId).ToString().ToLowerInvariant()}");
    }
}
