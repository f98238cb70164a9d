/*
 * Edits the checklist structure of a RichTextDocument's block list in place. It toggles a list
 * kind over a set of blocks, adds a new item on Enter, turns an empty item back into a plain
 * block, and spreads pasted multi-line text across new checklist blocks. Methods that take a block
 * index return the index of the last block they touched, or the input index when they make no
 * edit.
 */
using Roost.Core.Models;

namespace NoteRoost.Views;

public static class ChecklistEditorPolicy
{
    public static void ToggleListKind(
        RichTextDocument document,
        IEnumerable<int> blockIndexes,
        RichListKind target)
    {
        // Duplicate and out-of-range indexes are dropped so each block is set once; if nothing is
        // left, the document is not changed.
        var indexes = blockIndexes
            .Distinct()
            .Where(index => index >= 0 && index < document.Blocks.Count)
            .ToArray();
        // Kinds are removed only when every chosen block already has the target kind. For example,
        // a mix of checklist and plain blocks with target Checklist turns them all into checklist
        // blocks.
        bool shouldRemove = indexes.Length > 0
            && indexes.All(index => document.Blocks[index].ListKind == target);
        foreach (int index in indexes)
            ListEditing.SetListKind(
                document.Blocks[index],
                shouldRemove ? RichListKind.None : target);
    }

    public static int PressEnter(RichTextDocument document, int blockIndex)
    {
        if (blockIndex < 0 || blockIndex >= document.Blocks.Count
            || document.Blocks[blockIndex].ListKind != RichListKind.Checklist)
            return blockIndex;

        var block = document.Blocks[blockIndex];
        // An item whose runs are all null or empty, or that has no runs at all, becomes a plain
        // block instead of adding another item.
        if (block.Runs.All(run => string.IsNullOrEmpty(run.Text)))
        {
            ListEditing.SetListKind(block, RichListKind.None);
            return blockIndex;
        }

        // The new item keeps the current indent and starts with one empty run; the current block's
        // text is not split.
        document.Blocks.Insert(blockIndex + 1, new RichTextBlock
        {
            Type = "checklistItem",
            ListKind = RichListKind.Checklist,
            IndentLevel = block.IndentLevel,
            Runs = [new RichTextRun()]
        });
        return blockIndex + 1;
    }

    public static bool ExitEmptyItem(RichTextDocument document, int blockIndex)
    {
        if (blockIndex < 0 || blockIndex >= document.Blocks.Count) return false;
        var block = document.Blocks[blockIndex];
        if (block.ListKind != RichListKind.Checklist
            || block.Runs.Any(run => !string.IsNullOrEmpty(run.Text)))
            return false;

        ListEditing.SetListKind(block, RichListKind.None);
        return true;
    }

    public static int PasteLines(RichTextDocument document, int blockIndex, string text)
    {
        if (blockIndex < 0 || blockIndex >= document.Blocks.Count
            || document.Blocks[blockIndex].ListKind != RichListKind.Checklist)
            return blockIndex;

        // CRLF is replaced first so it counts as one break, then any lone CR; for example "a\r\nb"
        // gives ["a","b"].
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        // Single-line text makes no edit.
        if (lines.Length < 2) return blockIndex;

        var original = document.Blocks[blockIndex];
        // The first line is added as a new run at the end of the current block.
        original.Runs = [.. original.Runs, new RichTextRun { Text = lines[0] }];
        for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
        {
            document.Blocks.Insert(blockIndex + lineIndex, new RichTextBlock
            {
                ListKind = RichListKind.Checklist,
                IndentLevel = original.IndentLevel,
                Runs = [new RichTextRun { Text = lines[lineIndex] }]
            });
        }
        // For example, three lines pasted at index 4 insert blocks at 5 and 6, and 6 is returned.
        return blockIndex + lines.Length - 1;
    }
}
