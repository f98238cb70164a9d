/*
 * Routes keystrokes from the workspace's two rich-text editors and handles formatting,
 * paragraph-style and note-format commands for whichever pane is active. OnEditorPreviewKeyDown
 * tries list keys, Backspace/Delete cases, Enter cases, paste and Ctrl shortcuts in a fixed order,
 * and stops at the first one that claims the key. Deletions that the RichTextBox can't do on its
 * own are redone on the RichTextDocument model. The old document is captured, the edited model is
 * loaded back into the editor while the pane's loading flag is raised, and the result goes to the
 * shell through ApplyDocumentEditAsync. Paragraph style requests are queued with model block
 * indices and applied later, when _styleApplyTimer fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using Roost.Core.Models;
using Roost.Data;
using Roost.Windows;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfCursors = System.Windows.Input.Cursors;
using WpfImage = System.Windows.Controls.Image;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPoint = System.Windows.Point;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace NoteRoost.Views
{
    public partial class WorkspaceView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// This is an async void preview handler, so only e.Handled values set before the first
        /// real await reach WPF's routing. That is why each awaited branch sets Handled before
        /// awaiting.
        /// </summary>
        private async void OnEditorPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // List-specific keys are checked first, so list handling takes precedence over every
            // deletion, Enter and shortcut branch below.
            if (sender is RichTextBox listEditor && TryHandleListKey(listEditor, e.Key))
            {
                e.Handled = true;
                return;
            }
            if (sender is RichTextBox deleteEditor && (e.Key == Key.Back || e.Key == Key.Delete))
            {
                bool primary = deleteEditor == PrimaryEditor;
                WorkspaceTabViewModel? tab = primary ? _primaryTab : _secondaryTab;
                // With a non-empty selection there are two outcomes. Either the native RichTextBox
                // deletes the selection, or the key is suppressed and the model-backed paths below
                // do the deletion.
                if (!deleteEditor.Selection.IsEmpty)
                {
                    // Returning without setting Handled leaves the key to the RichTextBox's own
                    // deletion; the journal entry only records which path was taken.
                    if (!SelectionRequiresModelBackedDeletion(deleteEditor))
                    {
                        CrashDiagnosticJournal.Record(
                            "workspace-selection-delete-native",
                            ("pane", primary ? "primary" : "secondary"),
                            ("noteId", tab?.NoteId));
                        return;
                    }
                    e.Handled = true;
                    // A whole-document clear is tried first and a model-backed range deletion
                    // second. Only when both refuse is a blocked entry journaled, and the key
                    // stays suppressed either way.
                    if (!await TryClearWholeDocumentAsync(deleteEditor).ConfigureAwait(true))
                        if (!await TryDeleteSelectedRangeAsync(deleteEditor).ConfigureAwait(true))
                            CrashDiagnosticJournal.Record(
                                "workspace-selection-delete-blocked",
                                ("pane", primary ? "primary" : "secondary"),
                                ("noteId", tab?.NoteId),
                                ("blockCount", deleteEditor.Document.Blocks.Count));
                    e.Handled = true;
                    return;
                }
                // When the caret is inside a paragraph and not at the edge being deleted towards,
                // the native editor removes one character and nothing below runs.
                if (CanUseNativeCharacterDeletion(deleteEditor, e.Key))
                    return;
                // If the task is still pending, the key must be suppressed now, because setting
                // Handled after the await would be too late. If the task already finished, the
                // await continues synchronously and its result decides.
                Task<bool> embeddedDeletion = TryDeleteAdjacentEmbeddedAsync(deleteEditor, e.Key);
                if (!embeddedDeletion.IsCompleted)
                    e.Handled = true;
                if (await embeddedDeletion.ConfigureAwait(true))
                {
                    e.Handled = true;
                    return;
                }
                // The divider case runs only after the embedded-note deletion has declined the
                // same caret position.
                if (TryDeleteAdjacentDivider(deleteEditor, e.Key))
                {
                    e.Handled = true;
                    return;
                }
            }
            // Enter is offered to heading handling before formatted-normal handling. Whichever
            // returns true consumes the key.
            if (sender is RichTextBox headingEditor && e.Key == Key.Enter && TryHandleHeadingEnter(headingEditor))
            {
                e.Handled = true;
                return;
            }
            if (sender is RichTextBox normalEditor && e.Key == Key.Enter && TryHandleFormattedNormalEnter(normalEditor))
            {
                e.Handled = true;
                return;
            }
            ModifierKeys modifiers = Keyboard.Modifiers;
            // Escape is taken only while a paste session is open. Otherwise it falls through to
            // the Ctrl checks and is ignored there.
            if (e.Key == Key.Escape && _pasteSession is not null)
            {
                DismissPasteOptions(true);
                e.Handled = true;
                return;
            }
            // This branch handles Ctrl+V with any extra modifiers; ClipboardPasteShortcutPolicy
            // maps the full modifier set to a PasteMode. The paste options UI is requested for
            // every mode except KeepTextOnly.
            if (sender is RichTextBox pasteEditor && modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.V)
            {
                e.Handled = true;
                PasteMode mode = ClipboardPasteShortcutPolicy.Resolve(modifiers);
                await PasteClipboardAsync(pasteEditor, mode, showOptions: mode != PasteMode.KeepTextOnly).ConfigureAwait(true);
                return;
            }
            if (!modifiers.HasFlag(ModifierKeys.Control))
                return;
            // Shift is required only for strikethrough (X), numbers (7) and bullets (8). B, I, U
            // and K match whether or not Shift is also held.
            string? action = e.Key switch
            {
                Key.B => "Bold",
                Key.I => "Italic",
                Key.U => "Underline",
                Key.X when modifiers.HasFlag(ModifierKeys.Shift) => "Strikethrough",
                Key.D7 when modifiers.HasFlag(ModifierKeys.Shift) => "Numbers",
                Key.D8 when modifiers.HasFlag(ModifierKeys.Shift) => "Bullets",
                Key.K => "Link",
                _ => null
            };
            if (action is null)
                return;
            if (action == "Link")
                InsertLink();
            else
                ApplyFormatting(action);
            e.Handled = true;
        }

        /// <summary>
        /// Decides whether a single-character Backspace or Delete can be left to the native editor.
        /// It returns false whenever the key would cross the paragraph boundary, or when there is a
        /// selection or no paragraph.
        /// </summary>
        private static bool CanUseNativeCharacterDeletion(RichTextBox editor, Key key)
        {
            if (editor.Selection.IsEmpty && editor.Selection.Start.Paragraph is Paragraph paragraph)
            {
                TextPointer caret = editor.CaretPosition;
                if (key == Key.Back)
                {
                    // An empty checklist paragraph is excluded, so Backspace there goes to the
                    // custom handlers even though the caret is technically at the start.
                    if (ChecklistDocumentProperties.GetIsChecklist(paragraph)
                        && new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.TrimEnd('\r', '\n').Length == 0)
                        return false;
                    // The first insertion position, rather than ContentStart itself, is used
                    // because the caret can never sit before it. A caret equal to it means
                    // Backspace would merge into the previous block.
                    TextPointer insertionStart = paragraph.ContentStart.GetInsertionPosition(LogicalDirection.Forward) ?? paragraph.ContentStart;
                    return caret.CompareTo(insertionStart) > 0;
                }
                if (key == Key.Delete)
                {
                    // Symmetrically, Delete is native only while the caret is before the
                    // paragraph's last insertion position.
                    TextPointer insertionEnd = paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward) ?? paragraph.ContentEnd;
                    return caret.CompareTo(insertionEnd) < 0;
                }
            }
            return false;
        }

        private bool SelectionRequiresModelBackedDeletion(RichTextBox editor) =>
            EditorSelectionDeletionPolicy.RequiresModelBackedDeletion(editor);

        /// <summary>
        /// Succeeds only when a tab is bound to this editor and the selection covers the whole
        /// document. The editor is then replaced with an empty document, and the change is recorded
        /// and pushed to the shell.
        /// </summary>
        private async Task<bool> TryClearWholeDocumentAsync(RichTextBox editor)
        {
            WorkspaceTabViewModel? tab = editor == SecondaryEditor ? _secondaryTab : _primaryTab;
            if (tab is null || !WholeDocumentDeletionSafety.IsWholeDocumentSelected(editor))
                return false;

            bool primary = editor == PrimaryEditor;
            // Both the model snapshot and the caret position are taken before the editor changes,
            // so the recorded edit describes the state the user deleted from.
            RichTextDocument before = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
            RichTextDocument after = RichTextDocumentCodec.FromPlainText(string.Empty);
            (int blockIndex, int characterOffset) = GetModelPosition(editor);
            CrashDiagnosticJournal.Record(
                "workspace-whole-document-delete-start",
                ("pane", primary ? "primary" : "secondary"),
                ("noteId", tab.NoteId),
                ("blockCount", editor.Document.Blocks.Count));
            // The pane's loading flag is held only while the document is swapped and themed. The
            // finally block lowers it even when replacement fails and returns false.
            if (primary) _loadingPrimary = true; else _loadingSecondary = true;
            try
            {
                if (!WholeDocumentDeletionSafety.TryReplaceWithEmptyDocument(editor, after))
                    return false;
                ApplyDocumentTheme(editor.Document);
            }
            finally
            {
                if (primary) _loadingPrimary = false; else _loadingSecondary = false;
            }
            // The after-caret is recorded as block 0, offset 0, since the empty document has only
            // that position.
            tab.Note.DocumentSession.RecordTextEdit(
                tab.NoteId,
                before,
                after,
                blockIndex,
                characterOffset,
                0,
                0);
            // The editor and the text history have already been updated at this point; without a
            // shell the method reports failure but keeps those changes.
            if (_shell is null)
                return false;
            await _shell.ApplyDocumentEditAsync(tab, after).ConfigureAwait(true);
            tab.RefreshDerived();
            CrashDiagnosticJournal.Record(
                "workspace-whole-document-delete-complete",
                ("pane", primary ? "primary" : "secondary"),
                ("noteId", tab.NoteId));
            editor.Focus();
            return true;
        }

        /// <summary>
        /// Rebuilds the editor from the model produced by ModelBackedSelectionDeletion and restores
        /// the caret it reports. It then records the edit and hands the new model to the shell.
        /// </summary>
        private async Task<bool> TryDeleteSelectedRangeAsync(RichTextBox editor)
        {
            bool primary = editor == PrimaryEditor;
            WorkspaceTabViewModel? tab = primary ? _primaryTab : _secondaryTab;
            if (tab is null)
                return false;
            CrashDiagnosticJournal.Record(
                "workspace-selection-delete-start",
                ("pane", primary ? "primary" : "secondary"),
                ("noteId", tab.NoteId),
                ("blockCount", editor.Document.Blocks.Count));
            RichTextDocument before = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
            (int blockIndex, int characterOffset) = GetModelPosition(editor);
            ModelBackedSelectionDeletion.Result? deletion = null;
            if (primary)
                _loadingPrimary = true;
            else
                _loadingSecondary = true;
            try
            {
                // Returning inside try still runs the finally, so a failed TryCreate leaves the
                // loading flag cleared and the editor untouched.
                if (!ModelBackedSelectionDeletion.TryCreate(editor, out deletion) || deletion is null)
                    return false;
                // A fresh FlowDocument replaces the old one, so proofing, checklist checkbox
                // handlers and the theme are applied again to the new document.
                editor.Document = RichTextDocumentAdapter.ToFlowDocument(
                    deletion.Document,
                    tab.ResolveAssetPath,
                    workspaceEditing: true,
                    openEmbeddedNote: childId => FocusOrOpenEmbedded(tab, childId),
                    embeddedPresentation: childId => _shell?.GetEmbeddedPresentation(childId));
                ApplyEditorProofing(editor, false);
                WireChecklistCheckboxes(editor);
                ApplyDocumentTheme(editor.Document);
                ModelBackedSelectionDeletion.TryRestoreCaret(
                    editor,
                    deletion.CaretBlockIndex,
                    deletion.CaretCharacterOffset);
            }
            finally
            {
                if (primary)
                    _loadingPrimary = false;
                else
                    _loadingSecondary = false;
            }
            // The pane's selection-was-non-empty flag is reset because the deletion leaves a
            // collapsed caret.
            if (primary)
                _primarySelectionWasNonEmpty = false;
            else
                _secondarySelectionWasNonEmpty = false;
            // The history entry pairs the pre-deletion caret captured earlier with the caret
            // position that the deletion result reports.
            tab.Note.DocumentSession.RecordTextEdit(
                tab.NoteId,
                before,
                deletion.Document,
                blockIndex,
                characterOffset,
                deletion.CaretBlockIndex,
                deletion.CaretCharacterOffset);
            if (_shell is null)
                return false;
            await _shell.ApplyDocumentEditAsync(tab, deletion.Document).ConfigureAwait(true);
            tab.RefreshDerived();
            CrashDiagnosticJournal.Record(
                "workspace-selection-delete-complete",
                ("pane", primary ? "primary" : "secondary"),
                ("noteId", tab.NoteId),
                ("blockCount", deletion.Document.Blocks.Count));
            editor.Focus();
            return true;
        }

        private void OnEmptyContextOverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a shell that reports a writable blank reacts; the creation runs without being
            // awaited.
            if (_shell?.HasWritableBlank != true) return;
            _ = ActivateClickToCreateNoteAsync();
        }

        private void OnClickToCreateNotePromptPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Space activate the prompt like a click and are marked handled before the
            // fire-and-forget call.
            if (e.Key is not (Key.Enter or Key.Space)) return;
            e.Handled = true;
            _ = ActivateClickToCreateNoteAsync();
        }

        /// <summary>
        /// The materialize call is timed, and its success (a non-null tab) and elapsed milliseconds
        /// are journaled.
        /// </summary>
        private async Task ActivateClickToCreateNoteAsync()
        {
            if (_shell?.HasWritableBlank != true) return;
            Stopwatch stopwatch = Stopwatch.StartNew();
            WorkspaceTabViewModel? tab = await _shell.MaterializeWritableBlankAsync(string.Empty, true).ConfigureAwait(true);
            stopwatch.Stop();
            CrashDiagnosticJournal.Record(
                "writable-blank-click-materialize",
                ("succeeded", tab is not null),
                ("elapsedMs", stopwatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// Removes a subnoteReference block next to the caret when Backspace or Delete reaches a
        /// paragraph edge. Embedded notes, read-only editors and tabs without a shell are excluded.
        /// </summary>
        private async Task<bool> TryDeleteAdjacentEmbeddedAsync(RichTextBox editor, Key key)
        {
            Paragraph? paragraph = editor.Selection.Start.Paragraph;
            if (paragraph is null || _shell is null) return false;
            WorkspaceTabViewModel? tab = editor == PrimaryEditor ? _primaryTab : _secondaryTab;
            if (tab is null || tab.IsEmbeddedNote || editor.IsReadOnly) return false;
            (int currentIndex, int characterOffset) = GetModelPosition(editor);
            if (currentIndex < 0) return false;
            TextPointer caret = editor.CaretPosition;
            int targetIndex = GetAdjacentStructuralBlockIndex(paragraph, caret, key, currentIndex, characterOffset);
            if (targetIndex < 0) return false;
            RichTextDocument before = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
            // The document to edit is built by serialising and deserialising the captured model.
            // If deserialisation yields no document, the captured model itself is edited.
            RichTextDocument after = RichTextDocumentCodec.Deserialize(
                    RichTextDocumentCodec.Serialize(before)).Document ?? before;
            if (targetIndex >= after.Blocks.Count || after.Blocks[targetIndex].Type != "subnoteReference")
                return false;
            after.Blocks.RemoveAt(targetIndex);
            // A document is never left with zero blocks; an empty block is added instead.
            if (after.Blocks.Count == 0) after.Blocks.Add(new RichTextBlock());
            // Removing an earlier block shifts the caret's block down by one. For example,
            // Backspace at block 3, offset 0 targets block 2 and leaves the caret in block 2.
            // Delete at block 3 targets block 4 and keeps it at 3.
            int caretIndex = targetIndex < currentIndex ? currentIndex - 1 : currentIndex;
            // Text history is cleared rather than given an entry, so this structural removal can't
            // be undone through the text undo stack.
            tab.Note.DocumentSession.ClearTextHistory(tab.NoteId);
            await _shell.ApplyDocumentEditAsync(tab, after).ConfigureAwait(true);
            ReloadActiveEditor(after, Math.Max(0, caretIndex), characterOffset);
            return true;
        }

        /// <summary>
        /// Divider counterpart of the embedded-note deletion. It runs synchronously and updates the
        /// tab directly, clearing the text history through NoteTextHistoryUpdate.Clear.
        /// </summary>
        private bool TryDeleteAdjacentDivider(RichTextBox editor, Key key)
        {
            Paragraph? paragraph = editor.Selection.Start.Paragraph;
            if (paragraph is null) return false;
            WorkspaceTabViewModel? tab = editor == SecondaryEditor ? _secondaryTab : _primaryTab;
            if (tab is null || editor.IsReadOnly) return false;
            (int currentIndex, int characterOffset) = GetModelPosition(editor);
            if (currentIndex < 0) return false;
            int targetIndex = GetAdjacentStructuralBlockIndex(paragraph, editor.CaretPosition, key, currentIndex, characterOffset);
            if (targetIndex < 0) return false;
            RichTextDocument document = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
            if (targetIndex >= document.Blocks.Count || document.Blocks[targetIndex].Type != "divider")
                return false;
            document.Blocks.RemoveAt(targetIndex);
            int caretIndex = targetIndex < currentIndex ? currentIndex - 1 : currentIndex;
            tab.UpdateDocument(
                document,
                editor == PrimaryEditor ? this : SecondaryEditor,
                NoteTextHistoryUpdate.Clear);
            // The last-focused editor is set before reloading so the reload targets this pane.
            _lastFocusedEditor = editor;
            ReloadActiveEditor(document, Math.Max(0, caretIndex), characterOffset);
            return true;
        }

        /// <summary>
        /// Returns the index of the block that Backspace or Delete would reach across a paragraph
        /// boundary, or -1 if the key stays inside the paragraph. Backspace at offset 0 in block 5
        /// gives 4, while offset 2 gives -1.
        /// </summary>
        private static int GetAdjacentStructuralBlockIndex(Paragraph paragraph, TextPointer caret, Key key, int blockIndex, int characterOffset)
        {
            if (key == Key.Back)
                return characterOffset == 0 ? blockIndex - 1 : -1;
            if (key != Key.Delete)
                return -1;

            TextPointer paragraphEnd = paragraph.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)
                ?? paragraph.ContentEnd;
            // Delete reaches the next block only when the caret is at or past the last insertion
            // position. Block 5 then yields 6, and the callers check that this index exists.
            return caret.CompareTo(paragraphEnd) >= 0 ? blockIndex + 1 : -1;
        }

        /// <summary>
        /// The clicked element's Tag names the action; a missing tag becomes an empty string, which
        /// matches no case in ApplyFormatting.
        /// </summary>
        private void OnFormatClicked(object sender, RoutedEventArgs e) => ApplyFormatting((sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty);

        private void OnFormatNoteClicked(object sender, RoutedEventArgs e)
        {
            if (ActiveEditorTab is null) return;
            // The button's Tag must parse as a NoteFormatMode name, otherwise the click does
            // nothing.
            if (!Enum.TryParse((sender as System.Windows.FrameworkElement)?.Tag?.ToString(), out NoteFormatMode target))
                return;
            GeneralNoteViewModel note = ActiveEditorTab.Note;
            // Notes backed by an external file are limited by the policy, and a refused target
            // only shows an information box.
            if (!NoteFormatCapabilityPolicy.ConversionAllowed(note.IsExternalFileBacked, target))
            {
                WpfMessageBox.Show(
                    Window.GetWindow(this),
                    "This note is linked to an external Markdown file and must stay in Markdown format.",
                    "Format Note",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            FormatConversionPreview preview = note.PreviewFormatConversion(target);
            // A lossy conversion needs an explicit Yes. Closing the box or answering No cancels
            // it.
            if (preview.IsLossy
                && WpfMessageBox.Show(
                    Window.GetWindow(this),
                    preview.Warning,
                    "Format Note",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            ApplyFormatConversion(note, target);
        }

        private void ApplyFormatConversion(GeneralNoteViewModel note, NoteFormatMode target)
        {
            // Any earlier undo popup is dismissed before the new conversion, so its undo can't run
            // against the converted note.
            _formatConversionUndoPopup?.Dismiss();
            // The pane is captured before conversion, and the undo callback uses this same value
            // to reload the pane that was converted.
            bool wasPrimary = ActiveEditor == PrimaryEditor;
            note.ConvertFormat(target);
            if (wasPrimary) LoadPrimaryTab();
            else LoadSecondaryTab();
            UpdateFormatModeGating();
            UpdateFormattingControls();
            // The undo popup is offered only for conversion to plain text and only when the note
            // reports a pending undo.
            if (target == NoteFormatMode.PlainText && note.HasPendingFormatConversionUndo)
            {
                _formatConversionUndoPopup?.Show("Converted to Plain Text", () =>
                {
                    if (!note.TryUndoFormatConversion()) return;
                    if (wasPrimary) LoadPrimaryTab(); else LoadSecondaryTab();
                    UpdateFormatModeGating();
                    UpdateFormattingControls();
                });
            }
        }

        private void ApplyFormatting(string action)
        {
            RichTextBox editor = ActiveEditor;
            if (editor.IsReadOnly) return;
            // Without an active tab the format defaults to Richer. Underline has its own
            // capability check in addition to general formatting.
            NoteFormatMode activeFormat = ActiveEditorTab?.Note.NoteFormat ?? NoteFormatMode.Richer;
            if (!NoteFormatCapabilityPolicy.FormattingAllowed(activeFormat)
                || (action == "Underline" && !NoteFormatCapabilityPolicy.UnderlineAllowed(activeFormat)))
                return;
            // The editor gets focus first because the EditingCommands are executed with the editor
            // as target.
            editor.Focus();
            switch (action)
            {
                case "Bold": EditingCommands.ToggleBold.Execute(null, editor); break;
                case "Italic": EditingCommands.ToggleItalic.Execute(null, editor); break;
                case "Underline": EditingCommands.ToggleUnderline.Execute(null, editor); break;
                case "Strikethrough": ToggleStrikethrough(editor); break;
                // The list actions return early, so they skip the save queue and control refresh
                // at the end of this method.
                case "Bullets": ToggleListKindOnSelection(RichListKind.Bulleted); return;
                case "Numbers": ToggleListKindOnSelection(RichListKind.Numbered); return;
                case "Indent":
                    // Indent and Outdent go to list indentation first; the plain paragraph
                    // indentation command runs only when that declines.
                    if (TryIndentListSelection(1)) return;
                    EditingCommands.IncreaseIndentation.Execute(null, editor);
                    break;
                case "Outdent":
                    if (TryIndentListSelection(-1)) return;
                    EditingCommands.DecreaseIndentation.Execute(null, editor);
                    break;
                case "Checklist": ToggleListKindOnSelection(RichListKind.Checklist); return;
                case "Clear":
                    // Clear acts on the whole document when nothing is selected. After
                    // ClearAllProperties it sets the adapter's default font family and size again.
                    TextRange range = editor.Selection.IsEmpty ? new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd) : new TextRange(editor.Selection.Start, editor.Selection.End);
                    range.ClearAllProperties();
                    range.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(RichTextDocumentAdapter.DefaultFontFamily));
                    range.ApplyPropertyValue(TextElement.FontSizeProperty, RichTextDocumentAdapter.DefaultFontSize);
                    break;
            }
            QueueActiveSave();
            UpdateFormattingControls();
        }

        /// <summary>
        /// Toggles only the strikethrough decoration and keeps any other decorations on the
        /// selection.
        /// </summary>
        private static void ToggleStrikethrough(RichTextBox editor)
        {
            // A WPF TextRange returns DependencyProperty.UnsetValue when the value differs across
            // the range. In that case the selection counts as not struck through, and
            // strikethrough is added.
            object value = editor.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
            bool active = value is TextDecorationCollection decorations && decorations.Any(item => item.Location == TextDecorationLocation.Strikethrough);
            // A new collection is built so that the collection read from the selection is not
            // changed in place.
            TextDecorationCollection updated = value is TextDecorationCollection current ? new TextDecorationCollection(current) : new TextDecorationCollection();
            // Matches are copied with ToArray before removal, because the collection can't be
            // modified while it is being enumerated.
            if (active) foreach (TextDecoration item in updated.Where(item => item.Location == TextDecorationLocation.Strikethrough).ToArray()) updated.Remove(item);
            else updated.Add(TextDecorations.Strikethrough[0]);
            editor.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, updated);
        }

        private void OnStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes before load, or while the formatting controls are being updated,
            // are ignored so they don't queue a style.
            if (!IsLoaded || _updatingFormattingControls || StyleSelector.SelectedItem is not ComboBoxItem item)
                return;
            // An item without a Tag is treated as the normal style.
            string style = item.Tag?.ToString() ?? "normal";
            QueueTextStyle(style);
        }

        private void OnStyleMenuClicked(object sender, RoutedEventArgs e)
        {
            string? style = (sender as FrameworkElement)?.Tag?.ToString();
            if (style is null)
                return;
            QueueTextStyle(style);
            UpdateVisualStyleMenu(style);
        }

        private void QueueTextStyle(string style)
        {
            RichTextBox editor = ActiveEditor;
            WorkspaceTabViewModel? tab = ActiveEditorTab;
            if (tab is null || editor.IsReadOnly) return;
            // A whole-document selection is queued as blocks 0 to int.MaxValue. Otherwise the
            // selection ends are mapped to model block indices, and a negative index cancels the
            // request.
            bool wholeDocument = WholeDocumentDeletionSafety.IsWholeDocumentSelected(editor);
            int startIndex = wholeDocument ? 0 : FindModelBlockIndex(editor, editor.Selection.Start);
            int endIndex = wholeDocument ? int.MaxValue : FindModelBlockIndex(editor, editor.Selection.End);
            if (startIndex < 0 || endIndex < 0) return;
            int caretCharacterOffset = GetModelPosition(editor).CaretOffset;
            _latestTextStyle.Queue(tab.NoteId, editor, style, startIndex, endIndex, caretCharacterOffset);
            // Stopping and restarting the timer pushes its next tick back, so rapid requests are
            // applied together when OnStyleApplyTimer fires.
            _styleApplyTimer.Stop();
            _styleApplyTimer.Start();
            CrashDiagnosticJournal.Record(
                "workspace-style-request-queued",
                ("noteId", tab.NoteId),
                ("style", style),
                ("startBlock", startIndex),
                ("endBlock", endIndex));
        }

        /// <summary>
        /// Applies the style queued by QueueTextStyle once the timer fires.
        /// </summary>
        private void OnStyleApplyTimer(object? sender, EventArgs e)
        {
            ApplyPendingTextStyle();
        }
    }
}
