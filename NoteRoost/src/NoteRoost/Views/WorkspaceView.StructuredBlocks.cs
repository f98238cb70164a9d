/*
 * Inserts and edits structured blocks (code blocks, images, ink drawings, tables and embedded
 * subnotes) in whichever rich-text editor is active. Most handlers rebuild a model document from
 * the editor's FlowDocument with RichTextDocumentAdapter and find the block under the caret. They
 * then change that model and push it back through tab.UpdateDocument followed by
 * ReloadActiveEditor. Image, ink and subnote insertion take another route: they record the caret's
 * block index and offset, flush the editor and let _shell import or create the content, then
 * reload the primary or secondary tab that matches the editor used. Each handler picks its action
 * from the Tag string on the clicked element.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using NoteRoost.ViewModels;
using Roost.Core.Models;

namespace NoteRoost.Views;

public partial class WorkspaceView
{
    /// <summary>
    /// The Tag is either "Copy" or "Language|name". Copy puts the block's plain text on the
    /// clipboard, and a language change rewrites the block payload and reloads the editor.
    /// </summary>
    private void OnCodeActionClicked(object sender, RoutedEventArgs e)
    {
        var editor = ActiveEditor;
        if (ActiveEditorTab is not { } tab)
            return;

        var document = NoteRoost.Services.RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        var blockIndex = FindModelBlockIndex(editor);
        // This guards against a negative or out-of-range index and against carets that sit in any
        // other block type, so the code below can index Blocks directly.
        if (blockIndex < 0 || blockIndex >= document.Blocks.Count || document.Blocks[blockIndex].Type != "codeBlock")
        {
            MessageBox.Show(Window.GetWindow(this), "Place the caret in a code block first.", "Code Block",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var block = document.Blocks[blockIndex];
        // A missing sender or Tag falls back to Copy.
        var action = (sender as FrameworkElement)?.Tag?.ToString() ?? "Copy";
        if (action == "Copy")
        {
            // Run texts are joined with no separator, so formatting and the language are not
            // copied.
            Clipboard.SetText(string.Concat(block.Runs.Select(static run => run.Text)));
            return;
        }

        // With a count of 2, any further '|' stays in the language, so "Language|a|b" sets the
        // language "a|b". Tags with no '|' or another prefix do nothing.
        var parts = action.Split('|', 2);
        if (parts.Length != 2 || parts[0] != "Language")
            return;
        // The payload is created on demand, so a code block that has none can still take a
        // language.
        block.Payload ??= new RichBlockPayload();
        block.Payload.Language = parts[1];
        // The second argument is this view when the change came from the primary editor and
        // SecondaryEditor otherwise. The same pattern is used after every model edit below.
        tab.UpdateDocument(document, ReferenceEquals(editor, PrimaryEditor) ? this : SecondaryEditor);
        // The editor reloads from the changed model with the caret at offset 0 of the edited
        // block.
        ReloadActiveEditor(document, blockIndex, 0);
    }

    /// <summary>
    /// Adds a prebuilt block at the caret's model position. It does nothing when there is no tab or
    /// the editor is read-only.
    /// </summary>
    private void InsertStructuredBlock(RichTextBlock block)
    {
        if (ActiveEditorTab is not { } tab || ActiveEditor.IsReadOnly)
            return;

        var editor = ActiveEditor;
        var document = NoteRoost.Services.RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        var (blockIndex, offset) = GetModelPosition(editor);
        var insertedIndex = RichDocumentOperations.InsertBlockAtTextPosition(document, blockIndex, offset, block);
        tab.UpdateDocument(document, ReferenceEquals(editor, PrimaryEditor) ? this : SecondaryEditor);
        // The caret moves to the block after the inserted one, clamped to the last index. For
        // example, inserting at index 2 of a document that then has 6 blocks targets index 3, and
        // inserting as the last block (index 5 of 6) stays at 5.
        ReloadActiveEditor(document, Math.Min(insertedIndex + 1, document.Blocks.Count - 1), 0);
    }

    private async void OnInsertImageClicked(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = "Insert Image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|All files|*.*",
            Multiselect = false,
            CheckFileExists = true
        };
        // The file dialog opens first. Cancelling, having no shell or having no active tab all end
        // the handler without any change.
        if (openFileDialog.ShowDialog(Window.GetWindow(this)) != true || _shell is null || ActiveEditorTab is not { } tab)
            return;

        var editor = ActiveEditor;
        // The position is read before FlushActiveEditor, so the import goes where the caret was
        // when the command ran.
        var (blockIndex, offset) = GetModelPosition(editor);
        FlushActiveEditor();
        // ConfigureAwait(true) keeps the continuation on the UI thread, which the WPF calls that
        // follow need. A non-null result means an image block was imported.
        if (await _shell.ImportImageAsync(tab, openFileDialog.FileName, blockIndex, offset).ConfigureAwait(true) is not null)
        {
            await _shell.RefreshMetadataCommand.ExecuteAsyncSafe().ConfigureAwait(true);
            // The editor is recorded as last focused before its tab is reloaded.
            _lastFocusedEditor = editor;
            if (ReferenceEquals(editor, PrimaryEditor))
                LoadPrimaryTab();
            else
                LoadSecondaryTab();
        }
    }

    /// <summary>
    /// Opens a modal drawing canvas, renders the strokes to a PNG in the temp folder and imports
    /// that file like a picked image.
    /// </summary>
    private async void OnInsertInkClicked(object sender, RoutedEventArgs e)
    {
        if (_shell is null || ActiveEditorTab is not { } tab)
            return;
        var canvas = new InkCanvas
        {
            Background = System.Windows.Media.Brushes.White,
            Margin = new Thickness(10),
            MinWidth = 620, MinHeight = 380
        };
        var clear = new Button { Content = "Clear", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(4) };
        clear.Click += (_, _) => canvas.Strokes.Clear();
        var insert = new Button { Content = "Insert drawing", IsDefault = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(4) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(4) };
        var toolbar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        toolbar.Children.Add(clear);
        toolbar.Children.Add(cancel);
        toolbar.Children.Add(insert);
        var content = new DockPanel();
        DockPanel.SetDock(toolbar, System.Windows.Controls.Dock.Bottom);
        content.Children.Add(toolbar);
        content.Children.Add(canvas);
        var dialog = new Window
        {
            Title = "Insert Ink or Drawing",
            Owner = Window.GetWindow(this),
            Content = content,
            Width = 700, Height = 520, MinWidth = 520, MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Insert sets DialogResult to close the modal window with true. Cancel closes with false
        // through IsCancel.
        insert.Click += (_, _) => { dialog.DialogResult = true; };
        NoteRoost.Services.DialogTheme.Apply(dialog, insert);
        // An empty canvas or a cancelled dialog ends the handler before any file is written. The
        // tab is fetched again after the modal dialog returns.
        if (dialog.ShowDialog() != true || canvas.Strokes.Count == 0 || ActiveEditorTab is not { } editorTab)
            return;

        // The canvas is measured and arranged at its current size so that it has a valid layout to
        // render after its window has closed.
        canvas.Measure(new Size(canvas.ActualWidth, canvas.ActualHeight));
        canvas.Arrange(new Rect(new Size(canvas.ActualWidth, canvas.ActualHeight)));
        // Sizes are rounded up and kept at least 1 pixel, because a bitmap needs a positive size.
        // A width of 619.2 gives 620, and a collapsed canvas gives 1.
        var width = Math.Max(1, (int)Math.Ceiling(canvas.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(canvas.ActualHeight));
        // At 96 DPI one pixel equals one device-independent unit, so the PNG matches the canvas
        // size on screen.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(canvas);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // The "N" format gives 32 hex digits with no hyphens, which makes each temp name unique.
        var temporaryPath = Path.Combine(Path.GetTempPath(), $"noteroost-ink-{Guid.NewGuid():N}.png");
        try
        {
            // The stream is disposed before the import, so the PNG is complete and closed when the
            // shell reads it.
            await using (var stream = File.Create(temporaryPath))
                encoder.Save(stream);
            var editor = ActiveEditor;
            var (blockIndex, offset) = GetModelPosition(editor);
            FlushActiveEditor();
            if (await _shell.ImportImageAsync(editorTab, temporaryPath, blockIndex, offset).ConfigureAwait(true) is not null)
            {
                await _shell.RefreshMetadataCommand.ExecuteAsyncSafe().ConfigureAwait(true);
                _lastFocusedEditor = editor;
                if (ReferenceEquals(editor, PrimaryEditor))
                    LoadPrimaryTab();
                else
                    LoadSecondaryTab();
            }
        }
        finally
        {
            // Deletion is best effort. IO and access errors are swallowed so that cleanup cannot
            // hide the result of the import.
            try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Saves a clipboard bitmap as a temporary PNG and imports it at the caret, then reloads the
    /// matching tab.
    /// </summary>
    private async Task InsertClipboardImageAsync()
    {
        // Nothing happens if the clipboard holds no image.
        if (Clipboard.GetImage() is not { } bitmap || _shell is null || ActiveEditorTab is not { } tab)
            return;
        var editor = ActiveEditor;
        var (blockIndex, offset) = GetModelPosition(editor);
        FlushActiveEditor();
        var path = Path.Combine(Path.GetTempPath(), $"NoteRoost-{Guid.NewGuid():N}.png");
        try
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // CreateNew fails if the file already exists, and the GUID name makes that unlikely.
            await using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                encoder.Save(stream);
            if (await _shell.ImportImageAsync(tab, path, blockIndex, offset).ConfigureAwait(true) is not null)
            {
                _lastFocusedEditor = editor;
                if (ReferenceEquals(editor, PrimaryEditor))
                    LoadPrimaryTab();
                else
                    LoadSecondaryTab();
            }
        }
        finally
        {
            // The existence check covers the case where the file was never created because
            // encoding or opening the stream failed.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// The Tag selects Properties (the default), Replace, Save, Copy path, Open or Show for the
    /// image block under the caret.
    /// </summary>
    private async void OnImageActionClicked(object sender, RoutedEventArgs e)
    {
        var editor = ActiveEditor;
        if (ActiveEditorTab is not { } tab)
            return;
        var document = NoteRoost.Services.RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        var blockIndex = FindModelBlockIndex(editor);
        if (blockIndex < 0 || blockIndex >= document.Blocks.Count || document.Blocks[blockIndex].Type != "image")
        {
            MessageBox.Show(Window.GetWindow(this), "Place the caret on an image first.", "Image", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var block = document.Blocks[blockIndex];
        var action = (sender as FrameworkElement)?.Tag?.ToString() ?? "Properties";
        if (action is "Properties" or "Replace")
        {
            // The original block is kept so that a reference comparison later shows whether
            // Replace swapped in a new block.
            var original = block;
            if (action == "Replace")
            {
                var picker = new OpenFileDialog
                {
                    Title = "Replace Image",
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|All files|*.*",
                    Multiselect = false,
                    CheckFileExists = true
                };
                if (picker.ShowDialog(Window.GetWindow(this)) != true)
                    return;
                if (_shell is null)
                    return;
                FlushActiveEditor();
                // The new image is imported at offset 0 of the current image block. A result
                // without an asset id is treated as a failed import.
                var imported = await _shell.ImportImageAsync(tab, picker.FileName, blockIndex, 0).ConfigureAwait(true);
                if (imported?.Payload?.AssetId is null)
                    return;
                block = imported;
            }
            // The dialog edits block.Payload in place and returns true only on Apply. For
            // Properties alone, this means the model already holds the changes.
            var applied = ShowImageProperties(block);
            if (!ReferenceEquals(block, original))
            {
                // The import already added the new image to the note: keep the old one (Cancel) or the new one (Apply).
                await _shell!.RemoveAssetReferenceAsync(tab, (applied ? original : block).Id).ConfigureAwait(true);
                // The model was built before the import, so the old image still sits at
                // blockIndex. Applying puts the imported block in its place.
                if (applied)
                    document.Blocks[blockIndex] = block;
            }
            else if (!applied)
                return;
            tab.UpdateDocument(document, ReferenceEquals(editor, PrimaryEditor) ? this : SecondaryEditor);
            ReloadActiveEditor(document, blockIndex, 0);
            return;
        }

        // Save, Copy path, Open and Show all need a resolvable asset path. Without one, the
        // handler ends quietly.
        var attachment = block.Payload?.AssetId is { } assetId ? tab.ResolveAssetPath(assetId) : null;
        if (attachment is null)
            return;
        switch (action)
        {
            case "Save":
                if (_shell is null)
                    return;
                var dialog = new SaveFileDialog
                {
                    Title = "Save Image As",
                    FileName = block.Payload?.DisplayName ?? Path.GetFileName(attachment),
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|All files|*.*",
                    AddExtension = true
                };
                if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                {
                    var target = dialog.FileName;
                    try
                    {
                        // The copy runs on the thread pool so the UI stays responsive. Overwrite
                        // is allowed because the save dialog has already chosen the target.
                        await Task.Run(() => File.Copy(attachment, target, overwrite: true)).ConfigureAwait(true);
                        _shell.Status = $"Exported image to {target}";
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Only IO and access errors are reported here. Other exceptions are not
                        // caught.
                        MessageBox.Show(Window.GetWindow(this), ex.Message, "Save Image As", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                break;
            case "Copy path":
                if (_shell is not null)
                    Clipboard.SetText(attachment);
                break;
            case "Open":
            case "Show":
                if (_shell is null)
                    return;
                // If the asset file is gone from disk, Open and Show do nothing.
                var resolved = File.Exists(attachment) ? attachment : null;
                if (resolved is not null)
                {
                    // Show starts Explorer with /select so the file is highlighted. Open
                    // shell-executes the file with its associated program. The using disposes the
                    // returned Process handle.
                    using var _ = Process.Start(new ProcessStartInfo
                    { FileName = action == "Show" ? "explorer.exe" : resolved,
                      Arguments = action == "Show" ? $"/select,\"{resolved}\"" : string.Empty,
                      UseShellExecute = true });
                }
                break;
        }
    }

    /// <summary>
    /// Builds a modal properties dialog for an image whose payload must not be null. It validates
    /// the width on Apply, writes the trimmed values back into the payload and returns whether the
    /// user applied.
    /// </summary>
    private bool ShowImageProperties(RichTextBlock block)
    {
        var payload = block.Payload!;
        var captionBox = new TextBox { Text = payload.Caption ?? string.Empty, Margin = new Thickness(0, 3, 0, 8) };
        var altBox = new TextBox { Text = payload.AltText ?? string.Empty, Margin = new Thickness(0, 3, 0, 8) };
        // The width is shown in the current culture, which is the culture used to parse it back.
        var widthBox = new TextBox { Text = payload.Width?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty, Margin = new Thickness(0, 3, 0, 8) };
        var preserve = new CheckBox { Content = "Preserve aspect ratio", IsChecked = payload.PreserveAspectRatio, Margin = new Thickness(0, 3, 0, 8) };
        var ok = new Button { Content = "Apply", IsDefault = true, MinWidth = 80, Margin = new Thickness(4) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(4) };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(cancel); buttons.Children.Add(ok);
        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(new TextBlock { Text = "Caption" });
        content.Children.Add(captionBox);
        content.Children.Add(new TextBlock { Text = "Alt text (recommended)" });
        content.Children.Add(altBox);
        content.Children.Add(new TextBlock { Text = "Display width in pixels (blank for automatic)" });
        content.Children.Add(widthBox);
        content.Children.Add(preserve);
        content.Children.Add(buttons);
        var dialog = new Window
        {
            Title = "Image Properties",
            Content = content,
            Width = 460, Height = 390,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize
        };
        NoteRoost.Services.DialogTheme.Apply(dialog, ok);
        ok.Click += (_, _) =>
        {
            // A blank width is valid. Any other text must parse and fall within 32 to 4000
            // inclusive, so "20" and "abc" are rejected and "32" is accepted. On failure the
            // dialog stays open.
            var widthInvalid = !string.IsNullOrWhiteSpace(widthBox.Text) &&
                        (!double.TryParse(widthBox.Text, System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.CurrentCulture, out var parsed) ||
                         parsed is < 32 or > 4000);
            if (widthInvalid)
            {
                MessageBox.Show(dialog, "Width must be blank or between 32 and 4000 pixels.", "Image Properties",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            dialog.DialogResult = true;
        };
        if (dialog.ShowDialog() != true)
            return false;
        // Whitespace-only text is stored as null, and other text is trimmed.
        payload.Caption = string.IsNullOrWhiteSpace(captionBox.Text) ? null : captionBox.Text.Trim();
        payload.AltText = string.IsNullOrWhiteSpace(altBox.Text) ? null : altBox.Text.Trim();
        // A blank width fails to parse and becomes null, which means automatic width.
        payload.Width = double.TryParse(widthBox.Text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture, out var newWidth) ? newWidth : null;
        payload.PreserveAspectRatio = preserve.IsChecked == true;
        return true;
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the file is not held open afterwards. Freeze
    /// makes the bitmap immutable and usable across threads. The path must be absolute, or the Uri
    /// constructor throws.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource LoadBitmap(string path)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void OnInsertTableClicked(object sender, RoutedEventArgs e)
    {
        if (ShowTableDialog() is not { } table)
            return;
        // The dialog supplies the row count, column count and header flag, and the new table is
        // inserted at the caret like any other structured block.
        InsertStructuredBlock(RichDocumentOperations.CreateTable(
            table.Rows, table.Columns, table.HasHeaderRow));
    }

    private void OnTableEditClicked(object sender, RoutedEventArgs e)
    {
        var editor = ActiveEditor;
        // The editor must be writable and the caret inside a table cell. The block, row and column
        // indices come from the FlowDocument.
        if (ActiveEditorTab is not { } tab || editor.IsReadOnly ||
            !TryGetCurrentTable(editor, out _, out var blockIndex, out var rowIndex, out var columnIndex))
            return;

        var document = NoteRoost.Services.RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        // The FlowDocument block index is checked again against the rebuilt model before it is
        // used.
        if (blockIndex < 0 || blockIndex >= document.Blocks.Count)
            return;
        var block = document.Blocks[blockIndex];
        var action = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;
        try
        {
            switch (action)
            {
                case "RowAbove":
                    // An index one lower is passed for "above" and the row's own index for
                    // "below", so a single call covers both sides. A caret in row 0 passes -1 and
                    // 0. Columns work the same way.
                    RichDocumentOperations.AddTableRow(block, rowIndex - 1);
                    break;
                case "RowBelow":
                    RichDocumentOperations.AddTableRow(block, rowIndex);
                    break;
                case "ColumnLeft":
                    RichDocumentOperations.AddTableColumn(block, columnIndex - 1);
                    break;
                case "ColumnRight":
                    RichDocumentOperations.AddTableColumn(block, columnIndex);
                    break;
                case "DeleteRow":
                    RichDocumentOperations.DeleteTableRow(block, rowIndex);
                    break;
                case "DeleteColumn":
                    RichDocumentOperations.DeleteTableColumn(block, columnIndex);
                    break;
                case "ToggleHeader":
                    // The payload is assumed to be present on a table block.
                    block.Payload!.HasHeaderRow = !block.Payload.HasHeaderRow;
                    break;
                case "DeleteTable":
                    document.Blocks.RemoveAt(blockIndex);
                    break;
                default:
                    // Unknown tags leave the document untouched.
                    return;
            }
        }
        catch (InvalidOperationException ex)
        {
            // A rejected edit from the table operations is shown as a message, and the document is
            // not pushed back.
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Edit Table", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        tab.UpdateDocument(document, ReferenceEquals(editor, PrimaryEditor) ? this : SecondaryEditor);
        // The caret index is clamped after deletions. Removing the table at index 4 of 5 blocks
        // leaves 4 blocks, so the caret goes to index 3, and an empty document uses 0.
        ReloadActiveEditor(document, Math.Min(blockIndex, Math.Max(0, document.Blocks.Count - 1)));
    }

    /// <summary>
    /// Walks the logical parents from the caret to find the enclosing cell, row and table. It then
    /// turns them into a top-level block index, a row index counted across all row groups, and a
    /// cell index.
    /// </summary>
    private static bool TryGetCurrentTable(RichTextBox editor, out Table? table, out int blockIndex, out int rowIndex, out int columnIndex)
    {
        table = null;
        blockIndex = rowIndex = columnIndex = -1;
        DependencyObject? current = editor.CaretPosition.Parent;
        TableCell? cell = null;
        TableRow? row = null;
        while (current is not null)
        {
            if (current is TableCell typedCell) cell = typedCell;
            if (current is TableRow typedRow) row = typedRow;
            // The walk stops at the first Table, so with nested tables the innermost table, row
            // and cell are used.
            if (current is Table typedTable) { table = typedTable; break; }
            // The walk ends when a parent is not a FrameworkContentElement.
            current = current is FrameworkContentElement element ? element.Parent : null;
        }
        if (table is null || row is null || cell is null)
            return false;
        // Only top-level blocks are searched, so a table nested in another block gives -1, and the
        // method returns false.
        blockIndex = editor.Document.Blocks.ToList().IndexOf(table);
        rowIndex = table.RowGroups.SelectMany(group => group.Rows).ToList().IndexOf(row);
        columnIndex = row.Cells.ToList().IndexOf(cell);
        return blockIndex >= 0 && rowIndex >= 0 && columnIndex >= 0;
    }

    /// <summary>
    /// Creates an empty embedded note at the caret through the shell, then reloads the editor's
    /// tab.
    /// </summary>
    private async void OnCreateEmptySubnoteClicked(object sender, RoutedEventArgs e)
    {
        if (_shell is null || ActiveEditorTab is not { } tab)
            return;
        var editor = ActiveEditor;
        var (blockIndex, offset) = GetModelPosition(editor);
        FlushActiveEditor();
        await _shell.CreateEmbeddedNoteAsync(tab, blockIndex, offset).ConfigureAwait(true);
        _lastFocusedEditor = editor;
        if (ReferenceEquals(editor, PrimaryEditor)) LoadPrimaryTab();
        else LoadSecondaryTab();
    }

    /// <summary>
    /// Works on the subnote reference block under the caret. Open and Edit go through the shell,
    /// Remove inlines a copy of the content, and other tags go to ExecuteEmbeddedNoteActionAsync.
    /// </summary>
    private async void OnEmbeddedNoteActionClicked(object sender, RoutedEventArgs e)
    {
        if (_shell is null || ActiveEditorTab is not { } tab)
            return;
        var editor = ActiveEditor;
        var document = NoteRoost.Services.RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        var blockIndex = FindModelBlockIndex(editor);
        if (blockIndex < 0 || blockIndex >= document.Blocks.Count || document.Blocks[blockIndex].Type != "subnoteReference")
        {
            MessageBox.Show(Window.GetWindow(this), "Place the caret on an embedded subnote first.", "Embedded Subnote", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var block = document.Blocks[blockIndex];
        // The reference is matched to the tab's subnotes by NoteId. If there is no match, the user
        // sees a warning.
        var embedded = tab.Subnotes.FirstOrDefault(item => item.NoteId == block.Payload?.NoteId);
        if (embedded is null)
        {
            MessageBox.Show(Window.GetWindow(this), "The embedded subnote payload is missing or damaged.",
                "Embedded Subnote", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var action = (sender as FrameworkElement)?.Tag?.ToString();
        switch (action)
        {
            case "Open":
                await _shell.OpenEmbeddedNoteInSplitAsync(embedded.NoteId).ConfigureAwait(true);
                break;
            case "Edit":
                await _shell.FocusOrOpenEmbeddedAsync(embedded.Note).ConfigureAwait(true);
                break;
            case "Remove":
                if (MessageBox.Show(Window.GetWindow(this), "Convert this embedded subnote back to an independent editable copy? The original remains unchanged.", "Remove Context", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The reference becomes a plain label block. A deep copy of the subnote's
                    // blocks follows it, so later edits here do not change the source note.
                    document.Blocks[blockIndex] = RichDocumentOperations.PlainTextBlock("Restored subnote content:");
                    // The stored editor document is used when it exists. Otherwise the note's
                    // plain text is parsed into blocks.
                    var copy = RichDocumentOperations.DeepCopyBlocks(embedded.Note.LoadEditorDocument().Document?.Blocks
                        ?? RichDocumentOperations.Parse(embedded.Note.Text).Blocks);
                    document.Blocks.InsertRange(blockIndex + 1, copy);
                    tab.UpdateDocument(document, ReferenceEquals(editor, PrimaryEditor) ? this : SecondaryEditor);
                    ReloadActiveEditor(document, blockIndex);
                }
                break;
            default:
                // A null Tag is forwarded as an empty string.
                await ExecuteEmbeddedNoteActionAsync(tab, embedded, action ?? string.Empty).ConfigureAwait(true);
                break;
        }
    }
}
