/*
 * Marks paragraphs of a FlowDocument as having no linguistic content by setting their local
 * Language to "zxx", and counts the text left unmarked. ApplyTo classifies every paragraph,
 * including those nested in lists, sections and table cells, then marks code paragraphs plus
 * non-sentence paragraphs whose nearest non-blank neighbours are both code. Update reclassifies
 * single paragraphs against the marks their neighbours already carry. Clear removes the marks, and
 * IsTagged reads only the locally set value.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;

namespace NoteRoost.Services;

public static class ProofingExclusion
{
    public static readonly XmlLanguage NoProofing = XmlLanguage.GetLanguage("zxx");

    public static void ApplyTo(FlowDocument document)
    {
        // The flattened list is indexed so neighbour lookups work; neighbours follow document
        // order and can cross list or table boundaries.
        var paragraphs = new List<Paragraph>();
        paragraphs.AddRange(Paragraphs(document.Blocks));
        // All classifications are computed first, so the bridging pass sees raw classifier results
        // rather than marks set earlier in the same pass.
        var code = new bool[paragraphs.Count];
        for (var i = 0; i < paragraphs.Count; i++)
        {
            code[i] = CodeTextClassifier.IsCode(paragraphs[i]);
        }
        for (var i = 0; i < paragraphs.Count; i++)
        {
            // Example: with code = [true, false, false, true] and paragraph 2 blank, index 1 finds
            // code at 0 going back and, after skipping 2, code at 3 going forward, so it is marked
            // unless it looks like a sentence.
            var between = !code[i] && IsBetweenCode(paragraphs, code, i);
            SetTagged(paragraphs[i], code[i] || between);
        }
    }

    public static void Update(IEnumerable<Paragraph> paragraphs)
    {
        foreach (var paragraph in paragraphs)
        {
            Update(paragraph);
        }
    }

    /// <summary>
    /// Unlike ApplyTo, bridging here uses only the immediate sibling blocks and their existing
    /// marks; a missing or non-Paragraph neighbour counts as unmarked.
    /// </summary>
    public static void Update(Paragraph paragraph)
    {
        var code = CodeTextClassifier.IsCode(paragraph);
        if (!code && !CodeTextClassifier.LooksLikeSentence(paragraph))
        {
            code = IsTagged(paragraph.PreviousBlock as Paragraph) && IsTagged(paragraph.NextBlock as Paragraph);
        }
        SetTagged(paragraph, code);
    }

    /// <summary>
    /// Clearing the local value lets each paragraph inherit its language again.
    /// </summary>
    public static void Clear(FlowDocument document)
    {
        foreach (var paragraph in Paragraphs(document.Blocks))
        {
            SetTagged(paragraph, false);
        }
    }

    public static int CountProofedCharacters(FlowDocument document)
    {
        var count = 0;
        foreach (var paragraph in Paragraphs(document.Blocks))
        {
            if (!IsTagged(paragraph))
            {
                count += CodeTextClassifier.TextLength(paragraph);
            }
        }
        return count;
    }

    public static bool IsTagged(Paragraph paragraph)
    {
        // ReadLocalValue ignores a language inherited from a parent, and a null paragraph yields
        // false.
        return paragraph?.ReadLocalValue(FrameworkContentElement.LanguageProperty) is XmlLanguage language
            && language == NoProofing;
    }

    private static void SetTagged(Paragraph paragraph, bool code)
    {
        // The property is written only when the marked state actually changes.
        var tagged = IsTagged(paragraph);
        if (code && !tagged)
        {
            paragraph.Language = NoProofing;
        }
        else if (!code && tagged)
        {
            paragraph.ClearValue(FrameworkContentElement.LanguageProperty);
        }
    }

    private static bool IsBetweenCode(List<Paragraph> paragraphs, bool[] code, int index)
    {
        // Walks outward in the given direction, skipping blank paragraphs; reaching either end
        // returns false, so a paragraph at a document edge is never bridged.
        bool NearestIsCode(int step)
        {
            for (var i = index + step; i >= 0 && i < paragraphs.Count; i += step)
            {
                if (!CodeTextClassifier.IsBlank(paragraphs[i]))
                {
                    return code[i];
                }
            }
            return false;
        }

        if (CodeTextClassifier.LooksLikeSentence(paragraphs[index]))
        {
            return false;
        }

        return NearestIsCode(-1) && NearestIsCode(1);
    }

    /// <summary>
    /// Block types other than these four, such as BlockUIContainer, contribute no paragraphs.
    /// </summary>
    private static IEnumerable<Paragraph> Paragraphs(IEnumerable<Block> blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    yield return paragraph;
                    break;
                case List list:
                    foreach (ListItem item in list.ListItems)
                    {
                        foreach (var paragraph in Paragraphs(item.Blocks))
                        {
                            yield return paragraph;
                        }
                    }
                    break;
                case Section section:
                    foreach (var paragraph in Paragraphs(section.Blocks))
                    {
                        yield return paragraph;
                    }
                    break;
                case Table table:
                    foreach (var group in table.RowGroups)
                    {
                        foreach (TableRow row in group.Rows)
                        {
                            foreach (TableCell cell in row.Cells)
                            {
                                foreach (var paragraph in Paragraphs(cell.Blocks))
                                {
                                    yield return paragraph;
                                }
                            }
                        }
                    }
                    break;
            }
        }
    }
}
