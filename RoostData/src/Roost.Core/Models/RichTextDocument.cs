using System.Text.Json;
using System.Text.Json.Serialization;

namespace Roost.Core.Models;

/// <summary>
/// A rich-text note body: an ordered list of blocks. Stored as JSON by <see cref="RichTextDocumentCodec"/>.
/// </summary>
public sealed class RichTextDocument
{
    /// <summary>
    /// Top-level blocks in document order. Nested blocks live in each block's Children.
    /// </summary>
    public List<RichTextBlock> Blocks { get; set; } = [];

    /// <summary>Document-level JSON properties this version does not know; written back unchanged.</summary>
    public Dictionary<string, JsonElement>? Extensions { get; set; }

    /// <summary>The Markdown form of the document (<see cref="RichDocumentOperations.ToMarkdown"/>).</summary>
    public string ToMarkdown() => RichDocumentOperations.ToMarkdown(this);
}

/// <summary>Block <see cref="RichTextBlock.Type"/> values named in code.</summary>
public static class RichEditorBlockTypes
{
    /// <summary>A reference to an Embedded Note (the payload's NoteId).</summary>
    public const string Embedded = "subnoteReference";
}

/// <summary>
/// One block of a document: a paragraph, heading, list item, quote, code block, table, image,
/// divider or Embedded Note reference ("subnoteReference"), told apart by <see cref="Type"/>.
/// </summary>
public sealed class RichTextBlock
{
    /// <summary>
    /// A block read from JSON with no id gets a fresh id on every load, because the initializer
    /// runs before the properties are set.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// "paragraph" is not the default for a string, so it is always written to the stored form.
    /// </summary>
    public string Type { get; set; } = "paragraph";

    /// <summary>Style id, e.g. "heading1".."heading6", "title", "subtitle", "quote", "code".</summary>
    public string? Style { get; set; }

    public List<RichTextRun> Runs { get; set; } = [];
    public List<RichTextBlock> Children { get; set; } = [];
    public RichBlockPayload? Payload { get; set; }
    /// <summary>
    /// A value of 0 is left out of the stored form (WhenWritingDefault) and reads back as 0.
    /// </summary>
    public int IndentLevel { get; set; }
    /// <summary>
    /// None (0) is left out of the stored form. Other values are stored as camelCase names, e.g.
    /// "checklist".
    /// </summary>
    public RichListKind ListKind { get; set; }
    public RichBlockAlignment Alignment { get; set; }
    public bool IsChecked { get; set; }
    public string? LineSpacing { get; set; }
    public string? ParagraphSpacing { get; set; }
    public bool ManualFormatting { get; set; }

    /// <summary>JSON properties this version does not know; written back unchanged.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}

/// <summary>A stretch of text with one formatting.</summary>
public sealed class RichTextRun
{
    public string Text { get; set; } = string.Empty;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }
    public double? FontSize { get; set; }
    public string? FontFamily { get; set; }
    public string? ForegroundColor { get; set; }
    public string? HighlightColor { get; set; }
    public string? Hyperlink { get; set; }

    /// <summary>JSON properties this version does not know; written back unchanged.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}

/// <summary>The data of a non-text block: table rows, image asset, code language, embedded note.</summary>
public sealed class RichBlockPayload
{
    /// <summary>The referenced Embedded Note of a "subnoteReference" block.</summary>
    public Guid? NoteId { get; set; }
    public string? Title { get; set; }
    public Guid? AssetId { get; set; }
    public string? DisplayName { get; set; }
    public string? MimeType { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public bool? PreserveAspectRatio { get; set; }
    public string? Language { get; set; }
    public bool HasHeaderRow { get; set; }
    public List<RichTableRow> Rows { get; set; } = [];
    /// <summary>
    /// A single nested block. The codec checks it for malformed runs in the same way as top-level
    /// blocks.
    /// </summary>
    public RichTextBlock? Attachment { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}

/// <summary>A row of a "table" block.</summary>
public sealed class RichTableRow
{
    /// <summary>
    /// Same id scheme as RichTextBlock.Id: 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public List<RichTableCell> Cells { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}

/// <summary>A cell of a table row.</summary>
public sealed class RichTableCell
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public List<RichTextRun> Runs { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}

/// <summary>
/// Stored by member name in camelCase, not by number. Renaming a member breaks documents already
/// stored.
/// </summary>
public enum RichListKind
{
    None = 0,
    Bulleted = 1,
    Numbered = 2,
    Checklist = 3
}

/// <summary>
/// Stored by member name in camelCase. Left (0) is omitted in the stored form.
/// </summary>
public enum RichBlockAlignment
{
    Left = 0,
    Center = 1,
    Right = 2
}
