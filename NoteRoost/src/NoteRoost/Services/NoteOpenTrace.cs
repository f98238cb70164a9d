/*
 * Traces each note open from the row click to the visually-ready point and writes every step to
 * CrashDiagnosticJournal. BoundaryClick stores a per-note boundary id that later boundary events
 * reuse. Begin starts an operation, closes every older unfinished one as stale and raises a shared
 * pending count. Mark and BeginLoad record intermediate stages, and Complete or Discard end an
 * operation and lower the count. All state lives in static concurrent dictionaries keyed by
 * operation or note id, and stage calls for an id that Begin never returned are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NoteRoost.Services;

/// <summary>Bounded instrumentation for the channel-click to visually-ready open window.</summary>
internal static class NoteOpenTrace
{
    /// <summary>
    /// Per-operation record. Stale and Completed are plain fields set by Begin, Discard and
    /// Complete.
    /// </summary>
    private sealed class State
    {
        public required Guid OperationId { get; init; }
        public required Guid NoteId { get; init; }
        public required long StartedTicks { get; init; }
        public bool Stale;
        public bool Completed;
    }

    /// <summary>
    /// Keyed by operation id. Begin adds entries and nothing here removes them, so finished
    /// operations can still be found by Mark.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, State> States = new();
    /// <summary>
    /// Maps a note id to the operation most recently begun for it, and BeginLoad reads it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Guid> LatestByNote = new();
    /// <summary>
    /// Maps a note id to its newest click boundary, so a later click on the same note replaces the
    /// earlier one.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Guid> LatestBoundaryByNote = new();
    /// <summary>
    /// Counts operations begun but not yet completed, staled or discarded. It changes only through
    /// Interlocked and is read with Volatile.Read.
    /// </summary>
    private static int _pending;

    // Records the first user gesture before any note state is emitted for the target.
    public static Guid BoundaryClick(Guid noteId, string surface)
    {
        // Each click gets a fresh boundary, so events from two clicks on the same note can be told
        // apart.
        var boundary = Guid.NewGuid();
        LatestBoundaryByNote[noteId] = boundary;
        CrashDiagnosticJournal.Record("note-navigation-boundary",
            ("boundaryId", boundary), ("stage", "row-click-received"), ("noteId", noteId),
            ("surface", surface), ("timestampUtc", DateTimeOffset.UtcNow));
        return boundary;
    }

    public static void BoundaryForNote(Guid noteId, string stage, long generation = 0)
    {
        // Nothing is recorded when no click has been seen for this note.
        if (!LatestBoundaryByNote.TryGetValue(noteId, out var boundary)) return;
        CrashDiagnosticJournal.Record("note-navigation-boundary",
            ("boundaryId", boundary), ("stage", stage), ("noteId", noteId),
            ("generation", generation), ("timestampUtc", DateTimeOffset.UtcNow));
    }

    public static Guid Begin(Guid noteId, bool attached, int characterCount, int approximateBlocks)
    {
        var operationId = Guid.NewGuid();
        // Only one open is treated as live. Every unfinished older operation, whatever its note,
        // is closed and counted down before the new one is added.
        foreach (var older in States.Values.Where(item => !item.Completed && item.OperationId != operationId))
        {
            older.Stale = true;
            if (!older.Completed)
            {
                older.Completed = true;
                // The logged pending value is clamped at zero.
                var stalePending = Math.Max(0, Interlocked.Decrement(ref _pending));
                Record("note-open-staled", older, ("supersededBy", operationId), ("pending", stalePending));
            }
        }

        var state = new State { OperationId = operationId, NoteId = noteId,
            StartedTicks = Stopwatch.GetTimestamp() };
        // The operation is registered before the boundary and start events, so Mark and BeginLoad
        // can already find it.
        States[operationId] = state;
        LatestByNote[noteId] = operationId;
        if (LatestBoundaryByNote.TryGetValue(noteId, out var boundary))
        {
            CrashDiagnosticJournal.Record("note-navigation-boundary",
                ("boundaryId", boundary), ("stage", "primary-navigation-request-created"),
                ("noteId", noteId), ("operationId", operationId),
                ("timestampUtc", DateTimeOffset.UtcNow));
        }
        var pending = Interlocked.Increment(ref _pending);
        Record("note-open-start", state, ("clickTimestampUtc", DateTimeOffset.UtcNow),
               ("noteType", attached ? "Attached" : "General"), ("characterCount", characterCount),
               ("approximateBlocks", approximateBlocks), ("pending", pending),
               ("anotherOpenInProgress", pending > 1));
        return operationId;
    }

    public static void Mark(Guid operationId, string stage, long durationMs = 0,
        params (string Name, object? Value)[] extra)
    {
        // Unknown ids are ignored, but completed or stale ones still record. This is how Complete
        // logs visually-ready after setting Completed.
        if (!States.TryGetValue(operationId, out var state)) return;
        var fields = new List<(string Name, object? Value)>
        {
            ("durationMs", durationMs),
            ("elapsedMs", Elapsed(state))
        };
        fields.AddRange(extra);
        // The event name is the stage prefixed with note-open-, so stage load-primary-start
        // becomes note-open-load-primary-start.
        Record("note-open-" + stage, state, fields.ToArray());
    }

    // Establishes the active generation before a repository or parser task can fault.
    public static Guid? BeginLoad(Guid noteId)
    {
        // Returns null when no open was begun for the note. Otherwise it returns the latest id
        // even if that id has since been staled, and records the stale flag.
        if (!LatestByNote.TryGetValue(noteId, out var id) || !States.TryGetValue(id, out var state))
            return null;
        Mark(id, "load-primary-start", 0, ("stale", state.Stale),
            ("pending", Volatile.Read(ref _pending)));
        return id;
    }

    // Ownership handoff or an unexpected exception must release a superseded generation.
    public static void Discard(Guid? operationId, string reason)
    {
        // Null, unknown or already finished ids are no-ops, so discarding twice or after Complete
        // leaves the pending count unchanged.
        if (operationId is not { } id ||
            !States.TryGetValue(id, out var state) || state.Completed) return;
        state.Stale = true;
        state.Completed = true;
        var pending = Math.Max(0, Interlocked.Decrement(ref _pending));
        Record("note-open-discarded", state, ("reason", reason), ("pending", pending));
    }

    public static void Complete(Guid noteId, Guid? operationId)
    {
        // Uses the same guard as Discard, so only the first of Complete or Discard counts an
        // operation down.
        if (operationId is not { } id ||
            !States.TryGetValue(id, out var state) || state.Completed) return;
        state.Completed = true;
        var pending = Math.Max(0, Interlocked.Decrement(ref _pending));
        var elapsed = Elapsed(state);
        // The elapsed value also serves as durationMs. For example, 2500 ms sets both flags and
        // also triggers the SLOW event below.
        Mark(id, "visually-ready", elapsed, ("totalClickToVisuallyReadyMs", elapsed),
            ("stale", state.Stale), ("pending", pending), ("finalVisibleNoteId", noteId),
            ("flagOver500ms", elapsed > 500), ("flagOver2s", elapsed > 2000));
        if (LatestBoundaryByNote.TryGetValue(noteId, out var boundary))
        {
            CrashDiagnosticJournal.Record("note-navigation-boundary",
                ("boundaryId", boundary), ("stage", "visually-ready"), ("noteId", noteId),
                ("operationId", id), ("elapsedMs", elapsed),
                ("timestampUtc", DateTimeOffset.UtcNow));
        }
        if (elapsed > 2000)
        {
            Record("note-open-SLOW", state, ("obviousSlowOpen", true),
                   ("totalMs", elapsed), ("pending", pending));
        }
        // Fire-and-forget, so the caller does not wait for the drain snapshots.
        _ = RecordDrainAsync(state);
    }

    private static async Task RecordDrainAsync(State state)
    {
        // Delays of 1000 ms and then 4000 ms place the two snapshots about 1 s and 5 s after
        // ready.
        await Task.Delay(1000).ConfigureAwait(false);
        Record("note-open-post-ready-drain", state, ("window", "plus1s"),
               ("pending", Volatile.Read(ref _pending)));
        await Task.Delay(4000).ConfigureAwait(false);
        Record("note-open-post-ready-drain", state, ("window", "plus5s"),
               ("pending", Volatile.Read(ref _pending)));
    }

    /// <summary>
    /// Converts Stopwatch ticks to whole milliseconds, truncating. With a frequency of 10,000,000
    /// ticks per second, 25,000,000 ticks give 2500.
    /// </summary>
    private static long Elapsed(State state) =>
        (long)((Stopwatch.GetTimestamp() - state.StartedTicks) * 1000.0 / Stopwatch.Frequency);

    private static void Record(string eventName, State state,
        params (string Name, object? Value)[] extra)
    {
        // Every event starts with operation id, note id and UTC timestamp, followed by the
        // caller's fields in their given order.
        var fields = new List<(string, object?)>
        {
            ("operationId", state.OperationId), ("noteId", state.NoteId),
            ("timestampUtc", DateTimeOffset.UtcNow)
        };
        fields.AddRange(extra);
        CrashDiagnosticJournal.Record(eventName, fields.ToArray());
    }
}
