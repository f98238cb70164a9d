/*
 * Keeps per-note undo and redo stacks of serialized rich-text snapshots paired with caret
 * positions. Push records a before/after pair and clears redo. TryUndo and TryRedo move the top
 * entry between the stacks only when the caller's current document matches the snapshot that entry
 * expects, and return the opposite snapshot deserialized with its caret. Matching falls back to a
 * comparison with block, row and cell IDs renumbered, so documents rebuilt with fresh IDs still
 * match.
 */
using Roost.Core.Models;

namespace NoteRoost.Services;

public sealed record RichDocumentHistoryResult(
    RichTextDocument Document,
    int CaretBlockIndex,
    int CaretCharacterOffset);

public sealed class RichDocumentEditHistory
{
    /// <summary>
    /// A note's state is created on its first Push; the query methods treat an unknown note as
    /// having empty history and do not create one.
    /// </summary>
    private readonly Dictionary<Guid, State> _states = [];

    public bool CanUndo(Guid noteId)
        => _states.TryGetValue(noteId, out var state) && state.Undo.Count > 0;

    public bool CanRedo(Guid noteId)
        => _states.TryGetValue(noteId, out var state) && state.Redo.Count > 0;

    /// <summary>
    /// Unlike CanUndo, this also requires the top entry's After snapshot to match the current
    /// document, which is the same test TryUndo applies.
    /// </summary>
    public bool IsUndoApplicable(Guid noteId, RichTextDocument current)
        => _states.TryGetValue(noteId, out var state)
            && state.Undo.Count > 0
            && Matches(current, state.Undo.Peek().After);

    public bool IsRedoApplicable(Guid noteId, RichTextDocument current)
        => _states.TryGetValue(noteId, out var state)
            && state.Redo.Count > 0
            && Matches(current, state.Redo.Peek().Before);

    /// <summary>
    /// Records nothing and returns false when both documents serialize identically, or when their
    /// plain text is equal and they match once generated IDs are normalised.
    /// </summary>
    public bool Push(
        Guid noteId,
        RichTextDocument before,
        RichTextDocument after,
        int beforeBlock,
        int beforeOffset,
        int afterBlock,
        int afterOffset)
    {
        var serializedBefore = RichTextDocumentCodec.Serialize(before);
        var serializedAfter = RichTextDocumentCodec.Serialize(after);
        if (string.Equals(serializedBefore, serializedAfter, StringComparison.Ordinal))
        {
            return false;
        }

        if (string.Equals(
                RichTextDocumentCodec.ToPlainText(before),
                RichTextDocumentCodec.ToPlainText(after),
                StringComparison.Ordinal)
            && Matches(after, serializedBefore))
        {
            return false;
        }

        var state = GetState(noteId);
        state.Undo.Push(new Entry(
            serializedBefore,
            serializedAfter,
            beforeBlock,
            beforeOffset,
            afterBlock,
            afterOffset));
        // A new edit discards the redo branch.
        state.Redo.Clear();
        return true;
    }

    public bool TryUndo(Guid noteId, RichTextDocument current, out RichDocumentHistoryResult? result)
    {
        result = null;
        if (!_states.TryGetValue(noteId, out var state) || state.Undo.Count == 0)
        {
            return false;
        }

        // Peek comes before Pop so that a document that no longer matches the entry's After
        // snapshot leaves both stacks untouched.
        var entry = state.Undo.Peek();
        if (!Matches(current, entry.After))
        {
            return false;
        }

        state.Undo.Pop();
        state.Redo.Push(entry);
        // Undo restores the Before snapshot together with the caret recorded before the edit.
        result = Read(entry.Before, entry.BeforeBlock, entry.BeforeOffset);
        return result is not null;
    }

    public bool TryRedo(Guid noteId, RichTextDocument current, out RichDocumentHistoryResult? result)
    {
        result = null;
        if (!_states.TryGetValue(noteId, out var state) || state.Redo.Count == 0)
        {
            return false;
        }

        var entry = state.Redo.Peek();
        if (!Matches(current, entry.Before))
        {
            return false;
        }

        state.Redo.Pop();
        state.Undo.Push(entry);
        // Redo restores the After snapshot together with the caret recorded after the edit.
        result = Read(entry.After, entry.AfterBlock, entry.AfterOffset);
        return result is not null;
    }

