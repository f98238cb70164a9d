/*
 * Decides whether deleting the current RichTextBox selection should go through a model-backed path
 * instead of the editor's own deletion. The checks run in order: an empty selection returns false,
 * a whole-document selection returns true, and a selection inside one paragraph returns false.
 * Otherwise the result is true when either end sits under a list, section or table cell, or when
 * any intersected top-level block is a UI container, table, list or section, or when more than
 * MaximumNativeParagraphs paragraphs are intersected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using NoteRoost.Views;

namespace NoteRoost.Services
{
    public static class EditorSelectionDeletionPolicy
    {
        public const int MaximumNativeParagraphs = 512;

        public static bool RequiresModelBackedDeletion(RichTextBox editor)
        {
            ArgumentNullException.ThrowIfNull(editor);

            if (editor.Selection.IsEmpty)
            {
                return false;
            }

            if (WholeDocumentDeletionSafety.IsWholeDocumentSelected(editor))
            {
                return true;
            }

            var selectionStart = editor.Selection.Start.Paragraph;
            var selectionEnd = editor.Selection.End.Paragraph;
            // Because this runs before the ancestor test, a selection within a single list item or
            // table cell still returns false. Ends that are not inside any paragraph give null and
            // fall through to the later checks.
            if (ReferenceEquals(selectionStart, selectionEnd) && selectionStart is not null)
            {
                return false;
            }

            if (HasStructuredAncestor(selectionStart)
                || HasStructuredAncestor(selectionEnd))
            {
                return true;
            }

            var nativeParagraphCount = 0;
            foreach (var block in editor.Document.Blocks)
            {
                if (!Intersects(editor.Selection, block))
                {
                    continue;
                }

                if (block is BlockUIContainer or Table or List or Section)
                {
                    return true;
                }

                // Only intersected top-level paragraphs are counted: with the limit of 512, the
                // 513th such paragraph makes the count exceed it.
                if (block is Paragraph
                    && ++nativeParagraphCount > MaximumNativeParagraphs)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both comparisons are strict, so a selection that only touches a block's edge, by ending
        /// at its ContentStart or starting at its ContentEnd, does not intersect it.
        /// </summary>
        private static bool Intersects(TextSelection selection, Block block)
            => selection.Start.CompareTo(block.ContentEnd) < 0
                && selection.End.CompareTo(block.ContentStart) > 0;

        /// <summary>
        /// Walks up the Parent chain and stops at the first parent that is not a
        /// FrameworkContentElement; a null paragraph returns false.
        /// </summary>
        private static bool HasStructuredAncestor(Paragraph? paragraph)
        {
            for (var current = paragraph?.Parent; current is not null;
                current = (current as FrameworkContentElement)?.Parent)
            {
                if (current is ListItem or List or Section or TableCell)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
