using System.Windows.Controls;
using System.Windows.Input;
using NoteRoost.ViewModels;

namespace NoteRoost.Views;

/// <summary>
/// The title editor shown while a note is renamed (DataContext: the note's <see cref="GeneralNoteViewModel"/>):
/// Enter commits, Escape cancels, leaving it commits, as the other rename editors do.
/// </summary>
public sealed class RenameTextBox : TextBox
{
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (DataContext is GeneralNoteViewModel note)
            NoteRenameHelper.HandlePreviewKeyDown(note, e);
        // A key the rename helper handled never reaches the TextBox's own key handling.
        if (!e.Handled)
            base.OnPreviewKeyDown(e);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        // The base runs first, and the helper commits only after focus has left.
        base.OnLostKeyboardFocus(e);
        if (DataContext is GeneralNoteViewModel note)
            NoteRenameHelper.HandleLostFocus(note);
    }
}