    /// <summary>
    /// Drops both stacks for the note and returns whether any history existed.
    /// </summary>
    public bool Clear(Guid noteId) => _states.Remove(noteId);

    private State GetState(Guid noteId)
    {
        if (!_states.TryGetValue(noteId, out var state))
        {
            _states[noteId] = state = new();
        }

        return state;
    }

    private static bool Matches(RichTextDocument document, string expected)
    {
        if (string.Equals(RichTextDocumentCodec.Serialize(document), expected, StringComparison.Ordinal))
        {
            return true;
        }

        // Undo/redo restores equal content without loss, but block, row, and
        // cell IDs are always regenerated. Compare the model with those
        // generated identifiers normalised away and remain fail-closed for any
        // actual content or payload change.
        var expectedResult = RichTextDocumentCodec.Deserialize(expected);
        // An expected snapshot that does not deserialize as supported never matches.
        return expectedResult.IsSupported
            && expectedResult.Document is not null
            && string.Equals(
                SerializeWithoutGeneratedIds(document),
                SerializeWithoutGeneratedIds(expectedResult.Document),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// The serialize/deserialize round trip produces a separate copy, so renaming its IDs leaves
    /// the caller's document unchanged. An unsupported round trip yields an empty string.
    /// </summary>
    private static string SerializeWithoutGeneratedIds(RichTextDocument document)
    {
        var roundTrip = RichTextDocumentCodec.Deserialize(
            RichTextDocumentCodec.Serialize(document));
        if (!roundTrip.IsSupported || roundTrip.Document is null)
        {
            return string.Empty;
        }

        var blockIndex = 0;
        var rowIndex = 0;
        var cellIndex = 0;
        foreach (var block in roundTrip.Document.Blocks)
        {
            NormalizeGeneratedIds(block, ref blockIndex, ref rowIndex, ref cellIndex);
        }

        return RichTextDocumentCodec.Serialize(roundTrip.Document);
    }

    /// <summary>
    /// Assigns IDs in depth-first order, giving each parent its number before its children, with
    /// row and cell counters running across the whole document. For example, a 2x2 table block
    /// followed by a paragraph gets history-block-0, rows 0–1 and cells 0–3, and the paragraph gets
    /// history-block-1, so documents with the same shape get the same IDs.
    /// </summary>
    private static void NormalizeGeneratedIds(
        RichTextBlock block,
        ref int blockIndex,
        ref int rowIndex,
        ref int cellIndex)
    {
        block.Id = $"history-block-{blockIndex++}";
        foreach (var child in block.Children)
        {
            NormalizeGeneratedIds(child, ref blockIndex, ref rowIndex, ref cellIndex);
        }

        // Blocks without row payloads have no row or cell IDs to rename.
        if (block.Payload?.Rows is null)
        {
            return;
        }

        foreach (var row in block.Payload.Rows)
        {
            row.Id = $"history-row-{rowIndex++}";
            foreach (var cell in row.Cells)
            {
                cell.Id = $"history-cell-{cellIndex++}";
            }
        }
    }

    /// <summary>
    /// Unsupported or empty results give null, which makes TryUndo and TryRedo return false.
    /// </summary>
    private static RichDocumentHistoryResult? Read(string json, int block, int offset)
    {
        var result = RichTextDocumentCodec.Deserialize(json);
        return result.IsSupported && result.Document is not null
            ? new(result.Document, block, offset)
            : null;
    }

    /// <summary>
    /// Before and After hold serialized documents; each block/offset pair is the caret position on
    /// that side.
    /// </summary>
    private sealed record Entry(
        string Before,
        string After,
        int BeforeBlock,
        int BeforeOffset,
        int AfterBlock,
        int AfterOffset);

    private sealed class State
    {
        public Stack<Entry> Undo { get; } = new();
        public Stack<Entry> Redo { get; } = new();
    }
}
