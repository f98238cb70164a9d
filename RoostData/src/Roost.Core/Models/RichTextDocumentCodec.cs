using System.Collections;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Roost.Core.Models;

/// <summary>
/// The outcome of reading stored rich text. <paramref name="IsSupported"/> is false for empty, invalid or
/// newer-version content, which must then be shown read-only and never rewritten.
/// </summary>
/// <param name="FormatVersion">The format version found in the content, when it could be read.</param>
/// <param name="HasUnknownContent">The document carries properties this version does not interpret (kept as extensions).</param>
public sealed record RichTextLoadResult(
    bool IsSupported,
    RichTextDocument? Document,
    string Message,
    int? FormatVersion = null,
    bool HasUnknownContent = false);

/// <summary>
/// Reads and writes <see cref="RichTextDocument"/> as versioned camelCase JSON, and projects documents to plain text.
/// Properties unknown to this version are kept in the Extensions dictionaries, so a stored document round-trips without loss.
/// </summary>
public static class RichTextDocumentCodec
{
    /// <summary>
    /// Content with a higher formatVersion is refused as unsupported. Raising this makes older
    /// builds show new documents read-only.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Web defaults give camelCase names, case-insensitive reads and a maximum depth of 64. Deeper
    /// nesting fails as a JsonException, which bounds the recursion in IsWellFormed. False, 0 and
    /// null values are not written.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SkipEmptyCollections } },
    };

    /// <summary>
    /// Always stamps CurrentFormatVersion. Only write back documents whose load reported
    /// IsSupported.
    /// </summary>
    public static string Serialize(RichTextDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Serialize(
            new Envelope { FormatVersion = CurrentFormatVersion, Blocks = document.Blocks, Extensions = document.Extensions },
            _options);
    }

    public static RichTextLoadResult Deserialize(string? json)
    {
        // Null, empty or whitespace content is refused and has no FormatVersion.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new(false, null, "The formatted content is empty.");
        }

        Envelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(json, _options);
        }
        catch (JsonException exception)
        {
            return new(false, null, $"The formatted content is not a valid document: {exception.Message}");
        }

        // A missing "formatVersion" reads as 0, and the JSON literal null gives a null envelope;
        // both land here.
        if (envelope is null || envelope.FormatVersion < 1)
        {
            return new(false, null, "The formatted content has no document format version.");
        }

        if (envelope.FormatVersion > CurrentFormatVersion)
        {
            return new(false, null, $"The document uses format version {envelope.FormatVersion}, newer than this version of NoteRoost supports.", envelope.FormatVersion);
        }

        // Only an explicit "blocks": null is null here. A missing "blocks" keeps the empty
        // default, so the document loads with no blocks.
        if (envelope.Blocks is null || !IsWellFormed(envelope.Blocks))
        {
            return new(false, null, "The formatted content contains malformed blocks.", envelope.FormatVersion);
        }

        var document = new RichTextDocument { Blocks = envelope.Blocks, Extensions = envelope.Extensions };
        // Checks every nested block too; HasExtensions itself does not descend into Children.
        var hasUnknown = document.Extensions is { Count: > 0 } || EnumerateBlocks(document).Any(HasExtensions);
        return new(true, document, string.Empty, envelope.FormatVersion, hasUnknown);
    }

    /// <summary>One paragraph block per line of <paramref name="text"/>.</summary>
    public static RichTextDocument FromPlainText(string? text)
    {
        // "a\r\nb" gives two paragraphs. An empty string gives one empty paragraph, and a trailing
        // newline adds a final empty paragraph.
        var lines = (text ?? string.Empty).ReplaceLineEndings("\n").Split('\n');
        return new RichTextDocument
        {
            Blocks = lines.Select(line => new RichTextBlock { Runs = [new RichTextRun { Text = line }] }).ToList(),
        };
    }

    /// <summary>
    /// The text projection used for search and plain copies: one line per text block (children after their
    /// parent), one line per table row with tab-separated cells. Blocks without text (images, Embedded Note
    /// references) add no line.
    /// </summary>
    public static string ToPlainText(RichTextDocument? document)
    {
        var lines = new List<string>();
        foreach (var block in EnumerateBlocks(document))
        {
            // Tables are recognised by having rows, not by Type. A payload with no rows falls
            // through to the next branch.
            if (block.Payload is { Rows.Count: > 0 } table)
            {
                lines.AddRange(table.Rows.Select(row => string.Join('\t', row.Cells.Select(cell => RunText(cell.Runs)))));
            }
            else if (block.Payload is null || block.Runs.Any(run => run.Text.Length > 0))
            {
                lines.Add(RunText(block.Runs));
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>All blocks of the document, depth-first: each block followed by its children.</summary>
    public static IEnumerable<RichTextBlock> EnumerateBlocks(RichTextDocument? document)
    {
        if (document is null)
        {
            yield break;
        }

        // Reversed so the first block is popped first. Children are pushed in reverse for the same
        // reason. The explicit stack avoids recursion on deep nesting.
        var stack = new Stack<RichTextBlock>(Enumerable.Reverse(document.Blocks));
        while (stack.Count > 0)
        {
            var block = stack.Pop();
            yield return block;
            for (var index = block.Children.Count - 1; index >= 0; index--)
            {
                stack.Push(block.Children[index]);
            }
        }
    }

    /// <summary>A deep copy, made by a round trip through the stored form.</summary>
    public static RichTextDocument Clone(RichTextDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Serialize never writes null and never writes a null blocks list, so both non-null
        // assertions hold. Block, row and cell ids are copied unchanged.
        var envelope = JsonSerializer.Deserialize<Envelope>(Serialize(document), _options)!;
        return new RichTextDocument { Blocks = envelope.Blocks!, Extensions = envelope.Extensions };
    }

    /// <summary>
    /// The copy keeps the same Id as the source block.
    /// </summary>
    internal static RichTextBlock CloneBlock(RichTextBlock block) =>
        Clone(new RichTextDocument { Blocks = [block] }).Blocks[0];

    internal static string RunText(IEnumerable<RichTextRun> runs) =>
        runs.Aggregate(new StringBuilder(), (builder, run) => builder.Append(run.Text)).ToString();

    /// <summary>
    /// Rejects explicit JSON nulls in runs, children, rows and cells, so later code can dereference
    /// these lists unchecked.
    /// </summary>
    private static bool IsWellFormed(List<RichTextBlock> blocks) =>
        blocks.All(block => block is not null
            && AreWellFormed(block.Runs)
            && block.Children is not null && IsWellFormed(block.Children)
            && (block.Payload is null || IsWellFormed(block.Payload)));

    private static bool IsWellFormed(RichBlockPayload payload) =>
        payload.Rows is not null
        && payload.Rows.All(row => row?.Cells is not null && row.Cells.All(cell => cell is not null && AreWellFormed(cell.Runs)))
        && (payload.Attachment is null || IsWellFormed([payload.Attachment]));

    private static bool AreWellFormed(List<RichTextRun>? runs) =>
        runs is not null && runs.All(run => run?.Text is not null);

    private static bool HasExtensions(RichTextBlock block) =>
        block.Extensions is { Count: > 0 }
        || block.Runs.Any(run => run.Extensions is { Count: > 0 })
        || block.Payload is { } payload && (payload.Extensions is { Count: > 0 } || payload.Rows.Any(row =>
            row.Extensions is { Count: > 0 } || row.Cells.Any(cell =>
                cell.Extensions is { Count: > 0 } || cell.Runs.Any(run => run.Extensions is { Count: > 0 }))));

    // Empty lists (runs, children, rows) are left out of the stored form; they read back as empty lists.
    private static void SkipEmptyCollections(JsonTypeInfo typeInfo)
    {
        foreach (var property in typeInfo.Properties)
        {
            // List and Dictionary both implement the non-generic ICollection. Extension data is
            // excluded and keeps its default handling.
            if (!property.IsExtensionData && typeof(ICollection).IsAssignableFrom(property.PropertyType))
            {
                // Null also fails this pattern, so a null collection is omitted as well.
                property.ShouldSerialize = (_, value) => value is ICollection { Count: > 0 };
            }
        }
    }

    /// <summary>
    /// Top-level stored shape: formatVersion, blocks, and any other document-level properties,
    /// which are kept in Extensions.
    /// </summary>
    private sealed class Envelope
    {
        /// <summary>
        /// 0 means absent; Deserialize refuses it.
        /// </summary>
        public int FormatVersion { get; set; }
        public List<RichTextBlock>? Blocks { get; set; } = [];

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Extensions { get; set; }
    }
}
