/*
 * Checks the rich-text document layer with no storage involved. It covers clipboard paste
 * conversion from HTML, SVG and Markdown text, and projection of a document to plain text and
 * Markdown. It also covers replace-all across runs, table cells and child blocks, the heading
 * outline and text style ids, table row and column edits, and list toggling and indenting. Each
 * test builds a RichTextDocument from blocks or through a codec, applies the static helpers in
 * RichDocumentOperations or ListEditing, and checks the resulting blocks one by one.
 */
using System.Text;
using NoteRoost.Services;
using Roost.Core.Models;

namespace NoteRoost.Tests;

public class DocumentOperationsTests
{
    private static RichTextRun Run(string text, bool bold = false) => new() { Text = text, Bold = bold };

    [Fact]
    public void HtmlPasteBecomesBlocksAndDropsUnsafeContent()
    {
        // A few bytes base64-encoded into a data: URI. Only the asset's MIME type, alt text and
        // block id are checked, not its content.
        var png = Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47]);
        var html = "<html><body><!--StartFragment-->"
            + "<h2>Plan</h2><p>Go <b>now</b> to <a href=\"https://example.com/x\">site</a> or <a href=\"javascript:alert(1)\">bad</a></p>"
            + "<ul><li>one<ul><li>nested</li></ul></li></ul><ol><li>first</li></ol>"
            + "<table><tr><th>H</th><th>I</th></tr><tr><td>a</td><td>b</td></tr></table>"
            + $"<p><img src=\"data:image/png;base64,{png}\" alt=\"chart\"></p><script>alert(2)</script><!--EndFragment--></body></html>";

        // Only the HTML between the StartFragment and EndFragment markers is converted into
        // blocks.
        var result = new ClipboardPastePipeline().Convert(new ClipboardPayload { Html = html }, PasteMode.MatchNoteRoostFormatting);

        var blocks = result.Document.Blocks;
        // The nested li becomes its own bulleted item, the th row marks a header row, the img
        // becomes an image block, and the script produces no block.
        Assert.Equal(["heading", "paragraph", "bulletedListItem", "bulletedListItem", "numberedListItem", "table", "image"], blocks.Select(b => b.Type));
        Assert.Equal("heading2", blocks[0].Style);
        Assert.Contains(blocks[1].Runs, r => r.Text == "now" && r.Bold);
        Assert.Equal("https://example.com/x", blocks[1].Runs.Single(r => r.Text == "site").Hyperlink);
        // The javascript: link keeps its text as a plain run but loses the hyperlink.
        Assert.Null(blocks[1].Runs.Single(r => r.Text == "bad").Hyperlink);
        Assert.Equal([0, 1], blocks.Skip(2).Take(2).Select(b => b.IndentLevel));
        Assert.True(blocks[5].Payload!.HasHeaderRow);
        Assert.Equal("b", blocks[5].Payload!.Rows[1].Cells[1].Runs[0].Text);
        var asset = Assert.Single(result.Assets);
        // The decoded image becomes a separate asset, tied to its image block by BlockId.
        Assert.Equal((blocks[6].Id, "image/png", "chart"), (asset.BlockId, asset.MimeType, asset.AltText));
        Assert.DoesNotContain("alert", result.PlainText);

        // Pasted SVG keeps its drawing and loses script, handlers and external links; non-SVG XML is refused.
        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" onload=\"x()\"><script>x()</script><a href=\"https://evil.test\"><rect width=\"5\"/></a></svg>";
        var svgPaste = new ClipboardPastePipeline().Convert(new ClipboardPayload { Svg = Encoding.UTF8.GetBytes(svg) }, PasteMode.KeepSourceFormatting);
        var clean = Encoding.UTF8.GetString(Assert.Single(svgPaste.Assets).Bytes);
        Assert.Contains("<rect", clean);
        Assert.DoesNotContain("script", clean);
        Assert.DoesNotContain("onload", clean);
        Assert.DoesNotContain("evil", clean);
        // An SVG with a DOCTYPE declaring an entity is refused, and so is XML whose root is not
        // svg.
        Assert.False(SvgClipboardSanitizer.TrySanitize(Encoding.UTF8.GetBytes("<!DOCTYPE svg [<!ENTITY x \"y\">]><svg/>"), out _));
        Assert.False(SvgClipboardSanitizer.TrySanitize(Encoding.UTF8.GetBytes("<html/>"), out _));
        // A presentation attribute's url() to a remote address goes, in any case; other attributes stay.
        Assert.True(SvgClipboardSanitizer.TrySanitize(Encoding.UTF8.GetBytes("<svg><rect fill=\"URL(https://evil.test/p)\" class=\"expression\"/></svg>"), out var filled));
        // The exact serialized output: the fill attribute is removed entirely, and the element is
        // closed with " />".
        Assert.Equal("<svg><rect class=\"expression\" /></svg>", Encoding.UTF8.GetString(filled));
    }

    [Fact]
    public void MarkdownTextIsDetectedAndParsed()
    {
        const string markdown = "# Title\nSome **bold** and *it* with [link](https://example.com) and [x](javascript:alert(1))\n"
            + "- item\n  - [x] done\n1. first\n> quoted\n```cs\nvar a = 1;\n```\n| A | B |\n| --- | --- |\n| 1 | 2 |";
        Assert.True(MarkdownDocumentCodec.LooksLikeMarkdown(markdown));
        // Ordinary prose containing " - " is not taken for Markdown.
        Assert.False(MarkdownDocumentCodec.LooksLikeMarkdown("Meeting at 10. Bring notes - and coffee."));

        // detectMarkdown: true makes the pipeline parse the text as Markdown instead of pasting it
        // as plain lines.
        var pasted = new ClipboardPastePipeline().Convert(new ClipboardPayload { UnicodeText = markdown }, PasteMode.KeepSourceFormatting, detectMarkdown: true);

        var blocks = pasted.Document.Blocks;
        // The indented "- [x]" line becomes a checklist item at indent 1, "> " a block quote, the
        // fence a code block and the pipe rows a table.
        Assert.Equal(["heading", "paragraph", "bulletedListItem", "checklistItem", "numberedListItem", "blockQuote", "codeBlock", "table"], blocks.Select(b => b.Type));
        Assert.Contains(blocks[1].Runs, r => r.Text == "bold" && r.Bold);
        Assert.Contains(blocks[1].Runs, r => r.Text == "it" && r.Italic);
        Assert.Equal("https://example.com", blocks[1].Runs.Single(r => r.Text == "link").Hyperlink);
        // As in the HTML paste, the javascript: link keeps only its text.
        Assert.Null(blocks[1].Runs.Single(r => r.Text == "x").Hyperlink);
        Assert.True(blocks[3].IsChecked);
        Assert.Equal(1, blocks[3].IndentLevel);
        Assert.Equal(("cs", "var a = 1;"), (blocks[6].Payload!.Language, blocks[6].Runs[0].Text));
        Assert.Equal("2", blocks[7].Payload!.Rows[1].Cells[1].Runs[0].Text);
    }

    [Fact]
    public void DocumentProjectsToPlainTextAndMarkdown()
    {
        var document = new RichTextDocument
        {
            Blocks =
            [
                new() { Type = "heading", Style = "heading2", Runs = [Run("Plan")] },
                new() { Runs = [Run("Say "), Run("hi", bold: true), new() { Text = "here", Hyperlink = "https://example.com" }, Run(" a*b")] },
                new() { Type = "numberedListItem", ListKind = RichListKind.Numbered, Runs = [Run("one")] },
                new() { Type = "numberedListItem", ListKind = RichListKind.Numbered, Runs = [Run("two")] },
                new() { Type = "checklistItem", ListKind = RichListKind.Checklist, IsChecked = true, IndentLevel = 1, Runs = [Run("done")] },
                RichDocumentOperations.TableFromTabDelimited("A\tB\n1\t2", true),
            ],
        };

        // Plain text joins blocks with Environment.NewLine and runs with nothing between them,
        // hence "hihere". Heading and list markers are dropped, and table rows become
        // tab-separated lines.
        Assert.Equal(string.Join(Environment.NewLine, "Plan", "Say hihere a*b", "one", "two", "done", "A\tB", "1\t2"), RichTextDocumentCodec.ToPlainText(document));
        var markdown = document.ToMarkdown();
        // Markdown always uses "\n". It escapes the literal * as \*, numbers consecutive items 1.
        // and 2., and writes indent level 1 as two spaces.
        Assert.Equal("## Plan\nSay **hi**[here](https://example.com) a\\*b\n1. one\n2. two\n  - [x] done\n| A | B |\n| --- | --- |\n| 1 | 2 |", markdown);
        // Parsing the generated Markdown and writing it again gives the same text.
        Assert.Equal(markdown, RichDocumentOperations.ToMarkdown(MarkdownDocumentCodec.Parse(markdown)));
    }

    [Fact]
    public void ReplaceAllReachesRunsCellsAndChildrenWithCaseAndWholeWordOptions()
    {
        var table = RichDocumentOperations.CreateTable(1, 1, false);
        table.Payload!.Rows[0].Cells[0].Runs = [Run("cat")];
        var document = new RichTextDocument
        {
            Blocks =
            [
                new() { Runs = [Run("The c"), Run("at", bold: true), Run(" concatenates Cat")], Children = [new() { Runs = [Run("cat.")] }] },
                table,
            ],
        };

        // With case and whole word on, the three matches are "c" plus bold "at" across two runs,
        // "cat." in the child block and the table cell. "concatenates" and "Cat" are skipped.
        Assert.Equal(3, RichDocumentOperations.ReplaceAll(document, "cat", "dog", matchCase: true, wholeWord: true));
        // The match spanning two runs is replaced inside the first run, and the bold "at" run
        // disappears.
        Assert.Equal(["The dog", " concatenates Cat"], document.Blocks[0].Runs.Select(r => r.Text));
        Assert.Equal("dog.", document.Blocks[0].Children[0].Runs[0].Text);
        Assert.Equal("dog", table.Payload.Rows[0].Cells[0].Runs[0].Text);

        // Ignoring case and word boundaries finds "cat" inside "concatenates" and "Cat" at the
        // end. The earlier "dog" replacements no longer contain the word.
        Assert.Equal(2, RichDocumentOperations.ReplaceAll(document, "CAT", "x", matchCase: false, wholeWord: false));
        Assert.Equal("The dog conxenates x", RichTextDocumentCodec.RunText(document.Blocks[0].Runs));
    }

    [Fact]
    public void OutlineListsHeadingsWithLevelsAndStylesRoundTrip()
    {
        var paragraph = RichDocumentOperations.PlainTextBlock("Intro");
        var section = RichDocumentOperations.PlainTextBlock("Details");
        RichDocumentOperations.ApplyTextStyle(section, "heading3");
        var document = new RichTextDocument { Blocks = [new() { Type = "heading", Style = "title", Runs = [Run("Doc")] }, paragraph, section] };

        // The title style counts as level 1, heading3 as level 3, and the normal paragraph is left
        // out.
        Assert.Equal([("Doc", 1), ("Details", 3)], RichDocumentOperations.BuildOutline(document).Select(item => (item.Title, item.Level)));
        Assert.Equal(section.Id, RichDocumentOperations.BuildOutline(document).Last().BlockId);
        Assert.Equal(("heading3", "normal"), (RichDocumentOperations.GetTextStyleId(section), RichDocumentOperations.GetTextStyleId(paragraph)));
        RichDocumentOperations.ApplyTextStyle(section, "normal");
        // Applying "normal" turns the heading back into a paragraph block.
        Assert.Equal(("paragraph", "normal"), (section.Type, RichDocumentOperations.GetTextStyleId(section)));
    }

    [Fact]
    public void TableRowsAndColumnsAreAddedAndDeleted()
    {
        var table = RichDocumentOperations.CreateTable(2, 2, true);
        // Even with index -1 a row is added, giving three rows; the column at index 1 gives three
        // columns.
        RichDocumentOperations.AddTableRow(table, -1);
        RichDocumentOperations.AddTableColumn(table, 1);
        Assert.Equal((3, 3), (table.Payload!.Rows.Count, table.Payload.Rows[0].Cells.Count));

        table.Payload.Rows[1].Cells[2].Runs = [Run("keep")];
        RichDocumentOperations.DeleteTableRow(table, 0);
        RichDocumentOperations.DeleteTableColumn(table, 0);
        // The cell at row 1, column 2 moves to row 0, column 1 once the first row and first column
        // are deleted.
        Assert.Equal("keep", table.Payload.Rows[0].Cells[1].Runs[0].Text);

        var single = RichDocumentOperations.CreateTable(1, 1, false);
        // The last remaining row or column cannot be deleted; each attempt throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => RichDocumentOperations.DeleteTableRow(single, 0));
        Assert.Throws<InvalidOperationException>(() => RichDocumentOperations.DeleteTableColumn(single, 0));
    }

    [Fact]
    public void ListKindTogglesAndIndentStaysInRange()
    {
        var document = RichTextDocumentCodec.FromPlainText("a\nb\nc");

        // The block range is inclusive: blocks 0 and 1 become bullets and block 2 stays a
        // paragraph.
        ListEditing.ToggleListKind(document, 0, 1, RichListKind.Bulleted);
        Assert.Equal(["bulletedListItem", "bulletedListItem", "paragraph"], document.Blocks.Select(b => b.Type));

        // Only list items are indented. Block 2 is a paragraph and stays at level 0 although it is
        // inside the range.
        var indented = ListEditing.Indent(document, 0, 2, 1);
        Assert.Equal((true, true, 0), (indented.HasListItems, indented.Changed, document.Blocks[2].IndentLevel));
        // Indenting item 0 by -5 from level 1 still reports a change, so the indent is moved
        // toward the lower bound and kept in range rather than rejected.
        Assert.Equal(new ListEditing.IndentResult(true, true), ListEditing.Indent(document, 0, 0, -5));
        // A range with no list items reports no list items and no change.
        Assert.Equal(new ListEditing.IndentResult(false, false), ListEditing.Indent(document, 2, 2, 1));

        // Toggling Numbered over a mixed range turns every block into a numbered item. Toggling it
        // again when all are numbered turns them back into paragraphs.
        ListEditing.ToggleListKind(document, 0, 2, RichListKind.Numbered);
        Assert.All(document.Blocks, b => Assert.Equal(("numberedListItem", RichListKind.Numbered), (b.Type, b.ListKind)));
        ListEditing.ToggleListKind(document, 0, 2, RichListKind.Numbered);
        Assert.All(document.Blocks, b => Assert.Equal(("paragraph", RichListKind.None), (b.Type, b.ListKind)));
    }
}
