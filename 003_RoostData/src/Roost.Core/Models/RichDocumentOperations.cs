namespace Roost.Core.Models;

/// <summary>The result of <see cref="RichDocumentOperations.ExtractHeadingSection"/>.</summary>
/// <param name="Title">The heading's text, the title of the new Embedded Note.</param>
/// <param name="Child">A new document holding a copy of the section, heading included.</param>
/// <param name="Parent">The parent document: with the section replaced by a "subnoteReference" block when moved, else unchanged.</param>
public sealed record RichHeadingSectionExtraction(string Title, RichTextDocument Child, RichTextDocument Parent);

/// <summary>Pure editing operations on <see cref="RichTextDocument"/>.</summary>
public static class RichDocumentOperations
{
    /// <summary>
    /// Inserts <paramref name="block"/> at a caret position: before the block at <paramref name="blockIndex"/> when
    /// the offset is at its start, after it when the offset is at or past its end (<see cref="int.MaxValue"/>),
    /// otherwise the text block is split at <paramref name="characterOffset"/> and the new block goes between the parts.
    /// </summary>
    /// <returns>The index the block was inserted at.</returns>
    public static int InsertBlockAtTextPosition(RichTextDocument document, int blockIndex, int characterOffset, RichTextBlock block)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(block);
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(block);
            return 0;
        }

        blockIndex = Math.Clamp(blockIndex, 0, document.Blocks.Count - 1);
        var target = document.Blocks[blockIndex];
        var length = target.Runs.Sum(run => run.Text.Length);
        if (characterOffset <= 0 && length > 0)
        {
            document.Blocks.Insert(blockIndex, block);
            return blockIndex;
        }

        if (characterOffset >= length)
        {
            document.Blocks.Insert(blockIndex + 1, block);
            return blockIndex + 1;
        }

        // Split: the head keeps the block's identity, the tail is a copy with a new id that takes the children.
        var tail = RichTextDocumentCodec.CloneBlock(target);
        tail.Id = Guid.NewGuid().ToString("N");
        target.Runs = SliceRuns(target.Runs, 0, characterOffset);
        tail.Runs = SliceRuns(tail.Runs, characterOffset, length);
        target.Children = [];
        document.Blocks.Insert(blockIndex + 1, block);
        document.Blocks.Insert(blockIndex + 2, tail);
        return blockIndex + 1;
    }

    /// <summary>
    /// Takes the section of the top-level heading <paramref name="headingBlockId"/>: the heading and the blocks after it
    /// up to the next heading of the same or a higher level. When <paramref name="move"/> is true the section is
    /// replaced in the parent by a reference to <paramref name="childNoteId"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">The heading is gone, or the section holds Embedded Note references (they have one owner).</exception>
    public static RichHeadingSectionExtraction ExtractHeadingSection(RichTextDocument document, string headingBlockId, Guid childNoteId, bool move)
    {
        ArgumentNullException.ThrowIfNull(document);
        var start = document.Blocks.FindIndex(block => block.Id == headingBlockId && block.Type == "heading");
        if (start < 0)
        {
            throw new InvalidOperationException("The heading no longer exists in the document.");
        }

        var level = HeadingLevel(document.Blocks[start]);
        var end = start + 1;
        while (end < document.Blocks.Count
               && !(document.Blocks[end].Type == "heading" && HeadingLevel(document.Blocks[end]) <= level))
        {
            end++;
        }

        var section = document.Blocks.GetRange(start, end - start);
        if (RichTextDocumentCodec.EnumerateBlocks(new RichTextDocument { Blocks = section })
            .Any(block => block.Type == "subnoteReference"))
        {
            throw new InvalidOperationException("The section contains Embedded Notes; move them out of the section first.");
        }

        var title = RichTextDocumentCodec.RunText(document.Blocks[start].Runs).Trim();
        if (title.Length == 0)
        {
            title = "Embedded Note";
        }

        var child = RichTextDocumentCodec.Clone(new RichTextDocument { Blocks = section });
        if (!move)
        {
            return new(title, child, document);
        }

        var parent = RichTextDocumentCodec.Clone(document);
        parent.Blocks.RemoveRange(start, end - start);
        parent.Blocks.Insert(start, new RichTextBlock
        {
            Type = "subnoteReference",
            Payload = new RichBlockPayload { NoteId = childNoteId, Title = title },
        });
        return new(title, child, parent);
    }

    /// <summary>The outline level of a heading block, from its style: "headingN" is N, "title" and unknown styles are 1.</summary>
    internal static int HeadingLevel(RichTextBlock block)
    {
        var style = block.Style?.ToLowerInvariant();
        if (style is { Length: 8 } && style.StartsWith("heading", StringComparison.Ordinal) && style[7] is >= '1' and <= '6')
        {
            return style[7] - '0';
        }

        return style switch
        {
            "subtitle" => 2,
            "section" => 4,
            "subsection" => 5,
            _ => 1,
        };
    }

    // Cuts the runs to the text range [from, to); the runs are changed in place.
    private static List<RichTextRun> SliceRuns(List<RichTextRun> runs, int from, int to)
    {
        var result = new List<RichTextRun>();
        var position = 0;
        foreach (var run in runs)
        {
            var length = run.Text.Length;
            var start = Math.Max(from, position);
            var end = Math.Min(to, position + length);
            if (end > start)
            {
                run.Text = run.Text.Substring(start - position, end - start);
                result.Add(run);
            }

            position += length;
        }

        return result;
    }
}
