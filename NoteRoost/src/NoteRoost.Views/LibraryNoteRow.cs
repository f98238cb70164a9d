using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NoteRoost.ViewModels;

namespace NoteRoost.Views;

/// <summary>
/// A note row of the library lists (DataContext: <see cref="LibraryNoteItemViewModel"/>): title and modified
/// date; a click selects the note, a double click opens it in the workspace.
/// </summary>
public sealed class LibraryNoteRow : UserControl
{
    public LibraryNoteRow()
    {
        // The row can take keyboard focus itself, since the mouse handler marks presses handled
        // before the enclosing list sees them.
        Focusable = true;
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        title.SetBinding(TextBlock.TextProperty, nameof(LibraryNoteItemViewModel.Title));
        var updated = new TextBlock { Opacity = 0.7, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        updated.SetBinding(TextBlock.TextProperty, nameof(LibraryNoteItemViewModel.UpdatedShortDisplay));
        // The date is docked right and added before the title, so LastChildFill gives the title
        // the remaining width and the title is the one trimmed.
        DockPanel.SetDock(updated, Dock.Right);
        var row = new DockPanel { LastChildFill = true };
        row.Children.Add(updated);
        row.Children.Add(title);
        // A transparent background, unlike none, makes the whole padded row hit-testable, not only
        // the text.
        Content = new Border { Padding = new Thickness(6, 3, 6, 3), Background = System.Windows.Media.Brushes.Transparent, Child = row };
        // Preview stage, and the handler marks the press handled, so an enclosing control never
        // processes it.
        PreviewMouseLeftButtonDown += OnRowMouseDown;
    }

    private void OnRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not LibraryNoteItemViewModel item)
            return;

        // Select runs on every click, including each click of a double click. Open runs only from
        // the second click on, and only when allowed.
        item.SelectCommand.Execute(null);
        if (e.ClickCount >= 2 && item.Note.OpenCommand.CanExecute(null))
            item.Note.OpenCommand.Execute(null);
        e.Handled = true;
    }
}
