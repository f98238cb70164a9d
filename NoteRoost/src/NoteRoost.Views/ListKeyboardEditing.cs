using System.Windows.Controls;
using System.Windows.Input;
using NoteRoost.Services;
using Roost.Core.Models;

namespace NoteRoost.Views;

/// <summary>
/// The list keys of the rich editors, applied to the note model: Tab and Shift+Tab indent and outdent list
/// items; Enter on an empty item and Backspace at the start of an item leave the list (outdenting first);
/// Enter at the end of a checklist item starts a new checklist item. Other keys are left to the editor.
/// </summary>
public static class ListKeyboardEditing
{
    /// <summary>
    /// Handles <paramref name="key"/> when it is a list edit: builds the edited model and hands it to
    /// <paramref name="commit"/> with the caret and, for a multi-block selection, the block range to select.
    /// </summary>
    public static bool TryHandle(
        RichTextBox editor,
        Key key,
        ModifierKeys modifiers,
        Action<RichTextDocument, ListEditing.Caret, (int, int)?> commit)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(commit);
        // Returning false leaves the key to the editor: Ctrl or Alt combinations, keys other than
        // Tab, Enter and Backspace, and a read-only editor.
        if (editor.IsReadOnly || (modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0
            || key is not (Key.Tab or Key.Enter or Key.Back))
            return false;

        var first = RichTextDocumentAdapter.FindModelBlockIndex(editor.Document, editor.Selection.Start);
        var last = RichTextDocumentAdapter.FindModelBlockIndex(editor.Document, editor.Selection.End);
        // A negative index means the position lies outside any model block.
        if (first < 0 || last < 0)
            return false;
        // Selection Start and End can map to blocks in either order, so they are put into first <=
        // last.
        if (last < first)
            (first, last) = (last, first);
        var model = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        // The indices come from the editor document and the model is rebuilt from it. An index
        // past the model's blocks leaves the key to the editor.
        if (last >= model.Blocks.Count)
            return false;
        var offset = RichTextDocumentAdapter.GetModelCaret(editor.Document, editor.Selection.Start).Offset;

        if (key == Key.Tab)
        {
            var result = ListEditing.Indent(model, first, last, (modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
            // A range with no list item falls through to the editor. A range with list items
            // consumes the Tab even when Indent reports no change.
            if (!result.HasListItems)
                return false;
            // The block range is passed only for a multi-block selection, so that range can stay
            // selected after the commit.
            if (result.Changed)
                commit(model, new ListEditing.Caret(first, offset), first == last ? null : (first, last));
            return true;
        }

        var block = model.Blocks[first];
        if (!editor.Selection.IsEmpty || block.ListKind == RichListKind.None || (modifiers & ModifierKeys.Shift) != 0)
            return false;
        // A run with null text counts as zero length.
        var length = block.Runs.Sum(run => run.Text?.Length ?? 0);
        // Only Backspace at offset 0 or Enter on an empty item leaves the list. Otherwise only
        // Enter at the very end of a checklist item is handled; Enter in its middle (offset <
        // length) stays with the editor.
        if (key == Key.Back ? offset != 0 : length != 0)
        {
            if (key != Key.Enter || block.ListKind != RichListKind.Checklist || offset < length)
                return false;
            var next = ChecklistEditorPolicy.PressEnter(model, first);
            commit(model, new ListEditing.Caret(next, 0), null);
            return true;
        }

        // An indented item is outdented one level first; only at level 0 does it become a plain
        // paragraph.
        if (block.IndentLevel > 0)
            ListEditing.Indent(model, first, first, -1);
        else
            ListEditing.SetListKind(block, RichListKind.None);
        commit(model, new ListEditing.Caret(first, 0), null);
        return true;
    }
}
