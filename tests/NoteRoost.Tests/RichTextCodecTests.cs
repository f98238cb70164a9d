/*
 * Checks RichTextDocumentCodec and RichDocumentOperations. A stored document with a heading,
 * nested list items, a table and an image must survive a round trip even with unknown JSON
 * properties, and unreadable input must be rejected. Two editing operations are also checked:
 * inserting a block at a text position splits a paragraph, and extracting a heading section moves
 * it behind a subnote reference.
 */
using System.Text.Json.Nodes;
using Roost.Core.Models;

namespace NoteRoost.Tests;

public sealed class RichTextCodecTests
{
    [Fact]
    public void StoredDocumentRoundTripsWithoutLoss()
    {
        var document = new RichTextDocument
        {
            Blocks =
            [
                new RichTextBlock
                {
                    Type = "heading", Style = "heading2", Alignment = RichBlockAlignment.Center, LineSpacing = "relaxed",
                    Runs = [new RichTextRun { Text = "Plan", Bold = true, FontSize = 20, Hyperlink = "https://example.invalid/" }],
                },
                new RichTextBlock
                {
                    Type = "checklistItem", ListKind = RichListKind.Checklist, IsChecked = true, IndentLevel = 1,
                    Runs = [new RichTextRun { Text = "buy", Italic = true, HighlightColor = "#FFFF00" }],
                    Children = [new RichTextBlock { Type = "bulletedListItem", ListKind = RichListKind.Bulleted, Runs = [new RichTextRun { Text = "milk" }] }],
                },
                new RichTextBlock
                {
                    Type = "table",
                    Payload = new RichBlockPayload
                    {
                        HasHeaderRow = true,
                        Rows =
                        [
                            new RichTableRow { Cells = [new RichTableCell { Runs = [new RichTextRun { Text = "a" }] }, new RichTableCell { Runs = [new RichTextRun { Text = "b" }] }] },
                        ],
                    },
                },
                new RichTextBlock { Type = "image", Payload = new RichBlockPayload { AssetId = Guid.NewGuid(), Width = 320, PreserveAspectRatio = true, AltText = "cat" } },
            ],
        };
        // Adds properties the codec does not define at the document, block and run levels, after
        // serialization.
        var json = JsonNode.Parse(RichTextDocumentCodec.Serialize(document))!;
        // Content written by a newer NoteRoost: unknown properties on the document, a block and a run.
        json["theme"] = "sepia";
        json["blocks"]![0]!["futureBlock"] = new JsonObject { ["x"] = 1 };
        json["blocks"]![1]!["runs"]![0]!["futureRun"] = new JsonArray(1, 2);
        var stored = json.ToJsonString();

        var loaded = RichTextDocumentCodec.Deserialize(stored);

        // The loaded document still counts as supported while flagging unknown content.
        // Serializing it again reproduces the edited JSON exactly, so the extra properties are
        // carried through.
        Assert.True(loaded.IsSupported);
        Assert.True(loaded.HasUnknownContent);
        Assert.True(JsonNode.DeepEquals(json, JsonNode.Parse(RichTextDocumentCodec.Serialize(loaded.Document!))));
        // Plain text puts each block on its own line, with the child item after its parent. Table
        // cells are joined with a tab, and the image contributes no line.
        Assert.Equal(
            string.Join(Environment.NewLine, "Plan", "buy", "milk", "a\tb"),
            RichTextDocumentCodec.ToPlainText(loaded.Document));
        // Enumeration is depth first: the bulleted child comes right after its checklist parent,
        // and table cells are not listed as blocks.
        Assert.Equal(
            ["heading", "checklistItem", "bulletedListItem", "table", "image"],
            RichTextDocumentCodec.EnumerateBlocks(loaded.Document).Select(block => block.Type));
    }

