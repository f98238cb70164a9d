using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NoteRoost.ViewModels;

namespace NoteRoost.Views;

/// <summary>
/// The library's preview of the selected note, placed by HomeWindow in the library surface (narrow) and in
/// the right pane (wide). It reads the home view model it inherits as DataContext: the header, the selected
/// item's title, kind and time and its text, with Open and Back to the list.
/// </summary>
public sealed class LibraryPreview : UserControl
{
    public LibraryPreview()
    {
        // Every path resolves against the inherited home view model; nameof keeps the paths in
        // step with renamed properties.
        var header = Text(nameof(HomeViewModel.LibraryPreviewHeaderTitle), FontWeights.SemiBold);
        var back = new Button { Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left };
        back.SetBinding(ContentProperty, nameof(HomeViewModel.BackToLibraryLabel));
        back.SetBinding(Button.CommandProperty, nameof(HomeViewModel.BackToLibraryListCommand));
        var open = new Button { Content = "Open", Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left };
        // With no selected item this path resolves to nothing; the visibility binding below then
        // collapses the whole control.
        open.SetBinding(Button.CommandProperty, $"{nameof(HomeViewModel.LibraryPreviewItem)}.{nameof(LibraryNoteItemViewModel.Note)}.{nameof(GeneralNoteViewModel.OpenCommand)}");

        var title = Text($"{nameof(HomeViewModel.LibraryPreviewItem)}.{nameof(LibraryNoteItemViewModel.Title)}", FontWeights.SemiBold);
        title.FontSize = 16;
        var kind = Text($"{nameof(HomeViewModel.LibraryPreviewItem)}.{nameof(LibraryNoteItemViewModel.TypeAndTime)}", FontWeights.Normal);
        kind.Opacity = 0.7;
        var body = Text($"{nameof(HomeViewModel.LibraryPreviewItem)}.{nameof(LibraryNoteItemViewModel.Preview)}", FontWeights.Normal);

        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(header);
        top.Children.Add(back);
        top.Children.Add(title);
        top.Children.Add(kind);
        top.Children.Add(open);
        DockPanel.SetDock(top, Dock.Top);

        // The top panel is docked first, so the last child, the scrolling body, fills the
        // remaining height and only the note text scrolls.
        var panel = new DockPanel { Margin = new Thickness(12), LastChildFill = true };
        panel.Children.Add(top);
        panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body });
        Content = panel;
        // FallbackValue keeps the preview collapsed while the DataContext is missing or lacks the
        // property.
        SetBinding(VisibilityProperty, new Binding(nameof(HomeViewModel.HasLibraryPreviewSelection))
        {
            Converter = new BooleanToVisibilityConverter(),
            FallbackValue = Visibility.Collapsed,
        });
    }

    /// <summary>
    /// Every text wraps, so a long title or body grows in height instead of being cut off.
    /// </summary>
    private static TextBlock Text(string path, FontWeight weight)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = weight, Margin = new Thickness(0, 2, 0, 2) };
        block.SetBinding(TextBlock.TextProperty, path);
        return block;
    }
}
