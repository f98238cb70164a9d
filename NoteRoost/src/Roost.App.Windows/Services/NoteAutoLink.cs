/*
 * Finds web-address-like tokens in paragraph text and wraps them in WPF Hyperlink elements.
 * NoteAutoLinkDetector scans a plain string with one regular expression, filters each hit by its
 * neighbouring characters and trims trailing punctuation, and returns offsets into that string
 * with a normalized http or https address. NoteAutoLinkFormatter walks the paragraphs of a
 * FlowDocument, reads each paragraph's text through a TextRange, runs the detector, maps each
 * offset back to a TextPointer and builds a Hyperlink over that span. The offsets only line up
 * because the pointer walk counts text runs and line breaks the same way TextRange.Text renders
 * them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using NoteRoost.Services;
using FlowDocument = System.Windows.Documents.FlowDocument;

namespace NoteRoost.Views;

/// <summary>One detected textual link in visible document text.</summary>
public sealed record AutoLinkMatch(
    int Start,
    int Length,
    string Text,
    string NavigateUri)
{
    /// <summary>
    /// Checks the visible text, not NavigateUri, because NavigateUri always carries a scheme once
    /// detection has normalized it.
    /// </summary>
    public bool HasExplicitScheme =>
        Text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        Text.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Conservative detector for bare webpage links. The optional scheme is deliberately
/// included: pasted "https://example.com" with no path must become clickable exactly
/// like "example.com/page". Email addresses and ordinary sentence punctuation are
/// not converted into hyperlinks.
/// </summary>
public static class NoteAutoLinkDetector
{
    /// <summary>
    /// Matches an optional http or https prefix, one or more dot-ended labels of letters, digits
    /// and inner hyphens, a 2 to 63 letter final label, and an optional path from a slash up to
    /// whitespace or an angle bracket; NonBacktracking keeps matching time linear in the input
    /// length.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LinkPattern = new(
        @"(?:(?:https?://)?(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,62}[A-Za-z0-9])?\.)+[A-Za-z]{2,63}(?:/[^\s<>]*)?)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.NonBacktracking);

    /// <summary>
    /// Returns hits left to right, and null input yields an empty list; Start indexes the original
    /// string while Length and Text describe the trimmed candidate.
    /// </summary>
    public static IReadOnlyList<AutoLinkMatch> Find(string? text)
    {
        var results = new List<AutoLinkMatch>();
        var source = text ?? string.Empty;

        foreach (System.Text.RegularExpressions.Match match in LinkPattern.Matches(source))
        {
            // Reject matches that continue a word, an identifier or an email address.
            if (match.Index > 0)
            {
                var previous = source[match.Index - 1];
                if (char.IsLetterOrDigit(previous) || previous is '@' or '_')
                {
                    continue;
                }
            }

            // Only the end is trimmed, so Start stays valid: "see example.com/page)." keeps
            // "example.com/page".
            var candidate = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
            if (candidate.Length == 0)
            {
                continue;
            }

            var hasExplicitScheme =
                candidate.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            // A bare host that runs straight into an identifier or call character
            // remains ordinary text.
            var endIndex = match.Index + match.Length;
            // This tests the character after the untrimmed match, so "obj.Method(" and
            // "file.txt_backup" stay plain text while a scheme-prefixed link is never rejected
            // here.
            if (!hasExplicitScheme &&
                endIndex < source.Length &&
                source[endIndex] is '_' or '$' or '(' or '[')
            {
                continue;
            }

            if (!Uri.TryCreate(
                    hasExplicitScheme ? candidate : "https://" + candidate,
                    UriKind.Absolute,
                    out var uri) ||
                uri.Scheme is not ("http" or "https"))
            {
                continue;
            }

            results.Add(new AutoLinkMatch(
                match.Index,
                candidate.Length,
                candidate,
                uri.AbsoluteUri));
        }

        return results;
    }
}

/// <summary>
/// Converts bare webpage URLs in ordinary text to clickable hyperlinks while
/// preserving explicit links, exact display text, line structure, and code blocks.
/// </summary>
public static class NoteAutoLinkFormatter
{
    public static bool Apply(FlowDocument document)
    {
        // The lazy paragraph walk is finished before any inline content is rewritten.
        return ApplyChangedParagraphs(EnumerateParagraphs(document.Blocks).ToList());
    }

    public static bool ApplyChangedParagraphs(IEnumerable<Paragraph> paragraphs)
    {
        var changed = false;

        // Distinct keeps a paragraph passed twice from being processed twice.
        foreach (var paragraph in paragraphs.Distinct().ToList())
        {
            if (CodeTextClassifier.IsCodeBlock(paragraph)) continue;

            // TextRange.Text renders a LineBreak as Environment.NewLine, which GetTextPosition
            // counts the same way so detector offsets map to the right pointers.
            var paragraphText = new TextRange(
                paragraph.ContentStart,
                paragraph.ContentEnd).Text;
            var matches = NoteAutoLinkDetector.Find(paragraphText);
            if (matches.Count == 0) continue;

            // Only suppress bare tokens in code-like prose. A pasted native hyperlink has an
            // explicit scheme and remains authoritative even in code-like text.
            var contextIsCodeLike = matches.Any(match => !match.HasExplicitScheme)
                && CodeTextClassifier.IsCodeLikeTextExcluding(
                    paragraphText,
                    matches.Select(match => (match.Start, match.Length)));

            // Working from the last match backward means each new Hyperlink only alters content
            // after the offsets still to be resolved.
            foreach (var match in matches.OrderByDescending(item => item.Start))
            {
                if (contextIsCodeLike && !match.HasExplicitScheme) continue;

                var matchStart = match.Start;
                var start = GetTextPosition(
                    paragraph.ContentStart,
                    paragraph.ContentEnd,
                    matchStart);
                var end = GetTextPosition(
                    paragraph.ContentStart,
                    paragraph.ContentEnd,
                    matchStart + match.Length);
                // A null pointer means the offset could not be mapped onto the paragraph's text,
                // so that match is left alone.
                if (start is null || end is null) continue;

                // Never stack links.
                if (FindHyperlink(start.Parent) is not null ||
                    FindHyperlink(end.Parent) is not null)
                {
                    continue;
                }

                try
                {
                    // The Hyperlink constructor taking two pointers inserts the element into the
                    // document around that span, so the instance itself is not kept.
                    _ = new Hyperlink(start, end)
                    {
                        NavigateUri = new Uri(match.NavigateUri),
                        ToolTip = "Ctrl+Click to open " + match.NavigateUri,
                        Cursor = Cursors.Hand,
                    };
                    changed = true;
                }
                catch (ArgumentException)
                {
                    // Paragraph content changed between detection and conversion.
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Recurses into list items, sections and table cells; any other block kind contributes no
    /// paragraphs.
    /// </summary>
    private static IEnumerable<Paragraph> EnumerateParagraphs(BlockCollection blocks)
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
                        foreach (var paragraph in EnumerateParagraphs(item.Blocks))
                            yield return paragraph;
                    }
                    break;

                case Section section:
                    foreach (var paragraph in EnumerateParagraphs(section.Blocks))
                        yield return paragraph;
                    break;

                case Table table:
                    foreach (var cell in table.RowGroups
                                 .SelectMany(group => group.Rows)
                                 .SelectMany(row => row.Cells))
                    {
                        foreach (var paragraph in EnumerateParagraphs(cell.Blocks))
                            yield return paragraph;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Walks context positions from start, subtracting each text run's length and each LineBreak's
    /// newline length from offset, and returns the pointer where the remainder falls inside a run;
    /// for "ab", a LineBreak, then "x.io", offset 4 spends 2 on "ab" and 2 on the break, then
    /// resolves at the start of "x.io".
    /// </summary>
    private static TextPointer? GetTextPosition(
        TextPointer start,
        TextPointer end,
        int offset)
    {
        var current = start;
        var remaining = offset;

        while (current is not null && current.CompareTo(end) <= 0)
        {
            if (current.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                var runText = current.GetTextInRun(LogicalDirection.Forward);
                if (remaining <= runText.Length)
                {
                    return current.GetPositionAtOffset(remaining);
                }

                remaining -= runText.Length;
            }
            else if (current.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart &&
                     current.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
            {
                // On Windows this subtracts 2, matching the "\r\n" TextRange.Text produces for the
                // break.
                remaining -= Environment.NewLine.Length;
            }

            var next = current.GetNextContextPosition(LogicalDirection.Forward);
            // Stops when no further position exists or the walk stops advancing.
            if (next is null || next.CompareTo(current) == 0) break;
            current = next;
        }

        // An offset used up exactly without landing in a run, such as one just after a trailing
        // line break, maps to the paragraph end; any leftover means the offset lies beyond the
        // counted text.
        return remaining == 0 ? end : null;
    }

    /// <summary>
    /// Climbs logical parents through content elements and stops at the first Hyperlink, or returns
    /// null at the first ancestor that is not a content element.
    /// </summary>
    private static Hyperlink? FindHyperlink(DependencyObject? current)
    {
        while (current is not null)
        {
            switch (current)
            {
                case Hyperlink hyperlink:
                    return hyperlink;
                case FrameworkContentElement element:
                    current = element.Parent;
                    break;
                default:
                    return null;
            }
        }

        return null;
    }
}
