/*
 * Converts Markdown text into a RichTextDocument and tells whether text looks like Markdown. Parse
 * walks the lines once. It tries fence, heading, divider, list item, quote and table patterns in
 * that order and falls back to a paragraph. Fences and tables consume further lines by advancing
 * the shared loop index. Every text-bearing block gets its runs from Inline, which recurses into
 * emphasis and link labels with a template run whose flags accumulate, so nested markup combines
 * styles; Closing and LinkAt find where a span ends.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Roost.Core.Models;

/// <summary>
/// Reads Markdown into a <see cref="RichTextDocument"/>, line by line (each text line is one block, a blank line an
/// empty paragraph, so plain text keeps its lines): ATX headings, bullet, numbered and check lists indented two spaces
/// per level, fenced code, block quotes, pipe tables, dividers; bold, italic, strikethrough, code and safe links inline.
/// <see cref="RichDocumentOperations.ToMarkdown"/> writes the same form.
/// </summary>
public static partial class MarkdownDocumentCodec
{
    /// <summary>
    /// Font family set on code block text and on inline code runs.
    /// </summary>
    private const string MonoFont = "Cascadia Mono, Consolas";

    [GeneratedRegex(@"^(#{1,6})\s+(.*?)(?:\s+#+)?\s*$")]
    private static partial Regex Heading();

    /// <summary>
    /// Groups: 1 is the leading indentation, 2 a bullet marker, 3 a number of up to nine digits
    /// ending in '.' or ')', 4 the optional checkbox character, 5 the item text.
    /// </summary>
    [GeneratedRegex(@"^(\s*)(?:([-+*])|(\d{1,9})[.)])\s+(?:\[([ xX])\]\s+)?(.*)$")]
    private static partial Regex ListItem();

    [GeneratedRegex(@"^\s*(```+|~~~+)\s*([^`]*)$")]
    private static partial Regex Fence();

    /// <summary>
    /// A row of cells holding three or more dashes, each optionally wrapped in colons, with
    /// optional outer pipes; column alignment is not kept.
    /// </summary>
    [GeneratedRegex(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?\s*$")]
    private static partial Regex TableSeparator();

    /// <summary>
    /// Three or more of the same '-', '*' or '_', with spaces allowed between them, after at most
    /// three leading spaces.
    /// </summary>
    [GeneratedRegex(@"^\s{0,3}([-*_])(\s*\1){2,}\s*$")]
    private static partial Regex Divider();

    /// <summary>
    /// Any single one of these is enough: a heading, a check item, a fence, a line framed by pipes,
    /// a bold span or a link.
    /// </summary>
    [GeneratedRegex(@"(?m)^(#{1,6}\s+\S|\s*([-+*]|\d+[.)])\s+\[[ xX]\]\s|```|~~~|\s*\|.*\|\s*$)|\*\*\S[^*\n]*\*\*|\[[^\]\n]+\]\([^)\s]+\)")]
    private static partial Regex StrongSignal();

    /// <summary>
    /// Plain list or quote lines; LooksLikeMarkdown needs two of them, so one line starting with '-
    /// ' stays plain text.
    /// </summary>
    [GeneratedRegex(@"(?m)^(\s*([-+*]|\d+[.)])\s+\S|>\s?\S)")]
    private static partial Regex WeakSignal();

    /// <summary>
    /// True when the text carries Markdown structure: a heading, fence, table, check item, bold span or link, or
    /// at least two list or quote lines.
    /// </summary>
    public static bool LooksLikeMarkdown(string? text) =>
        !string.IsNullOrWhiteSpace(text) && (StrongSignal().IsMatch(text) || WeakSignal().Matches(text).Count >= 2);

    public static RichTextDocument Parse(string? text)
    {
        // Line endings are normalized first so CRLF and CR input split the same way; null or empty
        // text gives one empty line, hence one empty paragraph.
        var lines = (text ?? string.Empty).ReplaceLineEndings("\n").Split('\n');
        var blocks = new List<RichTextBlock>();
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (Fence().Match(line) is { Success: true } fence)
            {
                var code = new List<string>();
                var marker = fence.Groups[1].Value;
                // Collects lines until one starts with the opening marker after indentation;
                // without such a line the block takes the rest of the text. The loop leaves index
                // on the closing line, which the for loop's increment then skips.
                while (++index < lines.Length && !lines[index].TrimStart().StartsWith(marker, StringComparison.Ordinal))
                {
                    code.Add(lines[index]);
                }

                var language = fence.Groups[2].Value.Trim();
                blocks.Add(new RichTextBlock
                {
                    Type = "codeBlock",
                    Style = "code",
                    Payload = new RichBlockPayload { Language = language.Length > 0 ? language : "Plain text" },
                    Runs = [new RichTextRun { Text = string.Join("\n", code), FontFamily = MonoFont }],
                });
            }
            else if (Heading().Match(line) is { Success: true } heading)
            {
                // Group 1's length gives the level, and the lazy group 2 lets an optional trailing
                // run of '#' drop off: '## Title ##' becomes heading2 with 'Title'.
                blocks.Add(new RichTextBlock
                {
                    Type = "heading",
                    Style = "heading" + heading.Groups[1].Length,
                    Runs = Inline(heading.Groups[2].Value),
                });
            }
            else if (Divider().IsMatch(line))
            {
                // Tested before list items because '- - -' would also match ListItem as a bullet
                // whose text is '- -'.
                blocks.Add(new RichTextBlock { Type = "divider" });
            }
            else if (ListItem().Match(line) is { Success: true } item)
            {
                // A checkbox takes precedence over the marker, so '1. [x] a' is a checklist item;
                // the number's value is not stored.
                var kind = item.Groups[4].Success ? RichListKind.Checklist : item.Groups[2].Success ? RichListKind.Bulleted : RichListKind.Numbered;
                // Indentation counts a tab as four spaces and two spaces per level, capped at
                // MaxIndentLevel: a tab plus two spaces is 6, so level 3.
                blocks.Add(new RichTextBlock
                {
                    Type = ListEditing.TypeFor(null, kind)!,
                    ListKind = kind,
                    IsChecked = item.Groups[4].Value is "x" or "X",
                    IndentLevel = Math.Min(ListEditing.MaxIndentLevel, item.Groups[1].Value.Replace("\t", "    ").Length / 2),
                    Runs = Inline(item.Groups[5].Value),
                });
            }
            else if (line.TrimStart().StartsWith('>'))
            {
                // Drops the '>' and at most one following space; a further '>' stays in the text.
                var quote = line.TrimStart()[1..];
                blocks.Add(new RichTextBlock { Type = "blockQuote", Style = "quote", Runs = Inline(quote.StartsWith(' ') ? quote[1..] : quote) });
            }
            else if (line.Contains('|') && index + 1 < lines.Length && TableSeparator().IsMatch(lines[index + 1]) && lines[index + 1].Contains('-'))
            {
                // The first line is the header row; the separator line only confirms the table and
                // is skipped.
                var payload = new RichBlockPayload { HasHeaderRow = true };
                payload.Rows.Add(TableRow(line));
                for (index += 2; index < lines.Length && lines[index].Contains('|'); index++)
                {
                    payload.Rows.Add(TableRow(lines[index]));
                }

                // Steps back so the outer loop's increment lands on the first line after the
                // table.
                index--;
                var width = payload.Rows.Max(row => row.Cells.Count);
                // Shorter rows are padded with empty cells of one empty run: rows of 3 and 1 cells
                // get 0 and 2 cells added.
                payload.Rows.ForEach(row => row.Cells.AddRange(Enumerable.Range(0, width - row.Cells.Count).Select(_ => new RichTableCell { Runs = [new RichTextRun()] })));
                blocks.Add(new RichTextBlock { Type = "table", Payload = payload });
            }
            else
            {
                blocks.Add(new RichTextBlock { Type = "paragraph", Runs = Inline(line) });
            }
        }

        return new RichTextDocument { Blocks = blocks };
    }

    private static RichTableRow TableRow(string line)
    {
        var trimmed = line.Trim();
        trimmed = trimmed.StartsWith('|') ? trimmed[1..] : trimmed;
        // A trailing '\|' is an escaped pipe, so it is kept rather than stripped as an outer pipe.
        trimmed = trimmed.EndsWith('|') && !trimmed.EndsWith("\\|", StringComparison.Ordinal) ? trimmed[..^1] : trimmed;
        // Splits only on pipes without a backslash before them, then unescapes: '| a | b\|c |'
        // gives the cells 'a' and 'b|c'.
        var cells = Regex.Split(trimmed, @"(?<!\\)\|");
        return new RichTableRow { Cells = cells.Select(cell => new RichTableCell { Runs = Inline(cell.Trim().Replace("\\|", "|")) }).ToList() };
    }

    /// <summary>The runs of one line of inline Markdown; at least one (empty) run.</summary>
    private static List<RichTextRun> Inline(string text)
    {
        var runs = new List<RichTextRun>();
        Inline(text, new RichTextRun(), runs);
        return runs.Count == 0 ? [new RichTextRun()] : runs;
    }

    private static void Inline(string text, RichTextRun style, List<RichTextRun> runs)
    {
        // Literal characters are buffered here until a span starts; Flush then emits them with the
        // current template's formatting.
        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0)
            {
                runs.Add(Styled(style, plain.ToString()));
                plain.Clear();
            }
        }

        var index = 0;
        while (index < text.Length)
        {
            var c = text[index];
            // A backslash before punctuation or a symbol yields that character literally; before a
            // letter the backslash stays as text.
            if (c == '\\' && index + 1 < text.Length && (char.IsPunctuation(text[index + 1]) || char.IsSymbol(text[index + 1])))
            {
                plain.Append(text[index + 1]);
                index += 2;
                continue;
            }

            // A double-backtick opener is used when two backticks start here; an unmatched
            // backtick falls through as plain text.
            if (c == '`' && Closing(text, index, text[index..].StartsWith("``", StringComparison.Ordinal) ? "``" : "`") is var (codeEnd, ticks) && codeEnd > 0)
            {
                Flush();
                var code = text[(index + ticks.Length)..codeEnd];
                // Code text is not parsed further. With double ticks, one space is trimmed from
                // each side when both are present: '`` `x` ``' yields '`x`'.
                var run = Styled(style, ticks.Length == 2 && code.Length > 1 && code[0] == ' ' && code[^1] == ' ' ? code[1..^1] : code);
                run.FontFamily = MonoFont;
                runs.Add(run);
                index = codeEnd + ticks.Length;
                continue;
            }

            // Tildes count only when doubled; a lone '~' stays plain.
            var marker = c switch
            {
                '*' or '_' when index + 1 < text.Length && text[index + 1] == c => new string(c, 2),
                '*' or '_' => c.ToString(),
                '~' when index + 1 < text.Length && text[index + 1] == '~' => "~~",
                _ => null,
            };
            // An opener must be followed by a non-space, an '_' must not sit inside a word, and a
            // closer must exist.
            if (marker is not null && index + marker.Length < text.Length && !char.IsWhiteSpace(text[index + marker.Length])
                && !(c == '_' && index > 0 && char.IsLetterOrDigit(text[index - 1]))
                && Closing(text, index, marker) is var (end, _) && end > 0)
            {
                Flush();
                var inner = Styled(style, string.Empty);
                // Flags are ORed onto a copy of the template, so inner spans keep outer styles:
                // '**a *b***' gives 'a ' in bold and 'b' in bold italic.
                inner.Bold |= marker is "**" or "__";
                inner.Italic |= marker is "*" or "_";
                inner.Strikethrough |= marker == "~~";
                Inline(text[(index + marker.Length)..end], inner, runs);
                index = end + marker.Length;
                continue;
            }

            if (c == '[' && LinkAt(text, index) is var (label, target, linkEnd) && linkEnd > 0)
            {
                Flush();
                var linked = Styled(style, string.Empty);
                // An unsafe target is dropped and the label keeps any enclosing link; the label
                // text is still shown.
                linked.Hyperlink = SafeLinkProtocols.IsSafe(target) ? target : style.Hyperlink;
                Inline(label, linked, runs);
                index = linkEnd;
                continue;
            }

            plain.Append(c);
            index++;
        }

        Flush();
    }

    // The index of the closing marker, not preceded by whitespace or a backslash; -1 when there is none.
    private static (int End, string Marker) Closing(string text, int start, string marker)
    {
        // Starts one past the opener so a span holds at least one character; a found index is
        // therefore never 0, which is why callers test for a value above 0.
        for (var index = start + marker.Length + 1; index <= text.Length - marker.Length; index++)
        {
            // Outside code spans, an escaped character cannot close.
            if (text[index - 1] == '\\' && marker != "`" && marker != "``")
            {
                continue;
            }

            // Non-code closers need a non-space before them, and a single-character closer must
            // not be followed by the same character.
            if (string.CompareOrdinal(text, index, marker, 0, marker.Length) == 0
                && (marker[0] == '`' || !char.IsWhiteSpace(text[index - 1]))
                && (marker.Length == 2 || index + 1 >= text.Length || text[index + 1] != marker[0]))
            {
                // "***x***": the bold marker closes at the last two stars, the italic one inside it.
                while (marker.Length == 2 && index + 2 < text.Length && text[index + 2] == marker[0])
                {
                    index++;
                }

                return (index, marker);
            }
        }

        return (-1, marker);
    }

    // [label](target): the label may hold inline markup; the target ends at the matching parenthesis.
    private static (string Label, string Target, int End) LinkAt(string text, int start)
    {
        // Counts brackets from the opening one; depth returns to zero at its matching ']', and
        // escaped characters are skipped.
        var depth = 0;
        for (var index = start; index < text.Length; index++)
        {
            if (text[index] == '\\')
            {
                index++;
                continue;
            }

            depth += text[index] == '[' ? 1 : text[index] == ']' ? -1 : 0;
            if (depth != 0)
            {
                continue;
            }

            // The ']' must be followed directly by '(', or there is no link.
            if (index + 1 >= text.Length || text[index + 1] != '(')
            {
                return (string.Empty, string.Empty, -1);
            }

            // The target runs to the next ')' and is trimmed; End points just past that
            // parenthesis.
            var close = text.IndexOf(')', index + 2);
            return close < 0
                ? (string.Empty, string.Empty, -1)
                : (text[(start + 1)..index], text[(index + 2)..close].Trim(), close + 1);
        }

        return (string.Empty, string.Empty, -1);
    }

    /// <summary>
    /// Copies the template's formatting onto a new run that carries the given text.
    /// </summary>
    private static RichTextRun Styled(RichTextRun style, string text) => new()
    {
        Text = text,
        Bold = style.Bold,
        Italic = style.Italic,
        Strikethrough = style.Strikethrough,
        Hyperlink = style.Hyperlink,
        FontFamily = style.FontFamily,
    };
}
