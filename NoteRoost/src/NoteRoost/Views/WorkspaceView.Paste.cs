/*
 * Handles clipboard paste into the workspace's two rich text editors, along with selection-based
 * block, list and find-selection edits. A paste reads the clipboard and captures a payload. It
 * converts the payload through the paste pipeline for the chosen mode and the note's plain-text
 * setting, imports any asset blocks, then inserts the fragment over the captured selection and
 * records a PasteSession. That session drives a floating options button whose menu re-runs the
 * conversion in another mode over the same range; a seven-second timer dismisses the button. A
 * generation counter and tab checks discard conversions that finish after a newer paste or a tab
 * switch, releasing their asset references. Block and list edits convert the editor's FlowDocument
 * to the model, change it, push it to the tab with history, and reload the editor.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using Roost.Core.Models;

namespace NoteRoost.Views;

public partial class WorkspaceView : UserControl
{
    /// <summary>
    /// Dismisses the paste options popup after seven seconds; created in InitializeClipboardPaste
    /// and restarted whenever the options are shown or the menu closes.
    /// </summary>
    private DispatcherTimer? _pasteOptionsTimer;
    private Popup? _pasteOptionsPopup;
    private Button? _pasteOptionsButton;
    /// <summary>
    /// Most recent paste whose options are on offer; ReapplyPasteAsync reads it and replaces it
    /// with the session of the new insertion.
    /// </summary>
    private PasteSession? _pasteSession;
    /// <summary>
    /// True only while InsertPasteConversion edits the document; reset in a finally block so a
    /// failed insertion cannot leave it set.
    /// </summary>
    private bool _applyingPaste;
    /// <summary>
    /// Incremented at the start of each paste; a paste whose asset import finishes after the
    /// counter has moved on discards its result.
    /// </summary>
    private int _pasteGeneration;

    private GeneralNoteViewModel? _proofingNote;
    private EffectiveProofing _primaryEffectiveProofing;
    private readonly DispatcherTimer _primarySaveTimer;
    private readonly DispatcherTimer _secondarySaveTimer;
    private readonly DispatcherTimer _caretRefreshTimer;
    private readonly DispatcherTimer _styleApplyTimer;
    private WorkspaceShellViewModel? _shell;
    private WorkspaceTabViewModel? _primaryTab;
    private WorkspaceTabViewModel? _secondaryTab;
    private bool _loadingPrimary;
    private bool _loadingSecondary;
    private Guid? _lastPrimaryDocumentNoteId;
    private int _pendingPrimarySessionCallbacks;
    private int _pendingShellNotifications;
    private Guid? _lastLoadPrimaryOperationId;
    private long _primaryMaterializationGeneration;
    private int _shellNotificationsRequested;
    private int _shellNotificationsCoalesced;
    private DateTimeOffset? _shellBacklogStartedUtc;
    private bool _primaryShellCallbackQueued;
    private bool _primaryShellCallbackNeedsSecondaryRefresh;
    private bool _primarySelectionWasNonEmpty;
    private bool _secondarySelectionWasNonEmpty;
    private RichTextBox? _lastFocusedEditor;
    private bool _updatingFormattingControls;
    private bool _primaryDocumentDirty;
    private bool _secondaryDocumentDirty;
    private bool _primaryAutoLinkFullScan;
    private bool _secondaryAutoLinkFullScan;
    private long _primaryFirstDirtyTimestamp;
    private long _secondaryFirstDirtyTimestamp;
    private long _primaryLastEditTimestamp;
    private long _secondaryLastEditTimestamp;
    private SelectionFormattingIdentity? _primaryFormattingIdentity;
    private SelectionFormattingIdentity? _secondaryFormattingIdentity;
    private FormatConversionUndoPopup? _formatConversionUndoPopup;
    private bool _updatingToolbarOverflow;
    private bool _updatingFindLayout;

    /// <summary>
    /// Applies the mutation to every model block the selection touches, records the change in the
    /// tab's history, reloads the editor and restores a multi-block selection.
    /// </summary>
    private void MutateSelectedBlocks(Action<RichTextBlock> mutation)
    {
        var editor = ActiveEditor;
        var tab = ActiveEditorTab;
        if (tab is null || editor.IsReadOnly) return;
        var (start, startOffset) = RichTextDocumentAdapter.GetModelCaret(editor.Document, editor.Selection.Start);
        var (end, endOffset) = RichTextDocumentAdapter.GetModelCaret(editor.Document, editor.Selection.End);
        // A negative index means the selection boundary could not be mapped to a model block.
        if (start < 0 || end < 0) return;
        if (end < start) (start, end) = (end, start);
        // A non-empty selection that ends at offset 0 of a later block selects no text in that
        // block, so the block is left out; for example start 2 and end 4 at offset 0 mutates
        // blocks 2 and 3 only.
        if (!editor.Selection.IsEmpty && end > start && endOffset == 0) end--;
        var document = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        // Guards against caret indices beyond the freshly converted model, leaving the document
        // untouched.
        if (end >= document.Blocks.Count) return;
        for (var index = start; index <= end; index++) mutation(document.Blocks[index]);
        // The second argument marks where the change came from: this view for the primary editor,
        // the secondary editor itself otherwise.
        tab.UpdateDocument(document, editor == PrimaryEditor ? this : SecondaryEditor, NoteTextHistoryUpdate.Record);
        // Computed before the reload, which replaces the editor's selection.
        var selectionMutatedBlocks = !editor.Selection.IsEmpty && end > start;
        ReloadActiveEditor(document, start, startOffset);
        if (selectionMutatedBlocks) RestoreBlockRangeSelection(editor, start, end);
    }

    /// <summary>
    /// Collapses the selection to its end, leaving the caret just after the found match.
    /// </summary>
    private void ClearFindMatchSelection()
    {
        var activeEditor = ActiveEditor;
        if (!activeEditor.Selection.IsEmpty)
            activeEditor.Selection.Select(activeEditor.Selection.End, activeEditor.Selection.End);

        DisableFindSelectionStyling();
    }

    /// <summary>
    /// Returns whether ListKeyboardEditing consumed the key; any edit it makes is committed through
    /// CommitListEdit for this editor.
    /// </summary>
    private bool TryHandleListKey(RichTextBox editor, Key key)
    {
        return ListKeyboardEditing.TryHandle(
            editor,
            key,
            Keyboard.Modifiers,
            (model, caret, range) => CommitListEdit(editor, model, caret, range));
    }

    /// <summary>
    /// Writes an edited model to the tab behind the given editor with history recorded, reloads it
    /// with the caret at the given block and offset, and reselects the block range when one is
    /// supplied.
    /// </summary>
    private void CommitListEdit(
        RichTextBox editor,
        RichTextDocument model,
        Roost.Core.Models.ListEditing.Caret caret,
        (int Start, int End)? range)
    {
        // Any editor other than SecondaryEditor is treated as the primary one.
        var tab = editor == SecondaryEditor ? _secondaryTab : _primaryTab;
        if (tab is null) return;
        tab.UpdateDocument(model, editor == PrimaryEditor ? this : SecondaryEditor, NoteTextHistoryUpdate.Record);
        _lastFocusedEditor = editor;
        ReloadActiveEditor(model, caret.BlockIndex, caret.Offset);
        if (range is var (start, end)) RestoreBlockRangeSelection(editor, start, end);
    }

    private void ToggleListKindOnSelection(RichListKind kind)
    {
        var editor = ActiveEditor;
        if (ActiveEditorTab is null || editor.IsReadOnly) return;
        // Block indices come from FindModelBlockIndex, so unlike MutateSelectedBlocks a selection
        // ending at offset 0 of a block still includes that block.
        var start = FindModelBlockIndex(editor, editor.Selection.Start);
        var end = FindModelBlockIndex(editor, editor.Selection.End);
        if (start < 0 || end < 0) return;
        if (end < start) (start, end) = (end, start);
        // Only a non-empty selection spanning more than one block is restored after the toggle.
        var selectionMutatedBlocks = !editor.Selection.IsEmpty && end > start;
        var offset = RichTextDocumentAdapter.GetModelCaret(editor.Document, editor.Selection.Start).Offset;
        var document = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        // Either index past the model's block count abandons the toggle.
        if (start >= document.Blocks.Count || end >= document.Blocks.Count) return;
        ListEditing.ToggleListKind(document, start, end, kind);
        CommitListEdit(
            editor,
            document,
            new Roost.Core.Models.ListEditing.Caret(start, offset),
            selectionMutatedBlocks ? (start, end) : null);
    }

    /// <summary>
    /// Returns false when the editor cannot be edited or no selected block is a list item, leaving
    /// the key to other handling. Returns true, consuming the key, when the selection cannot be
    /// mapped or the indent changed nothing.
    /// </summary>
    private bool TryIndentListSelection(int delta)
    {
        var editor = ActiveEditor;
        if (ActiveEditorTab is null || editor.IsReadOnly) return false;
        var start = FindModelBlockIndex(editor, editor.Selection.Start);
        var end = FindModelBlockIndex(editor, editor.Selection.End);
        if (start < 0 || end < 0) return true;
        if (end < start) (start, end) = (end, start);
        var document = RichTextDocumentAdapter.FromFlowDocument(editor.Document);
        var result = ListEditing.Indent(document, start, end, delta);
        if (!result.HasListItems) return false;
        if (!result.Changed) return true;
        var offset = RichTextDocumentAdapter.GetModelCaret(editor.Document, editor.Selection.Start).Offset;
        // Unlike the toggle, any non-empty selection is restored, even within one block.
        CommitListEdit(editor, document, new(start, offset), editor.Selection.IsEmpty ? null : (start, end));
        return true;
    }

    /// <summary>
    /// Maps model block indices to their FlowDocument elements and selects from the first element's
    /// content start to the last one's content end; out-of-range indices or owners that are not
    /// TextElements leave the selection as it is.
    /// </summary>
    private static void RestoreBlockRangeSelection(RichTextBox editor, int start, int end)
    {
        var owners = RichTextDocumentAdapter.GetModelBlockOwners(editor.Document);
        if (start < 0 || end < start || end >= owners.Count) return;
        if (owners[start] is not TextElement startElement || owners[end] is not TextElement endElement) return;
        editor.Selection.Select(startElement.ContentStart, endElement.ContentEnd);
    }

    /// <summary>
    /// One-time setup of the paste options timer, button and popup, the copy handlers for both
    /// editors, and cleanup when the view is hidden.
    /// </summary>
    private void InitializeClipboardPaste()
    {
        _pasteOptionsTimer = new DispatcherTimer(TimeSpan.FromSeconds(7), DispatcherPriority.Background, (_, _) =>
            DismissPasteOptions(restoreFocus: true), Dispatcher);
        // The DispatcherTimer constructor that takes a callback starts the timer at once, so it is
        // stopped until options are shown.
        _pasteOptionsTimer.Stop();
        _pasteOptionsButton = new Button
        {
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            Content = "▣⌄",
            FontFamily = new FontFamily("Segoe UI Symbol"),
            FontSize = 11,
            Focusable = false,
            IsTabStop = false,
            ToolTip = "Paste options"
        };
        // A resource reference keeps the style dynamic, so a theme change restyles the button.
        _pasteOptionsButton.SetResourceReference(StyleProperty, "ShellIconButtonStyle");
        System.Windows.Automation.AutomationProperties.SetName(_pasteOptionsButton, "Paste options");
        _pasteOptionsButton.Click += OnPasteOptionsButtonClicked;
        // StaysOpen keeps clicks elsewhere from closing the popup, leaving dismissal to the timer
        // and code; Focusable false, like the button, keeps keyboard focus in the editor.
        _pasteOptionsPopup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            Placement = PlacementMode.Relative,
            Child = _pasteOptionsButton
        };

        DataObject.AddCopyingHandler(PrimaryEditor, OnEditorCopying);
        DataObject.AddCopyingHandler(SecondaryEditor, OnEditorCopying);
        IsVisibleChanged += (_, args) =>
        {
            // Hiding the view dismisses the options and flushes pending editor changes so nothing
            // waits on timers that may not fire.
            if (args.NewValue is false)
            {
                DismissPasteOptions(restoreFocus: true);
                FlushEditorChanges();
            }
        };
    }

    /// <summary>
    /// Clipboard access can throw while another process holds the clipboard; failures matched by
    /// IsClipboardFailure end the paste silently, other exceptions propagate.
    /// </summary>
    private async Task PasteClipboardAsync(RichTextBox editor, PasteMode mode, bool showOptions)
    {
        IDataObject? source;
        try
        {
            source = Clipboard.GetDataObject();
        }
        catch (Exception exception) when (IsClipboardFailure(exception))
        {
            return;
        }
        if (source is not null)
            await PasteDataObjectAsync(editor, source, mode, showOptions).ConfigureAwait(true);
    }

    private async Task PasteDataObjectAsync(RichTextBox editor, IDataObject source, PasteMode mode, bool showOptions)
    {
        var tab = editor == PrimaryEditor ? _primaryTab : _secondaryTab;
        if (tab is null || editor.IsReadOnly)
            return;

        // The generation is claimed before any await, so a later paste invalidates this one.
        var generation = ++_pasteGeneration;
        DismissPasteOptions(false);
        var payload = ClipboardPayload.Capture(source);
        // Re-creating the boundaries with forward gravity at the start and backward at the end
        // keeps them marking the replaced range while the document may change during the awaits;
        // if no pointer is returned, the original boundary is used.
        var start = editor.Selection.Start.GetPositionAtOffset(0, LogicalDirection.Forward)
            ?? editor.Selection.Start;
        var replacedEnd = editor.Selection.End.GetPositionAtOffset(0, LogicalDirection.Backward)
            ?? editor.Selection.End;
        // The third argument tells the pipeline the note is plain text.
        var conversion = _clipboardPastePipeline.Convert(
            payload,
            mode,
            tab.Note.NoteFormat == NoteFormatMode.PlainText);
        await ResolvePasteAssetsAsync(tab, conversion).ConfigureAwait(true);
        // A newer paste started or the editor now shows another tab, so the imported assets are
        // released and nothing is inserted.
        if (generation != _pasteGeneration || tab != (editor == PrimaryEditor ? _primaryTab : _secondaryTab))
        {
            await RemovePasteAssetReferencesAsync(tab, conversion.Assets.Select(asset => asset.BlockId)).ConfigureAwait(true);
            return;
        }
        var session = InsertPasteConversion(editor, tab, payload, conversion, mode, start, replacedEnd);
        if (showOptions && session is not null)
            ShowPasteOptions(session);
    }

    /// <summary>
    /// Imports each asset block of the conversion through the shell in order. On success the block
    /// gets the asset ID and the tab learns its path; on failure the block becomes a paragraph
    /// showing the alt text, or the file name if there is none.
    /// </summary>
    private async Task ResolvePasteAssetsAsync(WorkspaceTabViewModel tab, PasteConversion conversion)
    {
        // Without a shell the asset blocks are left as converted.
        if (_shell is null || conversion.Assets.Count == 0)
            return;
        var order = 0;
        foreach (var content in conversion.Assets)
        {
            var block = RichTextDocumentCodec.EnumerateBlocks(conversion.Document)
                .FirstOrDefault(candidate => candidate.Id == content.BlockId);
            if (block is null)
                continue;
            // The order counter advances for every import attempt, failed ones included, but not
            // for assets whose block is missing.
            var imported = await _shell.ImportPastedAssetAsync(tab, content, order++).ConfigureAwait(true);
            if (imported is not null)
            {
                block.Payload ??= new RichBlockPayload();
                block.Payload.AssetId = imported.AssetId;
                tab.RegisterAssetPath(imported.AssetId, imported.Path);
            }
            else
            {
                block.Type = "paragraph";
                block.Payload = null;
                block.Runs = [new RichTextRun { Text = content.AltText ?? content.FileName }];
            }
        }
    }

    /// <summary>
    /// Inserts the converted fragment between the given pointers and returns a session holding the
    /// final selection bounds and asset block IDs, or null on argument, invalid-data or IO errors.
    /// </summary>
    private PasteSession? InsertPasteConversion(
        RichTextBox editor,
        WorkspaceTabViewModel tab,
        ClipboardPayload payload,
        PasteConversion conversion,
        PasteMode mode,
        TextPointer start,
        TextPointer replacedEnd)
    {
        _applyingPaste = true;
        try
        {
            var (inserted, insertedRange) = RichTextDocumentAdapter.InsertDocumentFragment(
                editor,
                conversion.Document,
                tab.ResolveAssetPath,
                true,
                start,
                replacedEnd);
            RichTextDocumentAdapter.RestoreOriginalBlockMetadata(inserted, editor.Document, insertedRange);
            ApplyInsertedContentTheme(editor.Document, insertedRange);
            // The finalized selection bounds become the session's range, which a later reapply
            // replaces.
            var (selectionStart, selectionEnd) = RichTextDocumentAdapter.FinalizeInsertedSelection(editor, insertedRange);
            WireChecklistCheckboxes(editor);
            RequestFullAutomaticLinkScan(editor == PrimaryEditor);
            QueueEditorSave(editor == PrimaryEditor);
            ReportEditorActivity();
            ScheduleRichPasteDiagnostics(editor);
            editor.Focus();
            return new PasteSession(
                editor,
                tab,
                payload,
                selectionStart,
                selectionEnd,
                mode,
                [.. conversion.Assets.Select(asset => asset.BlockId)]);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException)
        {
            return null;
        }
        finally
        {
            _applyingPaste = false;
        }
    }

    private static void ScheduleRichPasteDiagnostics(RichTextBox editor)
    {
    }

    /// <summary>
    /// Places the button relative to the editor just right of and below the caret, at least 4
    /// pixels from the edge, and restarts the dismiss timer.
    /// </summary>
    private void ShowPasteOptions(PasteSession session)
    {
        _pasteSession = session;
        var position = session.Editor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
        _pasteOptionsPopup!.PlacementTarget = session.Editor;
        _pasteOptionsPopup.HorizontalOffset = Math.Max(4, position.Right + 4);
        _pasteOptionsPopup.VerticalOffset = Math.Max(4, position.Bottom + 2);
        _pasteOptionsPopup.IsOpen = true;
        _pasteOptionsTimer!.Stop();
        _pasteOptionsTimer.Start();
    }

    /// <summary>
    /// Stops the dismiss timer while the mode menu is open and restarts it when the menu closes if
    /// a session still exists; the session's current mode is shown checked.
    /// </summary>
    private void OnPasteOptionsButtonClicked(object sender, RoutedEventArgs e)
    {
        var session = _pasteSession;
        if (session is null)
            return;
        _pasteOptionsTimer?.Stop();
        var menu = new ContextMenu { PlacementTarget = _pasteOptionsButton, Placement = PlacementMode.Bottom };
        menu.Items.Add(PasteOptionItem("Keep Source Formatting", PasteMode.KeepSourceFormatting, session.Mode));
        menu.Items.Add(PasteOptionItem("Match ClingNote Formatting", PasteMode.MatchNoteRoostFormatting, session.Mode));
        menu.Items.Add(PasteOptionItem("Keep Text Only", PasteMode.KeepTextOnly, session.Mode));
        menu.Closed += (_, _) =>
        {
            if (_pasteSession is not null)
            {
                _pasteOptionsTimer?.Stop();
                _pasteOptionsTimer?.Start();
            }
        };
        menu.IsOpen = true;
        e.Handled = true;
    }

    private MenuItem PasteOptionItem(string header, PasteMode mode, PasteMode current)
    {
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = mode == current };
        item.Click += async (_, _) => await ReapplyPasteAsync(mode).ConfigureAwait(true);
        return item;
    }

    /// <summary>
    /// Replaces the previous paste's range with a new conversion of the same payload. Validity is
    /// checked before and after the asset import await, and a stale result releases its own assets.
    /// The old session's assets are released only after the replacement succeeds, and options are
    /// then shown for the new session.
    /// </summary>
    private async Task ReapplyPasteAsync(PasteMode mode)
    {
        var previous = _pasteSession;
        if (previous is null || !PasteSessionIsCurrent(previous))
        {
            DismissPasteOptions(restoreFocus: true);
            return;
        }
        _pasteOptionsPopup!.IsOpen = false;
        _pasteOptionsTimer?.Stop();
        var conversion = _clipboardPastePipeline.Convert(
            previous.Payload,
            mode,
            previous.Tab.Note.NoteFormat == NoteFormatMode.PlainText);
        await ResolvePasteAssetsAsync(previous.Tab, conversion).ConfigureAwait(true);
        if (previous != _pasteSession || !PasteSessionIsCurrent(previous))
        {
            await RemovePasteAssetReferencesAsync(previous.Tab, conversion.Assets.Select(asset => asset.BlockId)).ConfigureAwait(true);
            DismissPasteOptions(restoreFocus: true);
            return;
        }
        // The superseded session is dropped before inserting; if insertion fails no session
        // remains and the options are dismissed.
        _pasteSession = null;
        var replacement = InsertPasteConversion(
            previous.Editor,
            previous.Tab,
            previous.Payload,
            conversion,
            mode,
            previous.Start,
            previous.End);
        if (replacement is null)
        {
            DismissPasteOptions(restoreFocus: true);
            return;
        }
        await RemovePasteAssetReferencesAsync(previous.Tab, previous.AssetBlockIds).ConfigureAwait(true);
        ShowPasteOptions(replacement);
    }

    /// <summary>
    /// A session is current while its editor still shows the same tab, is editable, and its start
    /// has not moved past its end.
    /// </summary>
    private bool PasteSessionIsCurrent(PasteSession session) =>
        (session.Editor == PrimaryEditor ? _primaryTab : _secondaryTab) == session.Tab
        && !session.Editor.IsReadOnly
        && session.Start.CompareTo(session.End) <= 0;

}
