namespace Roost.Core.Models;

/// <summary>List rules of the rich editor: the list kind of text blocks and their indentation.</summary>
public static class ListEditing
{
    /// <summary>The deepest list indentation level.</summary>
    public const int MaxIndentLevel = 8;

    /// <summary>A caret position in the model: a block and a character offset in it.</summary>
    public readonly record struct Caret(int BlockIndex, int Offset);

    /// <summary>The result of <see cref="Indent"/>: whether the range held list items, and whether any level changed.</summary>
    public readonly record struct IndentResult(bool HasListItems, bool Changed);

    /// <summary>
    /// The block type for a list kind: the list item type for a list, and for <see cref="RichListKind.None"/> a
    /// paragraph in place of a list item type (other types are kept).
    /// </summary>
    public static string? TypeFor(string? type, RichListKind listKind) => listKind switch
    {
        RichListKind.Bulleted => "bulletedListItem",
        RichListKind.Numbered => "numberedListItem",
        RichListKind.Checklist => "checklistItem",
        _ => type is null or "bulletedListItem" or "numberedListItem" or "checklistItem" ? "paragraph" : type,
    };

    /// <summary>Makes the block an item of <paramref name="listKind"/> (a paragraph for None); a heading, quote or code block loses its style.</summary>
    public static void SetListKind(RichTextBlock block, RichListKind listKind)
    {
        ArgumentNullException.ThrowIfNull(block);
        // A heading, quote or code block loses its style only when it becomes a list item.
        // Switching to None keeps the style.
        if (listKind != RichListKind.None && block.Type is "heading" or "blockQuote" or "codeBlock")
        {
            block.Style = null;
        }

        block.Type = TypeFor(block.Type, listKind) ?? "paragraph";
        block.ListKind = listKind;
        // The checked state is meaningful only for checklists, so every other kind resets it.
        if (listKind != RichListKind.Checklist)
        {
            block.IsChecked = false;
        }
    }

    /// <summary>
    /// Toggles the text blocks from <paramref name="first"/> to <paramref name="last"/>: when all are already
    /// <paramref name="target"/> items they become paragraphs, otherwise they all become <paramref name="target"/> items.
    /// </summary>
    public static void ToggleListKind(RichTextDocument document, int first, int last, RichListKind target)
    {
        var blocks = TextBlocks(document, first, last);
        // An empty range removes nothing. A mixed range turns every block into the target kind.
        var remove = blocks.Count > 0 && blocks.All(block => block.ListKind == target);
        foreach (var block in blocks)
        {
            SetListKind(block, remove ? RichListKind.None : target);
        }
    }

    /// <summary>Moves the list items from <paramref name="first"/> to <paramref name="last"/> by <paramref name="delta"/> levels, within 0..<see cref="MaxIndentLevel"/>.</summary>
    public static IndentResult Indent(RichTextDocument document, int first, int last, int delta)
    {
        var items = TextBlocks(document, first, last).Where(block => block.ListKind != RichListKind.None).ToList();
        var changed = false;
        foreach (var item in items)
        {
            // The level is clamped, so level 8 indented by +1 stays 8 and does not count as a
            // change.
            var level = Math.Clamp(item.IndentLevel + delta, 0, MaxIndentLevel);
            changed |= level != item.IndentLevel;
            item.IndentLevel = level;
        }

        return new(items.Count > 0, changed);
    }

    private static List<RichTextBlock> TextBlocks(RichTextDocument document, int first, int last)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The range is clipped to the document. A reversed or out-of-range span yields no blocks,
        // and non-text blocks are skipped.
        first = Math.Max(0, first);
        last = Math.Min(document.Blocks.Count - 1, last);
        return document.Blocks.Skip(first).Take(Math.Max(0, last - first + 1))
            .Where(block => block.Type is not ("table" or "image" or "divider" or "subnoteReference" or "embeddedNote" or "fileReference" or "unsupported"))
            .ToList();
    }
}
