/*
 * Converts between the persisted RichTextDocument model and the WPF FlowDocument that a
 * RichTextBox edits, in both directions. ToFlowDocument turns each model block into a Paragraph, a
 * grouped List, an editable Table or a BlockUIContainer placeholder, and attaches the block's
 * serialized JSON to the element so fields the editor cannot show survive. FromFlowDocument walks
 * the tree through WalkModelBlocks, merges edited text and list state back into those stored
 * originals, and then makes block ids unique. The same walk yields the ordered owner elements that
 * the caret helpers use, so owner order and model block order always line up. The clipboard and
 * insertion helpers move fragments through XamlPackage and then re-attach the original-block JSON
 * by pairing owners by position, type and paragraph text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Roost.Core.Models;

namespace NoteRoost.Services;

/// <summary>Adapts the editor's runtime flow document to the durable rich-text document model.</summary>
public static partial class RichTextDocumentAdapter
{
    /// <summary>
    /// Left margin for one indent level. IndentFromMargin divides by this value, so a margin of 48
    /// reads back as level 2.
    /// </summary>
    private const double IndentWidth = 24;
    /// <summary>
    /// A comma-separated WPF font family list; later names are fallbacks when earlier ones are not
    /// installed.
    /// </summary>
    public const string DefaultFontFamily = "Segoe UI Variable Text, Segoe UI";
    /// <summary>
    /// Body size for the document root. EffectiveLineSpacingFontSize also uses it as the base when
    /// a paragraph has no explicit size, and the "subsection" heading style uses it too.
    /// </summary>
    public const double DefaultFontSize = 14.67;
    /// <summary>
    /// Upper bound for indent levels, both those read from margins and those from nested list
    /// depth.
    /// </summary>
    private const int MaxIndentLevel = 12;
    /// <summary>
    /// Checkbox edge length at the baseline font size. ChecklistCheckboxSize scales it in
    /// proportion to the first run's size.
    /// </summary>
    private const double ChecklistCheckboxBaseSize = 16;
    /// <summary>
    /// Font size at which the checkbox is exactly 16 wide. A first run of 26 doubles it to 32.
    /// </summary>
    private const double PopOutFontSizeBaseline = 13;

    /// <summary>
    /// The resolver, open callback and presentation function are only used by the complex-block
    /// placeholders. workspaceEditing decides whether tables become editable flow tables and
    /// whether subnote cards get an Open button.
    /// </summary>
    public static FlowDocument ToFlowDocument(Roost.Core.Models.RichTextDocument model, Func<Guid, string?>? assetPathResolver = null, bool workspaceEditing = false, Action<Guid>? openEmbeddedNote = null, Func<Guid, string?>? embeddedPresentation = null)
    {
        var document = new FlowDocument
        {
            PagePadding = new(0),
            FontFamily = new(DefaultFontFamily),
            FontSize = DefaultFontSize
        };
        // Follow document text color requests while staying legible in the active theme.
        document.SetResourceReference(TextElement.ForegroundProperty, "DocumentText");
        // Flags the root as using the theme foreground. ApplyFormatting and FromRun use the same
        // flag on runs to tell a theme color from an explicit color.
        StructuredBlockProperties.SetAutomaticForeground(document, true);

        // The index is also advanced inside the list-grouping loop below, so one pass of this loop
        // can consume several model blocks.
        for (var blockIndex = 0; blockIndex < model.Blocks.Count; blockIndex++)
        {
            var block = model.Blocks[blockIndex];
            // Tables are checked before IsComplexBlock, which also lists "table". In workspace
            // mode they therefore become editable Table elements, and otherwise they become
            // read-only grid placeholders.
            if (workspaceEditing && block.Type == "table")
            {
                document.Blocks.Add(ToFlowTable(block));
                continue;
            }
            if (IsComplexBlock(block))
            {
                document.Blocks.Add(ToComplexPlaceholder(block, assetPathResolver, openEmbeddedNote, embeddedPresentation, workspaceEditing));
                continue;
            }

            // Checklist items are not wrapped in a WPF List. They become plain paragraphs with a
            // leading checkbox inline and carry their indent in their own margin.
            if (block.ListKind is RichListKind.None or RichListKind.Checklist)
            {
                document.Blocks.Add(ToParagraph(block));
                continue;
            }

            // Consecutive blocks with the same list kind and indent are gathered into one List.
            // For example, Bulleted@0, Bulleted@0, Numbered@0 yields a two-item bulleted list
            // followed by a new numbered list.
            var kind = block.ListKind;
            var indent = block.IndentLevel;
            var list = new List
            {
                MarkerStyle = kind is RichListKind.Numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                Margin = new Thickness(indent * IndentWidth, 0, 0, 0),
                Padding = new Thickness(18, 0, 0, 0)
            };
            // Items are built with includeIndent false because the indent sits on the List margin.
            // WalkList reads it back from there and not from the item paragraphs.
            while (blockIndex < model.Blocks.Count &&
                   model.Blocks[blockIndex].ListKind == kind &&
                   model.Blocks[blockIndex].IndentLevel == indent)
            {
                var item = new ListItem();
                item.Blocks.Add(ToParagraph(model.Blocks[blockIndex], false));
                list.ListItems.Add(item);
                blockIndex++;
            }
            // Steps back one place because the while loop stops on the first non-matching block
            // and the for loop will increment again. Without this step, that block would be
            // skipped.
            blockIndex--;
            document.Blocks.Add(list);
        }

        // An empty model still yields one empty paragraph, so the editor always has an insertion
        // position.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph());
        }

        ProofingExclusion.ApplyTo(document);

        return document;
    }

    /// <summary>
    /// With buildBlocks set, the walk emits one merged model block per owner. An empty document
    /// still produces one default block, which matches ToFlowDocument's single empty paragraph.
    /// </summary>
    public static Roost.Core.Models.RichTextDocument FromFlowDocument(FlowDocument document)
    {
        var model = new Roost.Core.Models.RichTextDocument();
        WalkModelBlocks(document, true, (_, block) => model.Blocks.Add(block!));
        if (model.Blocks.Count == 0)
        {
            model.Blocks.Add(new RichTextBlock());
        }

        // Needed because merged blocks reuse the id stored in their element's JSON. Pasting the
        // same fragment twice, for example, leaves two elements carrying the same id.
        DeduplicateBlockIds(model);
        return model;
    }

    /// <summary>
    /// The first block with a given id keeps it. Each later duplicate gets a deterministic id: the
    /// MD5 hash of "id/suffix" formatted as a 32-digit Guid in "N" format. For ids a, a, a the
    /// result is a, hash("a/1"), hash("a/2").
    /// </summary>
    private static void DeduplicateBlockIds(Roost.Core.Models.RichTextDocument model)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var nextSuffix = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var block in model.Blocks)
        {
            // seen holds only ids met so far in block order. A later block whose own id equals an
            // earlier generated id is therefore treated as a duplicate and renamed too.
            if (seen.Add(block.Id)) continue;
            var baseId = block.Id;
            var suffix = nextSuffix.TryGetValue(baseId, out var previous) ? previous + 1 : 1;
            while (true)
            {
                // Stores the suffix about to be tried, so the next duplicate of the same base id
                // resumes after it instead of retrying from 1.
                nextSuffix[baseId] = suffix;
                var candidate = new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes($"{baseId}/{suffix}"))).ToString("N");
                suffix++;
                // Loops until the hash is not already taken, so a collision with an existing id
                // just moves on to the next suffix.
                if (seen.Add(candidate))
                {
                    block.Id = candidate;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Builds the owner list with the same walk that FromFlowDocument uses, so an owner's list
    /// index equals its model block index. Then it climbs logical parents from the position until
    /// it meets an owner, and returns -1 when no ancestor is an owner.
    /// </summary>
    public static int FindModelBlockIndex(FlowDocument document, TextPointer position)
    {
        var owners = new List<DependencyObject>();
        WalkModelBlocks(document, false, (owner, _) => owners.Add(owner));
        var textAnchor = position;
        // A position outside any paragraph at or before the document start, or at or after the
        // end, is moved to the nearest insertion position. Otherwise it would have no paragraph or
        // useful parent to climb from.
        if (position.Paragraph is null && !position.IsAtInsertionPosition)
        {
            textAnchor = position.CompareTo(document.ContentStart) <= 0
                ? position.GetInsertionPosition(LogicalDirection.Forward) ?? position
                : position.CompareTo(document.ContentEnd) >= 0
                    ? position.GetInsertionPosition(LogicalDirection.Backward) ?? position
                    : position;
        }

        // A caret in a table cell starts at the cell paragraph, which is not an owner, and climbs
        // through cell, row and group to the Table, which is the owner.
        for (DependencyObject? current = textAnchor.Paragraph ?? textAnchor.Parent;
             current is not null;
             current = LogicalTreeHelper.GetParent(current))
        {
            // A linear search at each ancestor level. The cost grows with tree depth times the
            // owner count.
            for (var index = 0; index < owners.Count; index++)
            {
                if (ReferenceEquals(owners[index], current))
                {
                    return index;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns owners in model block order, so the element at index i renders block i of
    /// FromFlowDocument's output.
    /// </summary>
    public static IReadOnlyList<DependencyObject> GetModelBlockOwners(FlowDocument document)
    {
        var owners = new List<DependencyObject>();
        WalkModelBlocks(document, false, (owner, _) => owners.Add(owner));
        return owners;
    }

    /// <summary>
    /// Returns (-1, 0) when no owner contains the position. For a table caret, the offset is
    /// measured within the cell paragraph only, not across the whole table.
    /// </summary>
    public static (int BlockIndex, int Offset) GetModelCaret(FlowDocument document, TextPointer position)
    {
        var blockIndex = FindModelBlockIndex(document, position);
        return blockIndex < 0 ? (-1, 0) : (blockIndex, position.Paragraph is Paragraph paragraph ? GetEditableOffset(paragraph, position) : 0);
    }

    /// <summary>Returns a stable caret offset that excludes non-editable list markers.</summary>
    public static int GetEditableOffset(Paragraph paragraph, TextPointer position)
    {
        var offset = 0;
        var pointer = paragraph.ContentStart;
        while (pointer is not null && pointer.CompareTo(position) < 0)
        {
            var context = pointer.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                var text = pointer.GetTextInRun(LogicalDirection.Forward);
                // The distance from this run's start to the position. A value no larger than the
                // run length means the position falls inside this run.
                var inRun = pointer.GetOffsetToPosition(position);
                if (inRun <= text.Length)
                {
                    return offset + inRun;
                }

                offset += text.Length;
            }
            else if (context == TextPointerContext.ElementStart &&
                     pointer.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
            {
                offset += Environment.NewLine.Length;
            }

            var next = pointer.GetNextContextPosition(LogicalDirection.Forward);
            // Stops when there is no next position or the pointer fails to advance, so the loop
            // cannot spin forever at the content end.
            if (next is null || next.CompareTo(pointer) <= 0)
            {
                break;
            }

            pointer = next;
        }

        return offset;
    }

    /// <summary>Returns the nearest text pointer for a caret offset that excludes list markers.</summary>
    public static TextPointer GetEditablePosition(Paragraph paragraph, int offset)
    {
        var requested = Math.Max(0, offset);
        var pointer = paragraph.ContentStart;
        TextPointer? previousTextPosition = null;
        while (pointer is not null && pointer.CompareTo(paragraph.ContentEnd) < 0)
        {
            var context = pointer.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                var text = pointer.GetTextInRun(LogicalDirection.Forward);
                // An offset exactly at a run's end returns that end, before any following break,
                // instead of the start of the next run.
                if (requested <= text.Length)
                {
                    return pointer.GetPositionAtOffset(requested) ?? pointer;
                }

                requested -= text.Length;
                previousTextPosition = pointer.GetPositionAtOffset(text.Length);
            }
            else if (context == TextPointerContext.ElementStart &&
                     pointer.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
            {
                // An offset that falls within a break's newline characters maps to the position
                // just before the break.
                if (requested < Environment.NewLine.Length)
                {
                    return pointer;
                }

                requested -= Environment.NewLine.Length;
            }

            var next = pointer.GetNextContextPosition(LogicalDirection.Forward);
            if (next is null || next.CompareTo(pointer) <= 0)
            {
                break;
            }

            pointer = next;
        }

        return previousTextPosition ?? paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward) ?? paragraph.ContentEnd;
    }

    /// <summary>
    /// The one traversal behind both model building and owner lookup. Both modes visit and emit the
    /// same elements in the same order, which keeps caret indexes aligned with model blocks. Blocks
    /// of unhandled kinds, and containers without stored JSON, are not emitted.
    /// </summary>
    private static void WalkModelBlocks(FlowDocument document, bool buildBlocks, Action<DependencyObject, RichTextBlock?> emit)
    {
        foreach (var block in document.Blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    if (!buildBlocks)
                    {
                        emit(paragraph, null);
                        break;
                    }
                    // Top-level paragraphs take checklist status from the attached flag and their
                    // indent from their own left margin.
                    var editedMetadata = FromParagraph(paragraph, ChecklistDocumentProperties.GetIsChecklist(paragraph) ? RichListKind.Checklist : RichListKind.None, IndentFromMargin(paragraph.Margin.Left));
                    var modelBlock = MergeOriginalBlock(paragraph, editedMetadata);
                    if (modelBlock.Type == "blockQuote")
                    {
                        // Subtracts the 18 that ApplyBlockStyle adds to quotes, so the indent
                        // round-trips. Level 1 is built as margin 42 and reads back as (42 - 18) /
                        // 24 = 1.
                        modelBlock.IndentLevel = IndentFromMargin(paragraph.Margin.Left - 18);
                    }
                    emit(paragraph, modelBlock);
                    break;
                case List list:
                    // A list's indent comes from its own margin, because ToFlowDocument puts the
                    // indent there and gives item paragraphs zero margin.
                    WalkList(list, IndentFromMargin(list.Margin.Left), buildBlocks, emit);
                    break;
                case Section section:
                    WalkSection(section, buildBlocks, emit);
                    break;
                default:
                    WalkContainerOrTable(block, buildBlocks, emit);
                    break;
            }
        }
    }

    private static void WalkList(List list, int indent, bool buildBlocks, Action<DependencyObject, RichTextBlock?> emit)
    {
        // Decimal, roman and latin markers count as numbered. Disc and every other marker style
        // count as bulleted.
        var kind = list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin
            ? RichListKind.Numbered
            : RichListKind.Bulleted;
        foreach (ListItem item in list.ListItems)
        {
            foreach (var child in item.Blocks)
            {
                WalkListItemChild(child, kind, indent, buildBlocks, emit);
            }
        }
    }

    /// <summary>
    /// A paragraph inside a list item takes the list's kind and indent and ignores its own margin.
    /// Sections in an item are flattened with that same kind and indent.
    /// </summary>
    private static void WalkListItemChild(Block child, RichListKind kind, int indent, bool buildBlocks, Action<DependencyObject, RichTextBlock?> emit)
    {
        switch (child)
        {
            case Paragraph paragraph:
                emit(paragraph, buildBlocks ? MergeOriginalBlock(paragraph, FromParagraph(paragraph, kind, indent)) : null);
                break;
            case List nested:
                // Nested lists, which ToFlowDocument never builds itself, go one level deeper than
                // their parent, capped at MaxIndentLevel.
                WalkList(nested, Math.Min(indent + 1, MaxIndentLevel), buildBlocks, emit);
                break;
            case Section section:
                foreach (var block in section.Blocks)
                {
                    WalkListItemChild(block, kind, indent, buildBlocks, emit);
                }
                break;
            default:
                WalkContainerOrTable(child, buildBlocks, emit);
                break;
        }
    }

    /// <summary>
    /// Paragraphs inside sections are read as non-list blocks with indent taken from their margin.
    /// Nested sections and lists recurse, so content is flattened into document order.
    /// </summary>
    private static void WalkSection(Section section, bool buildBlocks, Action<DependencyObject, RichTextBlock?> emit)
    {
        foreach (var block in section.Blocks)
        {
            switch (block)
            {
                case Paragraph paragraph:
                    emit(paragraph, buildBlocks ? MergeOriginalBlock(paragraph, FromParagraph(paragraph, RichListKind.None, IndentFromMargin(paragraph.Margin.Left))) : null);
                    break;
                case List list:
                    WalkList(list, IndentFromMargin(list.Margin.Left), buildBlocks, emit);
                    break;
                case Section nested:
                    WalkSection(nested, buildBlocks, emit);
                    break;
                default:
                    WalkContainerOrTable(block, buildBlocks, emit);
                    break;
            }
        }
    }

    /// <summary>
    /// A container counts only if it carries stored block JSON. It then round-trips that block
    /// unchanged, since placeholder content is not editable. Tables are always emitted and rebuilt
    /// from their cells.
    /// </summary>
    private static void WalkContainerOrTable(Block block, bool buildBlocks, Action<DependencyObject, RichTextBlock?> emit)
    {
        if (block is BlockUIContainer container)
        {
            var original = ReadOriginalBlock(container);
            if (original is not null)
            {
                emit(container, buildBlocks ? original : null);
            }
        }
        else if (block is Table table)
        {
            emit(table, buildBlocks ? FromFlowTable(table) : null);
        }
    }

    /// <summary>
    /// Renders the model to a temporary flow document, saves its content as XamlPackage and loads
    /// that into start..replacedEnd, replacing whatever was there. The fragment is returned so a
    /// caller can pass it to RestoreOriginalBlockMetadata. No open callback is passed, so subnote
    /// cards made here have no Open button.
    /// </summary>
    public static (FlowDocument Fragment, TextRange Target) InsertDocumentFragment(
        RichTextBox editor,
        Roost.Core.Models.RichTextDocument document,
        Func<Guid, string?>? resolveAssetPath,
        bool workspaceEditing,
        TextPointer start,
        TextPointer replacedEnd)
    {
        var target = new TextRange(start, replacedEnd);
        var fragment = ToFlowDocument(document, resolveAssetPath, workspaceEditing);
        using var stream = new MemoryStream();
        new TextRange(fragment.ContentStart, fragment.ContentEnd).Save(stream, DataFormats.XamlPackage, true);
        // Rewinds the stream after writing. Otherwise Load would start reading at the end.
        stream.Position = 0;
        target.Load(stream, DataFormats.XamlPackage);
        return (fragment, target);
    }

    public static (TextPointer SelectionStart, TextPointer SelectionEnd) FinalizeInsertedSelection(RichTextBox editor, TextRange target)
    {
        // A zero offset re-creates the endpoints with chosen gravity. The start binds forward and
        // the end backward, so the pair keeps bracketing the inserted content if text is typed at
        // either edge. The caret is then collapsed at the end.
        var selectionStart = target.Start.GetPositionAtOffset(0, LogicalDirection.Forward) ?? target.Start;
        var selectionEnd = target.End.GetPositionAtOffset(0, LogicalDirection.Backward) ?? target.End;
        editor.Selection.Select(selectionEnd, selectionEnd);
        editor.CaretPosition = selectionEnd;
        return (selectionStart, selectionEnd);
    }

    /// <summary>
    /// The source is the fragment and the destination is the live document. Destination owners that
    /// intersect the inserted range are paired by index with every fragment owner. A pair only
    /// receives JSON when the types match and the paragraph texts are equal, so a paragraph that
    /// merged with surrounding text keeps its own metadata.
    /// </summary>
    public static void RestoreOriginalBlockMetadata(FlowDocument source, FlowDocument destination, TextRange insertedRange)
    {
        var sourceOwners = EnumerateMetadataOwners(source.Blocks).ToList();
        var destinationOwners = EnumerateMetadataOwners(destination.Blocks)
            .Where(owner => OwnerIntersects(owner, insertedRange))
            .ToList();
        // Tolerates exactly one extra trailing empty paragraph among the destination owners and
        // drops it before pairing, so an otherwise exact match is not rejected.
        if (destinationOwners.Count == sourceOwners.Count + 1 &&
            destinationOwners[^1] is Paragraph extra &&
            OwnerText(extra) is "")
        {
            destinationOwners.RemoveAt(destinationOwners.Count - 1);
        }
        // If the counts still differ, the pairing would be unreliable, so nothing is restored.
        if (sourceOwners.Count != destinationOwners.Count)
        {
            return;
        }
        for (var index = 0; index < sourceOwners.Count; index++)
        {
            var sourceOwner = sourceOwners[index];
            var json = StructuredBlockProperties.GetOriginalBlockJson(sourceOwner);
            if (string.IsNullOrWhiteSpace(json))
            {
                continue;
            }
            var destinationOwner = destinationOwners[index];
            // OwnerText is null for tables and containers, so those are paired by type alone.
            if (destinationOwner.GetType() != sourceOwner.GetType() ||
                !string.Equals(OwnerText(destinationOwner), OwnerText(sourceOwner), StringComparison.Ordinal))
            {
                continue;
            }
            StructuredBlockProperties.SetOriginalBlockJson(destinationOwner, json);
            if (sourceOwner is Paragraph sourceParagraph && ChecklistDocumentProperties.GetIsChecklist(sourceParagraph) && destinationOwner is Paragraph destinationParagraph)
            {
                RestoreChecklistVisual(sourceParagraph, destinationParagraph);
            }
        }
    }

    /// <summary>
    /// Brings the checklist flags across and replaces every checkbox container in the destination
    /// with one fresh checkbox at the front. Its size copies the first source checkbox width, or
    /// uses 16 when the source has none.
    /// </summary>
    private static void RestoreChecklistVisual(Paragraph sourceParagraph, Paragraph destinationParagraph)
    {
        var isChecked = ChecklistDocumentProperties.GetIsChecked(sourceParagraph);
        ChecklistDocumentProperties.SetIsChecklist(destinationParagraph, true);
        ChecklistDocumentProperties.SetIsChecked(destinationParagraph, isChecked);
        // Copied to an array first, because removing from Inlines while enumerating it would
        // invalidate the enumeration.
        foreach (var inline in destinationParagraph.Inlines.OfType<InlineUIContainer>().Where(container => container.Child is CheckBox).ToArray())
        {
            destinationParagraph.Inlines.Remove(inline);
        }
        var checkbox = BuildChecklistCheckboxInline(
            sourceParagraph.Inlines
                .OfType<InlineUIContainer>()
                .Select(container => container.Child as CheckBox)
                .FirstOrDefault(box => box is not null)?.Width ?? ChecklistCheckboxBaseSize,
            isChecked);
        var firstRunInline = destinationParagraph.Inlines.FirstInline;
        if (firstRunInline is not null)
        {
            destinationParagraph.Inlines.InsertBefore(firstRunInline, checkbox);
        }
        else
        {
            destinationParagraph.Inlines.Add(checkbox);
        }
    }

    /// <summary>Copies sidecar metadata back when a fragment is extracted from a live document.</summary>
    public static void CaptureOriginalBlockMetadata(FlowDocument fragment, FlowDocument liveDocument, TextRange selection)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        ArgumentNullException.ThrowIfNull(liveDocument);
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.IsEmpty)
        {
            return;
        }

        var liveOwners = EnumerateMetadataOwners(liveDocument.Blocks)
            .Where(owner => OwnerIntersects(owner, selection))
            .ToList();
        var fragmentOwners = EnumerateMetadataOwners(fragment.Blocks).ToList();
        // Gives up when the counts differ, because index pairing would then attach JSON to the
        // wrong blocks.
        if (liveOwners.Count != fragmentOwners.Count)
        {
            return;
        }

        for (var index = 0; index < liveOwners.Count; index++)
        {
            var liveOwner = liveOwners[index];
            if (!OwnerFullyWithin(liveOwner, selection))
            {
                continue;
            }
            var fragmentOwner = fragmentOwners[index];
            if (fragmentOwner.GetType() != liveOwner.GetType() ||
                !string.Equals(OwnerText(fragmentOwner), OwnerText(liveOwner), StringComparison.Ordinal))
            {
                continue;
            }

            var json = StructuredBlockProperties.GetOriginalBlockJson(liveOwner);
            if (!string.IsNullOrWhiteSpace(json))
            {
                StructuredBlockProperties.SetOriginalBlockJson(fragmentOwner, json);
            }
            // Only paragraph pairs can carry checklist state, so non-paragraph pairs stop after
            // the JSON copy.
            if (liveOwner is not Paragraph sourceParagraph || fragmentOwner is not Paragraph destinationParagraph)
            {
                continue;
            }
            if (ChecklistDocumentProperties.GetIsChecklist(sourceParagraph))
            {
                RestoreChecklistVisual(sourceParagraph, destinationParagraph);
            }
        }
    }

    /// <summary>Adds Note Roost's private selected-text metadata to a copied selection.</summary>
    /// <remarks>
    /// This follows the WPF guidance of supplying richer formats through a DataObject copy handler rather
    /// than relying on plain text. The custom format is versioned and coexists with standard XAML and RTF
    /// so paste can remain rich inside Note Roost without pretending external applications understand it.
    /// </remarks>
    public static void WriteNativeClipboardEnvelope(RichTextBox editor, IDataObject dataObject, Func<Guid, string?>? resolveAssetPath)
    {
        if (editor.Selection.IsEmpty)
        {
            return;
        }
        try
        {
            using var stream = new MemoryStream();
            editor.Selection.Save(stream, DataFormats.XamlPackage, true);
            stream.Position = 0;
            // Starts with one empty paragraph so ContentStart and ContentEnd form a valid range
            // for Load to replace.
            var fragment = new FlowDocument(new Paragraph());
            new TextRange(fragment.ContentStart, fragment.ContentEnd).Load(stream, DataFormats.XamlPackage);
            // Carry the original sidecar JSON from the selected live blocks into this fragment.
            // Unedited paragraphs then round-trip metadata absent from a flow document.
            CaptureOriginalBlockMetadata(fragment, editor.Document, editor.Selection);
            // FromFlowDocument also deduplicates ids, so a selection holding repeated blocks still
            // yields unique ids.
            var model = FromFlowDocument(fragment);
            dataObject.SetData("NoteRoost.RichTextDocument.v2", ClipboardPastePipeline.SerializeNativeClipboard(model, resolveAssetPath), false);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException)
        {
            // Omitting the optional private envelope preserves plain-text and RTF copy rather than failing the command.
        }
    }

    /// <summary>
    /// Differs from WalkModelBlocks on purpose. It yields every table and every container,
    /// including containers without JSON, and recurses into list items and sections without list
    /// semantics. Both sides of each pairing use this enumerator, so their index sequences match.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateMetadataOwners(BlockCollection blocks)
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
                        foreach (var owner in EnumerateMetadataOwners(item.Blocks))
                        {
                            yield return owner;
                        }
                    }
                    break;
                case Section section:
                    foreach (var owner in EnumerateMetadataOwners(section.Blocks))
                    {
                        yield return owner;
                    }
                    break;
                case Table table:
                    yield return table;
                    break;
                case BlockUIContainer container:
                    yield return container;
                    break;
            }
        }
    }

    /// <summary>
    /// Non-paragraphs yield null, so comparing any two tables or containers by text always
    /// succeeds.
    /// </summary>
    private static string? OwnerText(DependencyObject owner) => owner is Paragraph paragraph ? new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text : null;

    /// <summary>
    /// Uses strict comparisons, so an element that only touches a range boundary does not count. An
    /// element ending exactly at range.Start compares as 0 and is excluded.
    /// </summary>
    private static bool OwnerIntersects(DependencyObject owner, TextRange range) =>
        owner is TextElement element && element.ContentEnd.CompareTo(range.Start) > 0 && element.ContentStart.CompareTo(range.End) < 0;

    /// <summary>
    /// Requires both content edges of the element to be within the range.
    /// </summary>
    private static bool OwnerFullyWithin(DependencyObject owner, TextRange range) =>
        owner is TextElement element && range.Contains(element.ContentStart) && range.Contains(element.ContentEnd);

    /// <summary>
    /// Keeps the paragraph's own indent margin, as for a top-level block.
    /// </summary>
    public static Paragraph ToFlowParagraph(RichTextBlock block) => ToParagraph(block);

    /// <summary>
    /// Scales the checkbox by the first run's size relative to 13, rounded to one decimal. A size
    /// of 14.67 gives 16 × 14.67 / 13 = 18.06, which rounds to 18.1. A missing size, or one outside
    /// (0, 200], gives 16.
    /// </summary>
    private static double ChecklistCheckboxSize(RichTextBlock block)
    {
        var fontSize = block.Runs.FirstOrDefault()?.FontSize;
        return fontSize is > 0 and <= 200
            ? Math.Round(ChecklistCheckboxBaseSize * (fontSize.Value / PopOutFontSizeBaseline), 1)
            : ChecklistCheckboxBaseSize;
    }

    private static InlineUIContainer BuildChecklistCheckboxInline(double checkboxSize, bool isChecked)
    {
        // The checkbox cannot take keyboard focus. Its tooltip and automation name are fixed from
        // the checked state at creation time.
        var checkbox = new CheckBox
        {
            IsChecked = isChecked,
            Width = checkboxSize,
            Height = checkboxSize,
            Margin = new Thickness(0, 0, 6, -1),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            ToolTip = isChecked ? "Mark incomplete" : "Mark complete"
        };
        AutomationProperties.SetName(checkbox, isChecked ? "Completed checklist item" : "Incomplete checklist item");
        checkbox.SetResourceReference(FrameworkElement.StyleProperty, "ChecklistCheckBoxStyle");
        return new InlineUIContainer(checkbox)
        {
            BaselineAlignment = BaselineAlignment.Center
        };
    }

    /// <summary>
    /// Margin must be set first because ApplyBlockStyle and ApplyBlockSpacing build on Margin.Left.
    /// Spacing runs after style so it can replace the bottom margin that style set. Alignment
    /// values other than center and right render as left.
    /// </summary>
    private static Paragraph ToParagraph(RichTextBlock block, bool includeIndent = true)
    {
        var paragraph = new Paragraph
        {
            Margin = includeIndent ? new(block.IndentLevel * IndentWidth, 0, 0, 0) : new(0),
            TextAlignment = block.Alignment switch
            {
                RichBlockAlignment.Center => TextAlignment.Center,
                RichBlockAlignment.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            }
        };
        ApplyBlockStyle(paragraph, block);
        ApplyBlockSpacing(paragraph, block);
        // Plain paragraphs get no JSON, because FromParagraph rebuilds every field they use. Their
        // id is not stored, so the block read back carries whatever id a new RichTextBlock
        // receives.
        if (!IsTrivialReconstructibleBlock(block))
        {
            StructuredBlockProperties.SetOriginalBlockJson(paragraph, SerializeBlock(block));
        }
        if (block.ListKind == RichListKind.Checklist)
        {
            ChecklistDocumentProperties.SetIsChecklist(paragraph, true);
            ChecklistDocumentProperties.SetIsChecked(paragraph, block.IsChecked);
            // The checkbox goes in before the text runs. AppendRuns skips inline UI, so the
            // checkbox adds neither text nor offset.
            paragraph.Inlines.Add(BuildChecklistCheckboxInline(ChecklistCheckboxSize(block), block.IsChecked));
        }
        foreach (var item in block.Runs)
        {
            var run = new Run(item.Text);
            ApplyFormatting(run, item);
            // Only absolute URIs become hyperlinks. A relative or malformed link renders as a
            // plain run, and the link is absent when the paragraph is read back.
            if (!string.IsNullOrWhiteSpace(item.Hyperlink) && Uri.TryCreate(item.Hyperlink, UriKind.Absolute, out var uri))
            {
                paragraph.Inlines.Add(new Hyperlink(run) { NavigateUri = uri });
            }
            else
            {
                paragraph.Inlines.Add(run);
            }
        }
        return paragraph;
    }

    /// <summary>
    /// List kind and indent come from the caller, because they depend on the paragraph's parent
    /// List or margin, not on the paragraph alone. Justified text reads back as left, and a
    /// paragraph with no runs gets one empty run.
    /// </summary>
    private static RichTextBlock FromParagraph(Paragraph paragraph, RichListKind listKind, int indent)
    {
        var block = new RichTextBlock
        {
            ListKind = listKind,
            IndentLevel = indent,
            IsChecked = listKind == RichListKind.Checklist && ChecklistDocumentProperties.GetIsChecked(paragraph),
            Alignment = paragraph.TextAlignment switch
            {
                System.Windows.TextAlignment.Center => RichBlockAlignment.Center,
                System.Windows.TextAlignment.Right => RichBlockAlignment.Right,
                _ => RichBlockAlignment.Left
            }
        };
        AppendRuns(paragraph.Inlines, block.Runs, null);
        if (block.Runs.Count == 0)
        {
            block.Runs.Add(new RichTextRun());
        }
        return block;
    }

    /// <summary>
    /// Flattens nested inlines into a run sequence. Formatting on an enclosing Span is not read,
    /// because FromRun looks only at the Run's own local values. Inline UI such as checkboxes falls
    /// through and adds nothing.
    /// </summary>
    private static void AppendRuns(InlineCollection inlines, ICollection<RichTextRun> destination, string? inheritedHyperlink)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    destination.Add(FromRun(run, inheritedHyperlink));
                    break;
                // Must come before the Span case, since Hyperlink derives from Span. The link's
                // URI is inherited by every run inside it, and a nested hyperlink replaces it.
                case Hyperlink hyperlink:
                    AppendRuns(hyperlink.Inlines, destination, hyperlink.NavigateUri?.ToString());
                    break;
                case Span span:
                    AppendRuns(span.Inlines, destination, inheritedHyperlink);
                    break;
                case LineBreak:
                    // Each break becomes its own newline run, matching the newline length counted
                    // by the caret offset helpers.
                    destination.Add(new RichTextRun { Text = Environment.NewLine });
                    break;
            }
        }
    }

    private static RichTextRun FromRun(Run run, string? hyperlink)
    {
        // Distinguish unset run formatting from an explicit value that happens to match the
        // display default. Changing font family without resaving body size must not rewrite the
        // size as 14.67.
        var explicitFamily = run.ReadLocalValue(TextElement.FontFamilyProperty);
        var explicitSize = run.ReadLocalValue(TextElement.FontSizeProperty);
        var explicitWeight = run.ReadLocalValue(TextElement.FontWeightProperty);
        var explicitStyle = run.ReadLocalValue(TextElement.FontStyleProperty);
        var decorations = run.ReadLocalValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        var background = run.ReadLocalValue(TextElement.BackgroundProperty);
        // ReadLocalValue returns UnsetValue for properties that were never set, so the type tests
        // fail and the field stays null or false. Weight counts as bold at Bold or heavier, so
        // SemiBold does not.
        return new()
        {
            Text = run.Text ?? string.Empty,
            FontFamily = explicitFamily is FontFamily family ? family.Source : null,
            FontSize = explicitSize is double size && !double.IsNaN(size) ? size : null,
            Bold = explicitWeight is FontWeight weight && weight >= FontWeights.Bold,
            Italic = explicitStyle is FontStyle style && style == FontStyles.Italic,
            Underline = decorations?.Any(decoration => decoration.Location == TextDecorationLocation.Underline) == true,
            Strikethrough = decorations?.Any(decoration => decoration.Location == TextDecorationLocation.Strikethrough) == true,
            ForegroundColor = !StructuredBlockProperties.GetAutomaticForeground(run) || background is SolidColorBrush backgroundBrush && backgroundBrush.Color.A > 0 ? ColorString(run.Foreground) : null,
            HighlightColor = background is Brush highlight ? ColorString(highlight) : null,
            Hyperlink = hyperlink
        };
    }

    /// <summary>
    /// Sets only what the model specifies and leaves everything else unset, so FromRun reads those
    /// fields back as null or false. An unparseable family name is ignored, as is a size outside
    /// (0, 200].
    /// </summary>
    private static void ApplyFormatting(Run run, RichTextRun model)
    {
        if (!string.IsNullOrWhiteSpace(model.FontFamily))
        {
            try { run.FontFamily = new(model.FontFamily); } catch (ArgumentException) { }
        }
        if (model.FontSize is > 0 and <= 200)
        {
            run.FontSize = model.FontSize.Value;
        }
        if (model.Bold)
        {
            run.FontWeight = FontWeights.Bold;
        }
        if (model.Italic)
        {
            run.FontStyle = FontStyles.Italic;
        }
        if (model.Underline || model.Strikethrough)
        {
            var decorations = new TextDecorationCollection();
            if (model.Underline)
            {
                // Takes the single decoration from the predefined collection, so both lines can
                // share one collection.
                decorations.Add(TextDecorations.Underline[0]);
            }
            if (model.Strikethrough)
            {
                decorations.Add(TextDecorations.Strikethrough[0]);
            }
            run.TextDecorations = decorations;
        }
        // A valid color turns off the theme flag for this run. Otherwise the run is marked as
        // following the theme foreground.
        if (TryBrush(model.ForegroundColor, out var foreground))
        {
            StructuredBlockProperties.SetAutomaticForeground(run, false);
            run.Foreground = foreground;
        }
        else
        {
            StructuredBlockProperties.SetAutomaticForeground(run, true);
        }
        if (TryBrush(model.HighlightColor, out var highlight))
        {
            run.Background = highlight;
        }
    }

    /// <summary>
    /// Negative margins count as 0, the result is rounded to the nearest level, and it is clamped
    /// to 0..12. Math.Round rounds halves to even, so 36 (1.5) gives 2 and 60 (2.5) also gives 2.
    /// </summary>
    private static int IndentFromMargin(double margin) => Math.Clamp((int)Math.Round(Math.Max(0, margin) / IndentWidth), 0, MaxIndentLevel);
    /// <summary>
    /// Color.ToString gives #AARRGGBB text, for example #FFFF0000 for opaque red. Fully transparent
    /// solid colors give null.
    /// </summary>
    private static string? ColorString(Brush? brush) => brush is SolidColorBrush solid && solid.Color.A > 0 ? solid.Color.ToString() : null;

    /// <summary>
    /// Parses named or hex colors with BrushConverter and freezes the result when possible. Blank
    /// input and parse failures return false with a null brush.
    /// </summary>
    private static bool TryBrush(string? value, out Brush? brush)
    {
        brush = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            brush = (Brush)new BrushConverter().ConvertFromString(value)!;
            if (brush?.CanFreeze == true)
            {
                brush.Freeze();
            }
            return brush is not null;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }
    /// <summary>
    /// "table" is in this list, but ToFlowDocument only reaches this check for tables outside
    /// workspace editing.
    /// </summary>
    private static bool IsComplexBlock(RichTextBlock block) => block.Type is "image" or "table" or "divider" or "subnoteReference" or "fileReference" or "unsupported";

    /// <summary>
    /// Shows a block the text editor cannot edit (image, read-only table, divider, subnote or file reference,
    /// unsupported content) as a non-editable container that keeps the original block, so the model round-trips.
    /// </summary>
    private static Block ToComplexPlaceholder(
        RichTextBlock block,
        Func<Guid, string?>? assetPathResolver,
        Action<Guid>? openEmbeddedNote,
        Func<Guid, string?>? embeddedPresentation,
        bool workspaceEditing)
    {
        // Every type not listed, including "unsupported", falls to the caption. The full block
        // JSON goes on the container, so WalkContainerOrTable returns the block unchanged.
        var payload = block.Payload;
        UIElement child = block.Type switch
        {
            "image" => ImagePlaceholder(payload, assetPathResolver),
            "table" => ReadOnlyTablePlaceholder(payload),
            "divider" => new Border { Height = 1, Margin = new(0, 8, 0, 8), Background = Brushes.Gray, Opacity = 0.5 },
            "subnoteReference" => SubnotePlaceholder(payload, openEmbeddedNote, embeddedPresentation, workspaceEditing),
            "fileReference" => CaptionPlaceholder("File: " + (payload?.DisplayName ?? payload?.Title ?? "linked file")),
            _ => CaptionPlaceholder("Content from a newer version is preserved here and cannot be edited.")
        };
        var container = new BlockUIContainer(child) { Margin = new(0, 4, 0, 4) };
        StructuredBlockProperties.SetOriginalBlockJson(container, SerializeBlock(block));
        return container;
    }

    private static UIElement ImagePlaceholder(RichBlockPayload? payload, Func<Guid, string?>? assetPathResolver)
    {
        // A missing asset id, resolver, resolved path or file shows a caption instead. Its text
        // prefers the alt text, then the display name.
        var path = payload?.AssetId is { } assetId ? assetPathResolver?.Invoke(assetId) : null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return CaptionPlaceholder("Image: " + (payload?.AltText ?? payload?.DisplayName ?? "missing image file"));
        }

        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the file
        // afterwards. Freezing makes it read-only.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        var image = new Image
        {
            Source = bitmap,
            Stretch = payload?.PreserveAspectRatio == false ? Stretch.Fill : Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = payload?.AltText
        };
        // Only a positive size is applied. Otherwise the image keeps its natural or stretched
        // size.
        if (payload?.Width is > 0) image.Width = payload.Width.Value;
        if (payload?.Height is > 0) image.Height = payload.Height.Value;
        AutomationProperties.SetName(image, payload?.AltText ?? "Image");
        if (string.IsNullOrWhiteSpace(payload?.Caption))
        {
            return image;
        }

        var panel = new StackPanel();
        panel.Children.Add(image);
        // Caption is known to be non-null here, because the blank check above returned early.
        panel.Children.Add(CaptionPlaceholder(payload.Caption));
        return panel;
    }

    /// <summary>
    /// Columns grow to fit the widest row, so shorter rows simply leave empty grid slots. Only the
    /// first row is bolded, and only when HasHeaderRow is set.
    /// </summary>
    private static UIElement ReadOnlyTablePlaceholder(RichBlockPayload? payload)
    {
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        var rows = payload?.Rows ?? [];
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var column = 0; column < rows[rowIndex].Cells.Count; column++)
            {
                while (grid.ColumnDefinitions.Count <= column)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                }
                var cell = new TextBlock
                {
                    Text = string.Concat(rows[rowIndex].Cells[column].Runs.Select(run => run.Text)),
                    Margin = new(7, 5, 7, 5),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = rowIndex == 0 && payload!.HasHeaderRow ? FontWeights.SemiBold : FontWeights.Normal
                };
                var border = new Border { Child = cell, BorderThickness = new(0.5), BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 221)) };
                Grid.SetRow(border, rowIndex);
                Grid.SetColumn(border, column);
                grid.Children.Add(border);
            }
        }
        return grid;
    }

    private static UIElement SubnotePlaceholder(
        RichBlockPayload? payload,
        Action<Guid>? openEmbeddedNote,
        Func<Guid, string?>? embeddedPresentation,
        bool workspaceEditing)
    {
        var noteId = payload?.NoteId;
        // The title prefers the live presentation text for the note id, then the stored title,
        // then "Subnote".
        var title = (noteId is { } id ? embeddedPresentation?.Invoke(id) : null) ?? payload?.Title ?? "Subnote";
        var panel = new DockPanel { LastChildFill = true };
        // The Open button needs a note id and a callback, and appears only in workspace editing.
        if (noteId is { } childId && openEmbeddedNote is not null && workspaceEditing)
        {
            var open = new Button { Content = "Open", Margin = new(8, 0, 0, 0), Padding = new(8, 2, 8, 2), Focusable = false, Tag = childId };
            open.Click += (_, _) => openEmbeddedNote(childId);
            DockPanel.SetDock(open, Dock.Right);
            // The docked button is added before the text so the text fills the space left of it,
            // and is cut off with an ellipsis if it is too long.
            panel.Children.Add(open);
        }
        panel.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        var card = new Border
        {
            Child = panel,
            Padding = new(10, 6, 10, 6),
            BorderThickness = new(1),
            BorderBrush = Brushes.Gray,
            CornerRadius = new(4),
            Tag = noteId
        };
        AutomationProperties.SetName(card, "Subnote " + title);
        return card;
    }

    private static TextBlock CaptionPlaceholder(string text)
    {
        var caption = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontStyle = FontStyles.Italic, Margin = new(0, 2, 0, 2) };
        // A resource reference rather than a fixed brush, so the caption follows theme changes.
        caption.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return caption;
    }

    /// <summary>
    /// Builds an editable table and stores the block JSON on it, so FromFlowTable can keep row and
    /// cell fields beyond their text. Rows shorter than the widest are padded with empty cells, and
    /// a table with no rows gets a single empty cell.
    /// </summary>
    private static Table ToFlowTable(RichTextBlock block)
    {
        var table = new Table { CellSpacing = 0, Margin = new(0, 8, 0, 8) };
        StructuredBlockProperties.SetOriginalBlockJson(table, SerializeBlock(block));
        var rows = block.Payload?.Rows ?? [];
        // DefaultIfEmpty keeps Max from throwing when there are no rows, and Math.Max keeps at
        // least one column when every row is empty.
        var columns = Math.Max(1, rows.Select(row => row.Cells.Count).DefaultIfEmpty(1).Max());
        for (var column = 0; column < columns; column++)
        {
            table.Columns.Add(new());
        }
        var group = new TableRowGroup();
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = new TableRow();
            foreach (var sourceCell in rows[rowIndex].Cells)
            {
                var paragraph = new Paragraph { Margin = new(2) };
                foreach (var run in sourceCell.Runs)
                {
                    var textRun = new Run(run.Text);
                    ApplyFormatting(textRun, run);
                    paragraph.Inlines.Add(textRun);
                }
                // Each cell holds at least one run, so the caret can be placed inside an empty
                // cell.
                if (paragraph.Inlines.Count == 0)
                {
                    paragraph.Inlines.Add(new Run());
                }
                // Header shading and weight apply only to the first row's source cells, not to
                // padding cells added below.
                var cellBackground = rowIndex == 0 && block.Payload?.HasHeaderRow == true
                    ? new SolidColorBrush(Color.FromRgb(237, 241, 243))
                    : Brushes.Transparent;
                var tableCell = new TableCell(paragraph)
                {
                    Padding = new(7, 5, 7, 5),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 221)),
                    BorderThickness = new(0.5),
                    Background = cellBackground
                };
                if (rowIndex == 0 && block.Payload?.HasHeaderRow == true)
                {
                    paragraph.FontWeight = FontWeights.SemiBold;
                }
                row.Cells.Add(tableCell);
            }
            while (row.Cells.Count < columns)
            {
                row.Cells.Add(new TableCell(new Paragraph(new Run()))
                {
                    Padding = new(7, 5, 7, 5),
                    BorderThickness = new(0.5),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(207, 216, 221))
                });
            }
            group.Rows.Add(row);
        }
        if (group.Rows.Count == 0)
        {
            group.Rows.Add(new TableRow { Cells = { new(new Paragraph(new Run())) } });
        }
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Reuses the stored block and pairs rows and cells with the old models by index. Only their
    /// runs are replaced, so any other fields carry over. For example, a 2×2 table with an added
    /// row keeps the models for rows 0–1 and creates row 2. Trailing rows or cells that were
    /// removed disappear.
    /// </summary>
    private static RichTextBlock FromFlowTable(Table table)
    {
        var block = ReadOriginalBlock(table) ?? new RichTextBlock { Type = "table", Payload = new() };
        block.Type = "table";
        block.Payload ??= new();
        var existingRows = block.Payload.Rows.ToArray();
        var rows = new List<RichTableRow>();
        var rowIndex = 0;
        foreach (var row in table.RowGroups.SelectMany(group => group.Rows))
        {
            var rowModel = rowIndex < existingRows.Length ? existingRows[rowIndex] : new();
            var existingCells = rowModel.Cells.ToArray();
            // Clears the cell list before refilling it, so cells removed from a row do not
            // survive.
            rowModel.Cells = [];
            var cellIndex = 0;
            foreach (var cell in row.Cells)
            {
                var cellModel = cellIndex < existingCells.Length ? existingCells[cellIndex] : new();
                cellModel.Runs = [];
                // Runs from several paragraphs in one cell are joined with no separator between
                // them.
                foreach (var paragraph in cell.Blocks.OfType<Paragraph>()) AppendRuns(paragraph.Inlines, cellModel.Runs, null);
                if (cellModel.Runs.Count == 0) cellModel.Runs.Add(new());
                rowModel.Cells.Add(cellModel);
                cellIndex++;
            }
            rows.Add(rowModel);
            rowIndex++;
        }
        block.Payload.Rows = rows;
        return block;
    }

    /// <summary>
    /// Wraps the single block in a document so the document codec can be used. ReadOriginalBlock
    /// reverses this by taking the first block.
    /// </summary>
    private static string SerializeBlock(RichTextBlock block)
    {
        var document = new Roost.Core.Models.RichTextDocument { Blocks = [block] };
        return RichTextDocumentCodec.Serialize(document);
    }

    /// <summary>
    /// True only for a plain paragraph with no style, payload, spacing, children or extensions.
    /// FromParagraph rebuilds such blocks completely.
    /// </summary>
    private static bool IsTrivialReconstructibleBlock(RichTextBlock block) =>
        block.Type == "paragraph" &&
        block.Style is null &&
        block.Payload is null &&
        block.LineSpacing is null &&
        block.ParagraphSpacing is null &&
        block.Children.Count == 0 &&
        (block.Extensions is null || block.Extensions.Count == 0);

    /// <summary>
    /// Returns null when the element carries no stored block.
    /// </summary>
    public static string? GetOriginalBlockId(DependencyObject owner) => ReadOriginalBlock(owner)?.Id;

    public static string? GetOriginalBlockType(DependencyObject owner) => ReadOriginalBlock(owner)?.Type;

    /// <summary>
    /// Parses the stored JSON on every call. Blank JSON, or a result with no document or blocks,
    /// gives null.
    /// </summary>
    private static RichTextBlock? ReadOriginalBlock(DependencyObject owner)
    {
        var json = StructuredBlockProperties.GetOriginalBlockJson(owner);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        var document = RichTextDocumentCodec.Deserialize(json).Document;
        return document?.Blocks.FirstOrDefault();
    }

    /// <summary>
    /// Keeps everything stored in the original block, such as id, style, payload, spacing and
    /// extensions. The fields the editor owns are overwritten: runs, list kind, indent, checked
    /// state and alignment. The type is recomputed from the original type and the new list kind.
    /// </summary>
    private static RichTextBlock MergeOriginalBlock(DependencyObject owner, RichTextBlock edited)
    {
        var original = ReadOriginalBlock(owner);
        if (original is null)
        {
            return edited;
        }
        original.Runs = edited.Runs;
        original.Type = Roost.Core.Models.ListEditing.TypeFor(original.Type, edited.ListKind);
        original.ListKind = edited.ListKind;
        original.IndentLevel = edited.IndentLevel;
        original.IsChecked = edited.IsChecked;
        original.Alignment = edited.Alignment;
        return original;
    }

    /// <summary>
    /// The match ignores case. A null or unknown style falls back to 26, the same size as heading1.
    /// </summary>
    public static double HeadingFontSize(string? style) => style?.ToLowerInvariant() switch
    {
        "title" => 32,
        "heading1" => 26,
        "heading2" => 20,
        "heading3" => 16,
        "heading4" => 15.5,
        "heading5" => 14,
        "heading6" => 12.5,
        "subtitle" => 18,
        "section" => 15.5,
        "subsection" => DefaultFontSize,
        _ => 26
    };

    /// <summary>
    /// Subtitles are normal weight, heading1 and title are bold, and every other heading style is
    /// semibold. Headings and code blocks keep the indent margin. Quotes add 18 to it, which
    /// WalkModelBlocks subtracts again when reading.
    /// </summary>
    private static void ApplyBlockStyle(Paragraph paragraph, RichTextBlock block)
    {
        if (block.Type == "heading")
        {
            paragraph.FontWeight = block.Style?.Equals("subtitle", StringComparison.OrdinalIgnoreCase) == true
                ? FontWeights.Normal
                : block.Style?.Equals("heading1", StringComparison.OrdinalIgnoreCase) == true || block.Style?.Equals("title", StringComparison.OrdinalIgnoreCase) == true
                    ? FontWeights.Bold
                    : FontWeights.SemiBold;
            paragraph.FontSize = HeadingFontSize(block.Style);
            paragraph.Margin = new(paragraph.Margin.Left, 12, 0, 5);
        }
        else if (block.Type == "blockQuote")
        {
            paragraph.Margin = new(paragraph.Margin.Left + 18, 5, 0, 5);
            paragraph.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextBrush");
        }
        else if (block.Type == "codeBlock")
        {
            paragraph.FontFamily = new("Consolas");
            paragraph.SetResourceReference(TextElement.BackgroundProperty, "DocumentCodeBackground");
            paragraph.Padding = new(10, 7, 10, 7);
            paragraph.Margin = new(paragraph.Margin.Left, 5, 0, 5);
        }
    }

    private static void ApplyBlockSpacing(Paragraph paragraph, RichTextBlock block)
    {
        // "compact" gives 1, "relaxed" gives 2, and any other value gives 1.5. The factor is
        // applied only when LineSpacing is set. Body text at 14.67 with "standard" gets a line
        // height of 22.005.
        var lineSpacing = block.LineSpacing?.ToLowerInvariant() switch
        {
            "compact" => 1,
            "relaxed" => 2,
            _ => 1.5
        };
        if (!string.IsNullOrWhiteSpace(block.LineSpacing))
        {
            // BlockLineHeight makes every line use exactly the given LineHeight instead of sizing
            // to its content.
            paragraph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            paragraph.LineHeight = Math.Max(1, EffectiveLineSpacingFontSize(paragraph, block) * lineSpacing);
        }
        if (!string.IsNullOrWhiteSpace(block.ParagraphSpacing))
        {
            // "Standard" gives a bottom margin of 10 and any other non-empty value gives 0. Either
            // replaces the bottom margin that ApplyBlockStyle set.
            var extraSpacing = string.Equals(block.ParagraphSpacing, "Standard", StringComparison.OrdinalIgnoreCase) ? 10 : 0;
            paragraph.Margin = new(paragraph.Margin.Left, paragraph.Margin.Top, paragraph.Margin.Right, extraSpacing);
        }
    }

    private static double EffectiveLineSpacingFontSize(Paragraph paragraph, RichTextBlock block)
    {
        // Headings have an explicit size by now, because ApplyBlockStyle runs first. Other
        // paragraphs fall back to the default body size.
        var baseSize = paragraph.ReadLocalValue(TextElement.FontSizeProperty) is double explicitSize &&
            explicitSize > 0 &&
            !double.IsNaN(explicitSize)
                ? explicitSize
                : DefaultFontSize;
        if (block.Type == "heading")
        {
            return baseSize;
        }

        var runs = block.Runs
            .Where(run => !string.IsNullOrEmpty(run.Text))
            .ToArray();
        // When every non-empty run has a valid size, the largest of them wins even if it is below
        // the base. Runs sized 12 and 10 give 12.
        if (runs.Length != 0 && runs.All(run => run.FontSize is > 0 and <= 200))
        {
            return runs.Max(run => run.FontSize!.Value);
        }

        // Otherwise some text renders at the base size, so the base joins the maximum. Runs sized
        // 12 and unsized give max(14.67, 12) = 14.67.
        var runSize = runs
            .Where(run => run.FontSize is > 0 and <= 200)
            .Select(run => run.FontSize!.Value)
            .DefaultIfEmpty(baseSize)
            .Max();
        return Math.Max(baseSize, runSize);
    }
}
