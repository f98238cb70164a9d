/*
 * Handles the workspace's file commands for the active editor tab: importing a file as a note,
 * saving or saving-as a note backed by an external Markdown file, printing the current note, and
 * switching the side panel mode. Both save paths flush pending editor changes before writing so
 * the note holds the latest text. The owning window is looked up on each call to parent dialogs
 * and message boxes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using NoteRoost.ViewModels;
using NoteRoost.Services;

namespace NoteRoost.Views;

public partial class WorkspaceView : UserControl
{
    private void OnImportFileAsNoteClicked(object sender, RoutedEventArgs e)
    {
        // Import runs only when the window's data context is a HomeViewModel; otherwise the click
        // does nothing.
        if (Window.GetWindow(this) is Window window && window.DataContext is HomeViewModel viewModel)
        {
            FileActivationDialogs.ShowImportFileDialog(window, viewModel);
        }
    }

    private async void OnSaveExternalFileClicked(object sender, RoutedEventArgs e)
    {
        await SaveActiveExternalFileAsync();
    }

    private async void OnSaveExternalFileAsClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveEditorTab?.Note is not { IsExternalFileBacked: true } note)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Markdown File As",
            Filter = "Markdown|*.md",
            AddExtension = true,
            FileName = Path.GetFileName(note.ExternalFilePath) is { Length: > 0 } fileName
                ? fileName
                : SanitizeFileName(note.Title) + ".md",
            InitialDirectory = Path.GetDirectoryName(note.ExternalFilePath)
        };

        // ShowDialog returns a nullable bool, so both a cancel (false) and null end the command.
        if (dialog.ShowDialog(Window.GetWindow(this)) is not true)
        {
            return;
        }

        FlushEditorChanges();
        var result = await note.SaveExternalFileAsAsync(dialog.FileName);
        // Any outcome other than Saved shows an error, with a generic message when none is
        // supplied.
        if (result.Outcome != ExternalFileSaveOutcome.Saved)
        {
            MessageBox.Show(Window.GetWindow(this), result.ErrorMessage ?? "The file could not be saved.", "Save As", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns false when the active tab has no external-file note; otherwise it returns the
    /// workflow's result, which can prompt the user.
    /// </summary>
    private async Task<bool> SaveActiveExternalFileAsync()
    {
        if (ActiveEditorTab?.Note is not { IsExternalFileBacked: true } note)
        {
            return false;
        }

        FlushEditorChanges();
        return await ExternalFileSaveWorkflow.SaveAsync(note, Window.GetWindow(this), new WpfUserPromptService());
    }

    private void OnPrintCurrentNoteClicked(object sender, RoutedEventArgs e)
    {
        if (ActiveEditorTab is null)
        {
            return;
        }

        var document = RichTextDocumentAdapter.ToFlowDocument(ActiveEditorTab.LoadDocument());
        document.PagePadding = new Thickness(48);
        // Infinite column width keeps the printed text in a single column across the page.
        document.ColumnWidth = double.PositiveInfinity;
        document.Foreground = System.Windows.Media.Brushes.Black;
        document.Background = System.Windows.Media.Brushes.White;

        // These keys are set on the document itself, so lookups inside it find these print colours
        // first and output stays dark-on-white whatever the app theme.
        document.Resources["DocumentText"] = System.Windows.Media.Brushes.Black;
        document.Resources["PrimaryTextBrush"] = System.Windows.Media.Brushes.Black;
        document.Resources["SecondaryTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x48, 0x48, 0x48));
        document.Resources["MutedTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x60, 0x60, 0x60));
        document.Resources["CardBackgroundBrush"] = System.Windows.Media.Brushes.White;
        document.Resources["ContentBackgroundBrush"] = System.Windows.Media.Brushes.White;
        document.Resources["ShellPaneDividerBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBE, 0xBE, 0xBE));
        document.Resources["DocumentCodeBackground"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0xF5, 0xF6));
        document.Resources["DocumentTableBorder"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBE, 0xBE, 0xBE));
        document.Resources["DocumentHeaderBackground"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xF0, 0xF2));

        ((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator.PageSize = new Size(816, 1056);
        // The page size set just above, 816 by 1056, is 8.5 by 11 inches at 96 units per inch.
        var printer = new PrintPreviewWindow(document, ActiveEditorTab.DisplayTitle)
        {
            Owner = Window.GetWindow(this)
        };

        printer.ShowDialog();
    }

    private static string SanitizeFileName(string value)
    {
        // Invalid characters split the name and the pieces are joined with underscores; empty
        // pieces are dropped, so a title made only of invalid characters falls back to the default
        // name.
        var sanitized = string.Join(
            "_",
            value.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));

        return string.IsNullOrWhiteSpace(sanitized) ? "ClingNote Note" : sanitized;
    }

    private void OnPanelSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from nested selectors, so only a TabControl whose
        // selected item is a TabItem is handled, and only after load once a shell exists.
        if (!IsLoaded || _shell is null || sender is not TabControl tabControl || tabControl.SelectedItem is not TabItem tabItem)
        {
            return;
        }

        _shell.PanelMode = tabItem.Header?.ToString()?.ToLowerInvariant() ?? "outline";
    }
}
