/*
 * Detects a selection covering all of a RichTextBox's insertable content and, for an editable
 * editor, swaps in a freshly built empty document instead of deleting the content in place. The
 * insertion positions nearest each document edge serve as bounds, so a selection need not reach
 * the structural boundary positions to count as whole.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using NoteRoost.Services;
using FlowDocument = System.Windows.Documents.FlowDocument;
using Roost.Core.Models;

namespace NoteRoost.Views;

/// <summary>
/// Guards explicit physical deletion of an entire note body.
/// </summary>
public static class WholeDocumentDeletionSafety
{
    public static bool IsWholeDocumentSelected(RichTextBox editor)
    {
        if (editor.Selection.IsEmpty)
        {
            return false;
        }

        var start = editor.Document.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward)
            ?? editor.Document.ContentStart;
        var end = editor.Document.ContentEnd.GetNextInsertionPosition(LogicalDirection.Backward)
            ?? editor.Document.ContentEnd;

        return editor.Selection.Start.CompareTo(start) <= 0
            && editor.Selection.End.CompareTo(end) >= 0;
    }

    public static bool TryReplaceWithEmptyDocument(
        RichTextBox editor) => TryReplaceWithEmptyDocument(editor, RichTextDocumentCodec.FromPlainText(string.Empty));

    public static bool TryReplaceWithEmptyDocument(
        RichTextBox editor,
        RichTextDocument emptyDocument)
    {
        ArgumentNullException.ThrowIfNull(emptyDocument);

        // A read-only editor or a partial selection leaves the document untouched and returns
        // false.
        if (editor.IsReadOnly || !IsWholeDocumentSelected(editor))
        {
            return false;
        }

        // The caret goes to the new document's first insertion position, inside its first block
        // rather than before it.
        editor.Document = RichTextDocumentAdapter.ToFlowDocument(emptyDocument);
        var end = editor.Document.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward)
            ?? editor.Document.ContentStart;
        editor.CaretPosition = end;
        return true;
    }
}
