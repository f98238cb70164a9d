using System.Text;
using System.Text.RegularExpressions;

namespace Roost.Core.Models;

/// <summary>The result of <see cref="RichDocumentOperations.ExtractHeadingSection"/>.</summary>
/// <param name="Title">The heading's text, the title of the new Embedded Note.</param>
/// <param name="Child">A new document holding a copy of the section, heading included.</param>
/// <param name="Parent">The parent document: with the section replaced by a "subnoteReference" block when moved, else unchanged.</param>
public sealed record RichHeadingSectionExtraction(string Title, RichTextDocument Child, RichTextDocument Parent);

/// <summary>A heading of the document outline.</summary>
public sealed record RichOutlineItem(string BlockId, string Title, int Level);

/// <summary>A find hit: <paramref name="Start"/> and <paramref name="Length"/> count characters within the run at <paramref name="RunIndex"/>.</summary>
public sealed record RichFindMatch(int BlockIndex, string BlockId, int RunIndex, int Start, int Length);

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
        // An empty document takes the block as its only one, whatever the offsets.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(block);
            return 0;
        }

        // Out-of-range indexes target the first or last block.
        blockIndex = Math.Clamp(blockIndex, 0, document.Blocks.Count - 1);
        var target = document.Blocks[blockIndex];
        var length = target.Runs.Sum(run => run.Text.Length);
        // An empty block is never preceded: offset 0 equals its length there, so the new block
        // goes after it.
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
        // The tail was cloned first because SliceRuns changes runs in place. With "abcdef" and
        // offset 2, the head keeps "ab" and the tail holds "cdef".
        target.Runs = SliceRuns(target.Runs, 0, characterOffset);
        tail.Runs = SliceRuns(tail.Runs, characterOffset, length);
        // Without this the children would appear under both halves.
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
        // Only top-level blocks are searched; a heading nested in another block is not found.
        var start = document.Blocks.FindIndex(block => block.Id == headingBlockId && block.Type == "heading");
        if (start < 0)
        {
            throw new InvalidOperationException("The heading no longer exists in the document.");
        }

        var level = HeadingLevel(document.Blocks[start]);
        var end = start + 1;
        // Lower levels stay in the section: under a heading2 a heading3 is kept, while the next
        // heading2, subtitle or title ends it.
        while (end < document.Blocks.Count
               && !(document.Blocks[end].Type == "heading" && HeadingLevel(document.Blocks[end]) <= level))
        {
            end++;
        }

        var section = document.Blocks.GetRange(start, end - start);
        // Nested blocks are checked too, so a reference inside a child block also stops the
        // extraction.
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
            // Without a move, the caller's own document instance is returned as the parent.
            return new(title, child, document);
        }

        // The parent is cloned before the section is cut, so the caller's document stays as it
        // was.
        var parent = RichTextDocumentCodec.Clone(document);
        parent.Blocks.RemoveRange(start, end - start);
        parent.Blocks.Insert(start, new RichTextBlock
        {
            Type = "subnoteReference",
            Payload = new RichBlockPayload { NoteId = childNoteId, Title = title },
        });
        return new(title, child, parent);
    }

    private static readonly string[] _headingStyles =
        ["title", "subtitle", "heading1", "heading2", "heading3", "heading4", "heading5", "heading6", "section", "subsection"];

    /// <summary>
    /// Gives a text block the style of the style picker: "normal" (paragraph, or the block's list item type),
    /// a heading style ("title", "subtitle", "headingN", "section", "subsection"), "quote" or "code".
    /// </summary>
    public static void ApplyTextStyle(RichTextBlock block, string styleId)
    {
        ArgumentNullException.ThrowIfNull(block);
        // A null id means "normal"; any id not matched below also ends up as normal text.
        var style = styleId?.Trim().ToLowerInvariant() ?? "normal";
        if (_headingStyles.Contains(style))
        {
            block.Type = "heading";
            block.Style = style;
            block.ListKind = RichListKind.None;
            block.IsChecked = false;
            // Per-run font sizes are cleared only for headings; quote and code blocks keep them.
            block.Runs.ForEach(run => run.FontSize = null);
            return;
        }

        // Normal text clears Style, so a former heading, quote or code style does not linger.
        block.Style = style switch { "quote" => "quote", "code" => "code", _ => null };
        if (block.Style is not null)
        {
            block.Type = style == "quote" ? "blockQuote" : "codeBlock";
            block.ListKind = RichListKind.None;
            block.IsChecked = false;
            return;
        }

        block.Type = ListEditing.TypeFor(null, block.ListKind)!;
    }

    /// <summary>The style picker id of a block, the inverse of <see cref="ApplyTextStyle"/>.</summary>
    public static string GetTextStyleId(RichTextBlock block) => block.Type switch
    {
        "heading" => block.Style?.ToLowerInvariant() is { } style && _headingStyles.Contains(style) ? style : "heading1",
        "blockQuote" => "quote",
        "codeBlock" => "code",
        _ => "normal",
    };

    /// <summary>The headings of the document (nested blocks included), in order.</summary>
    public static IEnumerable<RichOutlineItem> BuildOutline(RichTextDocument document) =>
        RichTextDocumentCodec.EnumerateBlocks(document)
            .Where(block => block.Type == "heading")
            .Select(block => new RichOutlineItem(block.Id, RichTextDocumentCodec.RunText(block.Runs).Trim() is { Length: > 0 } title ? title : "Untitled heading", HeadingLevel(block)))
            .ToList();

    /// <summary>A "table" block of empty cells.</summary>
    public static RichTextBlock CreateTable(int rows, int columns, bool hasHeaderRow)
    {
        // The smallest table is one row by one column.
        ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        var payload = new RichBlockPayload { HasHeaderRow = hasHeaderRow };
        for (var row = 0; row < rows; row++)
        {
            payload.Rows.Add(new RichTableRow { Cells = Enumerable.Range(0, columns).Select(_ => EmptyCell()).ToList() });
        }

        return new RichTextBlock { Type = "table", Payload = payload };
    }

    /// <summary>A table from lines of tab-separated cells; short rows are padded to the widest.</summary>
    public static RichTextBlock TableFromTabDelimited(string text, bool hasHeaderRow)
    {
        // Null text gives one row with one empty cell. A trailing line break adds a row of empty
        // cells: "a\tb\n" gives two rows of two cells.
        var lines = (text ?? string.Empty).ReplaceLineEndings("\n").Split('\n');
        // Width is that of the widest line: "a\tb\tc\nd" gives rows of three, the second being "d"
        // and two empty cells.
        var width = lines.Max(line => line.Split('\t').Length);
        var payload = new RichBlockPayload { HasHeaderRow = hasHeaderRow };
        foreach (var line in lines)
        {
            var cells = line.Split('\t');
            payload.Rows.Add(new RichTableRow
            {
                Cells = Enumerable.Range(0, width)
                    .Select(index => new RichTableCell { Runs = [new RichTextRun { Text = index < cells.Length ? cells[index] : string.Empty }] })
                    .ToList(),
            });
        }

        return new RichTextBlock { Type = "table", Payload = payload };
    }

    /// <summary>Adds an empty row after <paramref name="afterRowIndex"/> (-1: at the top).</summary>
    public static void AddTableRow(RichTextBlock table, int afterRowIndex)
    {
        var rows = TableRows(table);
        // The cast to int? makes Max return null for a table with no rows, so the new row gets one
        // cell instead of throwing.
        var width = Math.Max(1, rows.Max(row => (int?)row.Cells.Count) ?? 0);
        rows.Insert(Math.Clamp(afterRowIndex + 1, 0, rows.Count),
            new RichTableRow { Cells = Enumerable.Range(0, width).Select(_ => EmptyCell()).ToList() });
    }

    /// <summary>Adds an empty column after <paramref name="afterColumnIndex"/> (-1: at the left) in every row.</summary>
    public static void AddTableColumn(RichTextBlock table, int afterColumnIndex)
    {
        foreach (var row in TableRows(table))
        {
            // Clamped per row: in a ragged table, a row shorter than the index gets the new cell
            // at its end.
            row.Cells.Insert(Math.Clamp(afterColumnIndex + 1, 0, row.Cells.Count), EmptyCell());
        }
    }

    /// <exception cref="InvalidOperationException">The table has a single row (delete the table instead).</exception>
    public static void DeleteTableRow(RichTextBlock table, int rowIndex)
    {
        var rows = TableRows(table);
        if (rows.Count <= 1)
        {
            throw new InvalidOperationException("A table keeps at least one row; delete the table instead.");
        }

        rows.RemoveAt(Math.Clamp(rowIndex, 0, rows.Count - 1));
    }

    /// <exception cref="InvalidOperationException">The table has a single column (delete the table instead).</exception>
    public static void DeleteTableColumn(RichTextBlock table, int columnIndex)
    {
        var rows = TableRows(table);
        // Throws only if no row has two cells; single-cell rows are skipped below, so no row is
        // left empty.
        if (rows.All(row => row.Cells.Count <= 1))
        {
            throw new InvalidOperationException("A table keeps at least one column; delete the table instead.");
        }

        foreach (var row in rows.Where(row => row.Cells.Count > 1))
        {
            // An index past a short row's end removes that row's last cell.
            row.Cells.RemoveAt(Math.Clamp(columnIndex, 0, row.Cells.Count - 1));
        }
    }

    /// <summary>
    /// Replaces every occurrence of <paramref name="find"/> in the text of all blocks, their children, table cells and
    /// attachments. A match spanning several runs is replaced by text in the formatting of the run where it starts.
    /// </summary>
    /// <returns>The number of replacements.</returns>
    public static int ReplaceAll(RichTextDocument document, string find, string replacement, bool matchCase, bool wholeWord)
    {
        ArgumentNullException.ThrowIfNull(document);
        // An empty pattern would match at every position, so an empty term replaces nothing.
        if (string.IsNullOrEmpty(find))
        {
            return 0;
        }

        var pattern = Regex.Escape(find);
        // Lookarounds are used instead of \b, so a term that starts or ends with punctuation, such
        // as "c#", still counts as a whole word before a space.
        var regex = new Regex(wholeWord ? $@"(?<!\w){pattern}(?!\w)" : pattern,
            (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant);
        var count = 0;
        foreach (var runs in AllRunLists(document.Blocks))
        {
            // The replacement is inserted as plain text, not as a regex substitution, so "$1"
            // stays literal; a null replacement deletes the matches.
            count += Replace(runs, regex, replacement ?? string.Empty);
        }

        return count;
    }

    /// <summary>A paragraph holding <paramref name="text"/>.</summary>
    public static RichTextBlock PlainTextBlock(string text) =>
        new() { Type = "paragraph", Runs = [new RichTextRun { Text = text ?? string.Empty }] };

    /// <summary>Deep copies of <paramref name="blocks"/> with new block, row and cell ids, so they can join another document.</summary>
    public static List<RichTextBlock> DeepCopyBlocks(IEnumerable<RichTextBlock> blocks)
    {
        var copy = RichTextDocumentCodec.Clone(new RichTextDocument { Blocks = blocks.ToList() });
        foreach (var block in RichTextDocumentCodec.EnumerateBlocks(copy))
        {
            // Nested blocks get new ids as well, because every enumerated block is visited.
            block.Id = Guid.NewGuid().ToString("N");
            foreach (var row in block.Payload?.Rows ?? [])
            {
                row.Id = Guid.NewGuid().ToString("N");
                row.Cells.ForEach(cell => cell.Id = Guid.NewGuid().ToString("N"));
            }
        }

        return copy.Blocks;
    }

    /// <summary>A document of plain text: one paragraph per line.</summary>
    public static RichTextDocument Parse(string? plainText) => RichTextDocumentCodec.FromPlainText(plainText);

    /// <summary>
    /// The Markdown form of the document, one line per text block (the form <see cref="MarkdownDocumentCodec.Parse"/> reads back):
    /// headings, list items (indented two spaces per level), quotes, fenced code, pipe tables (first row as header),
    /// dividers, images as <c>![alt](name)</c>, Embedded Note references as their title; bold, italic, strikethrough,
    /// code and links inline.
    /// </summary>
    public static string ToMarkdown(RichTextDocument? document)
    {
        var lines = new List<string>();
        var numbers = new Dictionary<int, int>();
        foreach (var block in RichTextDocumentCodec.EnumerateBlocks(document))
        {
            // Numbering restarts after anything but a deeper list or a numbered item of the same level.
            foreach (var level in numbers.Keys.Where(level => level > block.IndentLevel
                || block.ListKind == RichListKind.None || level == block.IndentLevel && block.ListKind != RichListKind.Numbered).ToList())
            {
                // With "1. a", "2. b", a paragraph and another numbered item, the last item is
                // written as "1.".
                numbers.Remove(level);
            }

            // Only list items use the indent; other blocks are written flush left.
            var indent = new string(' ', Math.Max(0, block.IndentLevel) * 2);
            switch (block.Type)
            {
                case "heading":
                    lines.Add(new string('#', HeadingLevel(block)) + " " + InlineMarkdown(block.Runs));
                    break;
                case "blockQuote":
                    lines.Add("> " + InlineMarkdown(block.Runs));
                    break;
                case "codeBlock":
                    var language = block.Payload?.Language is { Length: > 0 } name && name != "Plain text" ? name : string.Empty;
                    lines.Add("```" + language);
                    // Trailing line breaks are trimmed so the closing fence follows the last code
                    // line.
                    lines.Add(RichTextDocumentCodec.RunText(block.Runs).ReplaceLineEndings("\n").TrimEnd('\n'));
                    lines.Add("```");
                    break;
                // A table without rows, like an image without a payload, falls to the default case
                // and is written as a paragraph of its runs.
                case "table" when block.Payload is { Rows.Count: > 0 } table:
                    var width = table.Rows.Max(row => row.Cells.Count);
                    string Row(RichTableRow row) => "| " + string.Join(" | ", Enumerable.Range(0, width)
                        .Select(index => index < row.Cells.Count ? InlineMarkdown(row.Cells[index].Runs).Replace("|", "\\|").ReplaceLineEndings(" ") : string.Empty)) + " |";
                    // The first row is always the header line, whether or not HasHeaderRow is set.
                    lines.Add(Row(table.Rows[0]));
                    lines.Add("|" + string.Concat(Enumerable.Repeat(" --- |", width)));
                    lines.AddRange(table.Rows.Skip(1).Select(Row));
                    break;
                case "divider":
                    lines.Add("---");
                    break;
                case "image" when block.Payload is { } image:
                    // Only spaces in the name are encoded; the alt text falls back to the display
                    // name.
                    lines.Add($"![{Escape(image.AltText ?? image.DisplayName ?? string.Empty)}]({image.DisplayName?.Replace(" ", "%20")})");
                    break;
                case "subnoteReference":
                    lines.Add(Escape(block.Payload?.Title ?? "Embedded Note"));
                    break;
                default:
                    var marker = block.ListKind switch
                    {
                        RichListKind.Bulleted => "- ",
                        RichListKind.Numbered => $"{(numbers[block.IndentLevel] = numbers.GetValueOrDefault(block.IndentLevel) + 1)}. ",
                        RichListKind.Checklist => block.IsChecked ? "- [x] " : "- [ ] ",
                        _ => null,
                    };
                    // Plain paragraphs take no indent, and only they are checked for text that
                    // would read back as a block marker.
                    lines.Add(marker is null ? EscapeLineStart(InlineMarkdown(block.Runs)) : indent + marker + InlineMarkdown(block.Runs));
                    break;
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>The outline level of a heading block, from its style: "headingN" is N, "title" and unknown styles are 1.</summary>
    internal static int HeadingLevel(RichTextBlock block)
    {
        var style = block.Style?.ToLowerInvariant();
        // Length 8 allows a single digit only: "heading7" is outside 1 to 6 and "heading10" has
        // nine characters, so both are level 1.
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

    private static RichTableCell EmptyCell() => new() { Runs = [new RichTextRun()] };

    private static List<RichTableRow> TableRows(RichTextBlock table) =>
        table?.Payload is { } payload && table.Type == "table"
            ? payload.Rows
            : throw new InvalidOperationException("The block is not a table.");

    private static IEnumerable<List<RichTextRun>> AllRunLists(IEnumerable<RichTextBlock> blocks)
    {
        foreach (var block in RichTextDocumentCodec.EnumerateBlocks(new RichTextDocument { Blocks = blocks.ToList() }))
        {
            yield return block.Runs;
            foreach (var cell in block.Payload?.Rows.SelectMany(row => row.Cells) ?? [])
            {
                yield return cell.Runs;
            }

            if (block.Payload?.Attachment is { } attachment)
            {
                foreach (var runs in AllRunLists([attachment]))
                {
                    yield return runs;
                }
            }
        }
    }

    // Replaces the matches of one block's text, last first, so earlier positions stay valid.
    private static int Replace(List<RichTextRun> runs, Regex regex, string replacement)
    {
        // Matches are found once on the joined text of all runs, so a match may span several runs.
        var matches = regex.Matches(RichTextDocumentCodec.RunText(runs));
        for (var index = matches.Count - 1; index >= 0; index--)
        {
            var match = matches[index];
            var position = 0;
            var inserted = false;
            foreach (var run in runs)
            {
                var runStart = position;
                position += run.Text.Length;
                var from = Math.Max(match.Index, runStart);
                var to = Math.Min(match.Index + match.Length, position);
                if (to <= from)
                {
                    continue;
                }

                var text = run.Text.Remove(from - runStart, Math.Max(0, to - from));
                // The replacement goes into the first run the match touches, and later runs only
                // lose their part. Runs "ab" (bold) and "cd", with "bc" replaced by "X", become
                // "aX" (bold) and "d".
                run.Text = inserted ? text : text.Insert(from - runStart, replacement);
                inserted = true;
            }
        }

        // Runs emptied by a replacement are dropped, but one run always remains; a single run is
        // left in place even when empty.
        if (matches.Count > 0 && runs.Count > 1)
        {
            runs.RemoveAll(run => run.Text.Length == 0);
            if (runs.Count == 0)
            {
                runs.Add(new RichTextRun());
            }
        }

        return matches.Count;
    }

    private static string InlineMarkdown(IEnumerable<RichTextRun> runs)
    {
        var builder = new StringBuilder();
        foreach (var group in GroupByLink(runs))
        {
            var text = string.Concat(group.Runs.Select(RunMarkdown));
            // Spaces and closing parentheses are encoded so the link target ends at the right
            // parenthesis.
            builder.Append(group.Link is null ? text : $"[{text}]({group.Link.Replace(" ", "%20").Replace(")", "%29")})");
        }

        return builder.ToString();
    }

    private static IEnumerable<(string? Link, List<RichTextRun> Runs)> GroupByLink(IEnumerable<RichTextRun> runs)
    {
        (string? Link, List<RichTextRun> Runs)? current = null;
        // Empty runs are skipped so they neither split a link group nor add markers.
        foreach (var run in runs.Where(run => run.Text.Length > 0))
        {
            // A link that SafeLinkProtocols rejects is written as plain text.
            var link = SafeLinkProtocols.IsSafe(run.Hyperlink) ? run.Hyperlink : null;
            if (current is { } open && open.Link == link)
            {
                open.Runs.Add(run);
                continue;
            }

            if (current is { } done)
            {
                yield return done;
            }

            current = (link, [run]);
        }

        if (current is { } last)
        {
            yield return last;
        }
    }

    // Markers go inside the run's surrounding spaces: "** bold **" is not Markdown.
    private static string RunMarkdown(RichTextRun run)
    {
        var core = run.Text.Trim();
        if (core.Length == 0)
        {
            return run.Text;
        }

        // The lead is the whitespace before the first visible character: a bold run "  bold "
        // gives lead "  ", core "bold", trail " " and the result "  **bold** ".
        var lead = run.Text[..run.Text.IndexOf(core[0])];
        var trail = run.Text[(lead.Length + core.Length)..];
        if (run.FontFamily?.Contains("Mono", StringComparison.OrdinalIgnoreCase) == true || run.FontFamily?.Contains("Consolas", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Code spans are not escaped; text holding a backtick gets double backticks padded
            // with spaces.
            core = core.Contains('`') ? "`` " + core + " ``" : "`" + core + "`";
        }
        else
        {
            core = Escape(core);
        }

        if (run.Strikethrough)
        {
            core = "~~" + core + "~~";
        }

        if (run.Italic)
        {
            core = "*" + core + "*";
        }

        // Bold wraps italic, which wraps strikethrough, so a bold italic run "x" becomes
        // "***x***".
        if (run.Bold)
        {
            core = "**" + core + "**";
        }

        return lead + core + trail;
    }

    private static readonly Regex _markdownSpecial = new(@"([\\`*_\[\]~])", RegexOptions.Compiled);
    private static readonly Regex _blockStart = new(@"^(\s*)(#{1,6}\s|>|[-+*]\s|\d+[.)]\s|```|~~~|---\s*$|\|)", RegexOptions.Compiled);

    private static string Escape(string text) => _markdownSpecial.Replace(text, @"\$1");

    // A paragraph whose text would read back as another block gets its first marker character escaped.
    private static string EscapeLineStart(string line)
    {
        var match = _blockStart.Match(line);
        // The backslash goes after any leading whitespace: "- item" becomes "\- item".
        return match.Success ? line.Insert(match.Groups[1].Length, "\\") : line;
    }

    // Cuts the runs to the text range [from, to); the runs are changed in place.
    private static List<RichTextRun> SliceRuns(List<RichTextRun> runs, int from, int to)
    {
        // Runs wholly outside the range are dropped. Runs "ab" and "cde" cut to [1, 4) become "b"
        // and "cd".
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
