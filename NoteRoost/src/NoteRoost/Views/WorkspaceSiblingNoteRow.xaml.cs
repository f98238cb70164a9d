/*
 * Code-behind for a note row in the workspace sibling list. Left clicks, Enter and right-button
 * presses select the row's note, while a double click on the title also starts an inline rename.
 * The rename editor's focus, keys and lost focus are passed to NoteRenameHelper. Left-click and
 * Enter handling is skipped while the note is being renamed, so the editor receives that input
 * itself.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using NoteRoost.Services;
using NoteRoost.ViewModels;

namespace NoteRoost.Views;

public partial class WorkspaceSiblingNoteRow : UserControl
{
    public WorkspaceSiblingNoteRow()
    {
        InitializeComponent();
    }

    private void OnRowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || DataContext is not LibraryNoteItemViewModel item || item.Note.IsRenamingTitle)
            return;

        // A click count of 2 or more on the title, when the note allows renaming, selects the row
        // and then begins the rename; any other left click only selects. Both paths mark the event
        // handled so the row's children do not also act on it.
        if (e.ClickCount >= 2
            && item.Note.CanRename
            && IsTitleSource(e.OriginalSource as DependencyObject))
        {
            item.SelectCommand.Execute(null);
            item.Note.BeginRename();
            e.Handled = true;
            return;
        }

        item.SelectCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Returns true when the click landed on the title text of this row.
    /// </summary>
    private static bool IsTitleSource(DependencyObject? source)
    {
        // Walks up from the clicked element, using the visual parent for visuals and the logical
        // parent otherwise, such as for a Run inside text. The walk stops at this row, so a
        // TitleText in an enclosing element is never matched.
        for (var current = source; current is not null; current = current is Visual or Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement framework && framework.Name == nameof(TitleText))
                return true;

            if (current is WorkspaceSiblingNoteRow)
                return false;
        }

        return false;
    }

    private void OnRenameEditorIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox editor)
            NoteRenameHelper.FocusIfVisible(editor);
    }

    private void OnRenameEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is LibraryNoteItemViewModel item)
            NoteRenameHelper.HandlePreviewKeyDown(item.Note, e);
    }

    private void OnRenameEditorLostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is LibraryNoteItemViewModel item)
            NoteRenameHelper.HandleLostFocus(item.Note);
    }

    private void OnRowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not LibraryNoteItemViewModel item || item.Note.IsRenamingTitle)
            return;

        // Trace markers record the keyboard open and bracket the select command with the note id.
        NoteOpenTrace.BoundaryClick(item.NoteId, "workspace-sibling");
        NoteOpenTrace.BoundaryForNote(item.NoteId, "row-selection-before-command", 0);
        item.SelectCommand.Execute(null);
        NoteOpenTrace.BoundaryForNote(item.NoteId, "row-selection-after-command", 0);
        e.Handled = true;
    }

    private void OnRowRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LibraryNoteItemViewModel item)
            item.SelectCommand.Execute(null);
    }
}
