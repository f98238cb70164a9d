/*
 * Deletes the editor's current selection in a detached RichTextDocument model rebuilt from the
 * flow document, leaving the flow document untouched. TryCreate maps the selection endpoints to
 * model block indexes and editable character offsets. When an endpoint is not in a mapped
 * paragraph, it falls back to deleting every block the selection fully covers. It then runs
 * TryDeleteRange on a freshly built model and reports where the caret belongs. TryDeleteRange
 * edits the model in place by slicing runs at the offsets and merging the kept pieces.
 * TryRestoreCaret places the caret at a given block index and offset by enumerating the editor's
 * blocks again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using Roost.Core.Models;

namespace NoteRoost.Services;

/// <summary>
/// Applies keyboard/IME selection deletion to the detached RichTextDocument model
/// when that model exactly mirrors the current flow-document blocks.
/// </summary>
public static class ModelBackedSelectionDeletion
{
    /// <summary>
    /// The caret fields hold the start of the deleted range, the point where the caret should land
    /// after deletion.
    /// </summary>
    public sealed record Result(RichTextDocument Document, int CaretBlockIndex, int CaretCharacterOffset);

    public static bool TryCreate(RichTextBox editor, out Result? result)
    {
        result = null;
        if (editor.IsReadOnly || editor.Selection.IsEmpty)
            return false;

        var startParagraph = editor.Selection.Start.Paragraph;
        var endParagraph = editor.Selection.End.Paragraph;
        // Each unit is a flow-document block that owns a model block, in model order, so a list
        // index doubles as a RichTextDocument block index; the count check after the model is
        // built relies on this.
        var modelUnits = EnumerateModelUnits(editor.Document).ToList();
        // FindIndex gives -1 when an endpoint's paragraph is null or is not one of the model
        // units.
        var startBlock = modelUnits.FindIndex(unit => ReferenceEquals(unit.Paragraph, startParagraph));
        var endBlock = modelUnits.FindIndex(unit => ReferenceEquals(unit.Paragraph, endParagraph));

        int startOffset, endOffset;
        if (startBlock >= 0 && endBlock >= startBlock && startParagraph is not null && endParagraph is not null)
        {
            startOffset = RichTextDocumentAdapter.GetEditableOffset(startParagraph, editor.Selection.Start);
            endOffset = RichTextDocumentAdapter.GetEditableOffset(endParagraph, editor.Selection.End);
        }
        else
        {
            // Only blocks lying wholly inside the selection count here, so partly covered blocks
            // are left alone. Offsets 0 and int.MaxValue mean whole blocks, and TryDeleteRange
            // clamps the latter to the end block's length.
            var affectedBlocks = modelUnits
                .Select((unit, index) => new { unit.Block, Index = index })
                .Where(item => editor.Selection.Start.CompareTo(item.Block.ContentStart) <= 0
                    && editor.Selection.End.CompareTo(item.Block.ContentEnd) >= 0)
                .Select(item => item.Index)
                .ToArray();
            if (affectedBlocks.Length == 0)
                return false;

            startBlock = affectedBlocks[0];
            endBlock = affectedBlocks[^1];
            startOffset = 0;
            endOffset = int.MaxValue;
        }

        // If the rebuilt model's block count differs from the unit count, indexes would not line
        // up, so the deletion is refused.
        var document = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        if (document.Blocks.Count != modelUnits.Count
            || !TryDeleteRange(document, startBlock, startOffset, endBlock, endOffset))
            return false;

        result = new Result(document, startBlock, startOffset);
        return true;
    }

    /// <summary>
    /// Mutates the document and returns true on success, or returns false for out-of-range or
    /// reversed block indexes and for a reversed range within one block; endOffset is exclusive.
    /// </summary>
    public static bool TryDeleteRange(RichTextDocument document, int startBlock, int startOffset, int endBlock, int endOffset)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (startBlock < 0 || endBlock < startBlock || endBlock >= document.Blocks.Count)
            return false;

        var start = document.Blocks[startBlock];
        var end = document.Blocks[endBlock];
        var startLength = RunLength(start.Runs);
        var endLength = RunLength(end.Runs);
        // Clamping turns the fallback's int.MaxValue into the block's full text length and
        // negative offsets into 0.
        startOffset = Math.Clamp(startOffset, 0, startLength);
        endOffset = Math.Clamp(endOffset, 0, endLength);
        if (startBlock == endBlock && endOffset < startOffset)
            return false;

        var startSupportsInline = SupportsInlineText(start);
        var endSupportsInline = SupportsInlineText(end);
        // A block without inline text cannot be partly deleted, so it is removed whole whatever
        // the offsets; an empty block is added if none remain.
        if (startBlock == endBlock && !startSupportsInline)
        {
            document.Blocks.RemoveAt(startBlock);
            if (document.Blocks.Count == 0)
                document.Blocks.Add(new RichTextBlock());
            return true;
        }

        // The start block and all middle blocks go. If the end block has inline text, its tail
        // after endOffset moves into the start block's slot: with startBlock 1, endBlock 3 and
        // endOffset 4 of 10, the end block keeps characters 4 to 10 at index 1, and indexes 2 and
        // 3 are removed.
        if (!startSupportsInline)
        {
            if (!endSupportsInline)
                document.Blocks.RemoveRange(startBlock, endBlock - startBlock + 1);
            else
            {
                end.Runs = Slice(end.Runs, endOffset, endLength).ToList();
                if (end.Runs.Count == 0)
                    end.Runs.Add(new RichTextRun());
                document.Blocks[startBlock] = end;
                document.Blocks.RemoveRange(startBlock + 1, endBlock - startBlock);
            }

            if (document.Blocks.Count == 0)
                document.Blocks.Add(new RichTextBlock());
            return true;
        }

        // Start text before startOffset and end text after endOffset are joined in the start
        // block, which keeps its own type: "Hello" at 2 and "World" at 3 give "He" plus "ld", and
        // the pieces merge into one run when formatting matches.
        var retainedStart = Slice(start.Runs, 0, startOffset).ToList();
        var retainedEnd = Slice(end.Runs, endOffset, endLength).ToList();
        start.Runs = MergeAdjacent(retainedStart.Concat(retainedEnd)).ToList();
        // An empty run keeps the block from having no runs.
        if (start.Runs.Count == 0)
            start.Runs.Add(new RichTextRun());

        if (endBlock > startBlock)
            document.Blocks.RemoveRange(startBlock + 1, endBlock - startBlock);
        return true;
    }

    /// <summary>
    /// The block index is clamped to the existing units; false is returned when there are none or
    /// the chosen unit is not a Paragraph.
    /// </summary>
    public static bool TryRestoreCaret(RichTextBox editor, int blockIndex, int characterOffset)
    {
        var modelUnits = EnumerateModelUnits(editor.Document).ToList();
        if (modelUnits.Count == 0)
            return false;

        var paragraph = modelUnits[Math.Clamp(blockIndex, 0, modelUnits.Count - 1)].Paragraph;
        if (paragraph is null)
            return false;

        var caret = RichTextDocumentAdapter.GetEditablePosition(paragraph, characterOffset);
        editor.Selection.Select(caret, caret);
        return true;
    }

    private static IEnumerable<ModelUnit> EnumerateModelUnits(FlowDocument document)
        => RichTextDocumentAdapter.GetModelBlockOwners(document)
            .Select(owner => new ModelUnit((Block)owner, owner as Paragraph));

    private sealed record ModelUnit(Block Block, Paragraph? Paragraph);

    /// <summary>
    /// A null Text counts as zero characters.
    /// </summary>
    private static int RunLength(IEnumerable<RichTextRun> runs) => runs.Sum(run => run.Text?.Length ?? 0);

    /// <summary>
    /// Any other type string, including unknown ones, is treated as a block without inline text and
    /// is deleted whole.
    /// </summary>
    private static bool SupportsInlineText(RichTextBlock block) => block.Type is "paragraph" or "codeBlock" or "heading"
        or "bulletedListItem" or "numberedListItem" or "checklistItem" or "blockQuote";

    /// <summary>
    /// Yields clones of the run parts overlapping the block character range [start, end). For runs
    /// "abc" and "defg" sliced 2 to 5, the first gives "c" (indexes 2 to 3) and the second gives
    /// "de" (sliceStart clamps to 0, sliceEnd to 2).
    /// </summary>
    private static IEnumerable<RichTextRun> Slice(IReadOnlyList<RichTextRun> runs, int start, int end)
    {
        var position = 0;
        foreach (var run in runs)
        {
            var text = run.Text ?? string.Empty;
            var runStart = position;
            var runEnd = position += text.Length;
            var sliceStart = Math.Max(0, start - runStart);
            var sliceEnd = Math.Min(text.Length, end - runStart);
            if (sliceEnd > sliceStart)
                yield return CloneRun(run, text[sliceStart..sliceEnd]);
        }
    }

    /// <summary>
    /// A run whose formatting matches the last yielded run has its text appended to that run
    /// instead of being yielded, so the yielded objects are mutated. Callers here pass clones from
    /// Slice, so the source runs are not altered.
    /// </summary>
    private static IEnumerable<RichTextRun> MergeAdjacent(IEnumerable<RichTextRun> runs)
    {
        RichTextRun? previous = null;
        foreach (var run in runs)
        {
            if (previous is not null && SameFormatting(previous, run))
                previous.Text += run.Text;
            else
            {
                previous = run;
                yield return run;
            }
        }
    }

    private static bool SameFormatting(RichTextRun left, RichTextRun right)
        => left.FontFamily == right.FontFamily && left.FontSize == right.FontSize
            && left.Bold == right.Bold && left.Italic == right.Italic
            && left.Underline == right.Underline && left.Strikethrough == right.Strikethrough
            && left.ForegroundColor == right.ForegroundColor && left.HighlightColor == right.HighlightColor
            && left.Hyperlink == right.Hyperlink && ExtensionDataEqual(left.Extensions, right.Extensions);

    /// <summary>
    /// Both null, or the same instance, counts as equal. Otherwise the counts must match and every
    /// key must exist in both, with values compared by their ToString text.
    /// </summary>
    private static bool ExtensionDataEqual(Dictionary<string, System.Text.Json.JsonElement>? left,
        Dictionary<string, System.Text.Json.JsonElement>? right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left is null || right is null || left.Count != right.Count)
            return false;
        return left.All(pair => right.TryGetValue(pair.Key, out var other) && pair.Value.ToString() == other.ToString());
    }

    /// <summary>
    /// Extension values are cloned with JsonElement.Clone, so the copy stays valid independently of
    /// the source's JsonDocument.
    /// </summary>
    private static RichTextRun CloneRun(RichTextRun source, string text) => new()
    {
        Text = text,
        FontFamily = source.FontFamily,
        FontSize = source.FontSize,
        Bold = source.Bold,
        Italic = source.Italic,
        Underline = source.Underline,
        Strikethrough = source.Strikethrough,
        ForegroundColor = source.ForegroundColor,
        HighlightColor = source.HighlightColor,
        Hyperlink = source.Hyperlink,
        Extensions = source.Extensions?.ToDictionary(pair => pair.Key, pair => pair.Value.Clone())
    };
}