    /// <summary>
    /// Null input, broken JSON, a missing or unknown formatVersion, and a null block all come back
    /// unsupported with no document.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("{\"blocks\":[]}")]
    [InlineData("{\"formatVersion\":99,\"blocks\":[]}")]
    [InlineData("{\"formatVersion\":1,\"blocks\":[null]}")]
    public void UnreadableContentIsNotSupported(string? stored)
    {
        var loaded = RichTextDocumentCodec.Deserialize(stored);

        Assert.False(loaded.IsSupported);
        Assert.Null(loaded.Document);
    }

    [Fact]
    public void InsertBlockAtTextPositionSplitsTheParagraph()
    {
        var document = RichTextDocumentCodec.FromPlainText("first\nsecond");
        document.Blocks[1].Runs = [new RichTextRun { Text = "sec", Bold = true }, new RichTextRun { Text = "ond" }];
        var originalId = document.Blocks[1].Id;
        var reference = new RichTextBlock { Type = "subnoteReference" };

        // Splits block 1 inside the bold run "sec" at offset 2 and inserts the reference between
        // the halves, returning index 2. The offset past block 0's end is clamped, so the empty
        // block goes straight after "first" without a split, at index 1.
        var index = RichDocumentOperations.InsertBlockAtTextPosition(document, 1, 2, reference);
        var atEnd = RichDocumentOperations.InsertBlockAtTextPosition(document, 0, int.MaxValue, new RichTextBlock());

        Assert.Equal(2, index);
        Assert.Equal(1, atEnd);
        // The final order is first, the empty block, "se", the reference, "cond". The left half
        // keeps the original Id; the right half gets a new Id and starts with the bold "c" cut
        // from "sec".
        Assert.Equal(["first", "", "se", "", "cond"], document.Blocks.Select(block => RichTextDocumentCodec.RunText(block.Runs)));
        Assert.Equal(originalId, document.Blocks[2].Id);
        Assert.Same(reference, document.Blocks[3]);
        Assert.NotEqual(originalId, document.Blocks[4].Id);
        Assert.Equal([true, false], document.Blocks[4].Runs.Select(run => run.Bold));
    }

    [Fact]
    public void ExtractHeadingSectionMovesTheSectionBehindAReference()
    {
        RichTextBlock Heading(string style, string text) =>
            new() { Type = "heading", Style = style, Runs = [new RichTextRun { Text = text }] };
        var intro = Heading("heading1", "Intro");
        // The surrounding spaces show that the returned title is trimmed while the child's heading
        // text keeps them.
        var part = Heading("heading2", " Part ");
        var document = new RichTextDocument
        {
            Blocks = [intro, part, RichTextDocumentCodec.FromPlainText("body").Blocks[0], Heading("heading3", "Detail"), Heading("heading2", "Next")],
        };
        var childId = Guid.NewGuid();

        // The Part section runs from its heading2 through the deeper heading3 and stops before the
        // next heading2.
        var moved = RichDocumentOperations.ExtractHeadingSection(document, part.Id, childId, move: true);
        var copied = RichDocumentOperations.ExtractHeadingSection(document, part.Id, childId, move: false);

        Assert.Equal("Part", moved.Title);
        Assert.Equal(" Part \nbody\nDetail", RichTextDocumentCodec.ToPlainText(moved.Child).ReplaceLineEndings("\n"));
        Assert.Equal(["heading", "subnoteReference", "heading"], moved.Parent.Blocks.Select(block => block.Type));
        // The reference payload carries the child's Id and the trimmed title.
        Assert.Equal(childId, moved.Parent.Blocks[1].Payload!.NoteId);
        Assert.Equal("Part", moved.Parent.Blocks[1].Payload!.Title);
        // Moving builds a new parent and leaves the input's five blocks in place, while copying
        // returns the input document itself as the parent.
        Assert.Equal(5, document.Blocks.Count);
        Assert.Same(document, copied.Parent);
        // In the moved parent, extracting the Intro heading1 section, which is now followed by the
        // reference and the Next heading, is expected to throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() =>
            RichDocumentOperations.ExtractHeadingSection(moved.Parent, intro.Id, Guid.NewGuid(), move: true));
    }
}
