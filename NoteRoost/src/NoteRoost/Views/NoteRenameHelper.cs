/*
 * Shared handling for a note's inline rename editor: it focuses and selects the title box once it
 * shows, maps Escape to cancel and Enter to commit, and commits a rename still in progress when
 * focus leaves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NoteRoost.ViewModels;

namespace NoteRoost.Views;

internal static class NoteRenameHelper
{
    public static void FocusIfVisible(TextBox editor)
    {
        if (editor.Visibility != Visibility.Visible)
            return;

        // Deferred to Input priority so focus is set after pending data binding and rendering
        // work; visibility is checked again because the editor may hide before the callback runs.
        editor.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                if (editor.Visibility != Visibility.Visible)
                    return;

                editor.Focus();
                editor.SelectAll();
            }),
            DispatcherPriority.Input);
    }

    public static void HandlePreviewKeyDown(GeneralNoteViewModel note, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            note.CancelRename();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            note.CommitRename();
            e.Handled = true;
        }
    }

    public static void HandleLostFocus(GeneralNoteViewModel note)
    {
        if (note.IsRenamingTitle)
            note.CommitRename();
    }
}
