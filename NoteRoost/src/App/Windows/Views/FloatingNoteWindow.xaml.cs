/*
 * Hosts a floating note's rich text editor and keeps the window's bounds, editing state and
 * document in step with its view model. Typing, pasting, key handlers and toolbar actions mark the
 * document dirty through QueueEditorSave, and FlushPendingEditorChanges writes it to the view
 * model after a 350 ms idle pause, on focus loss, before undo or redo, on Ctrl+S and on close.
 * List toggles, model-backed deletions, whole-document clears and undo or redo rebuild the
 * FlowDocument from a RichTextDocument while _loadingEditor silences the change handlers, then
 * restore the caret or selection. Placement flows out through CaptureBounds after user moves and
 * back in through ApplyPresentation, which sets _applyingPresentation so the window's own
 * repositioning is not captured again. A shared document session picks which view may edit; this
 * window acquires it on focus, releases it on close and turns read-only while another view holds
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NoteRoost.Services;
using Roost.Core.Models;
using static Roost.Core.Models.ListEditing;
using Roost.Windows.Placement;

namespace NoteRoost.Views;

public partial class FloatingNoteWindow : Window
{
    private bool TryHandleListKey(Key key)
    {
        // CommitListEdit is passed as the callback, so any list edit that ListKeyboardEditing
        // computes from the key and the current modifiers is rebuilt, saved and refocused through
        // the same path as the toolbar list toggles.
        return ListKeyboardEditing.TryHandle(RichEditor, key, Keyboard.Modifiers, CommitListEdit);
    }

    /// <summary>
    /// Replaces the whole editor document with the edited model. If range is given, the blocks from
    /// First through Last end up selected; otherwise the caret goes back to the given block index
    /// and offset. The save is queued with formattingApplied set, because a list change is
    /// structural rather than typed text.
    /// </summary>
    private void CommitListEdit(
        RichTextDocument model,
        Caret caret,
        (int First, int Last)? range)
    {
        // Assigning a new Document raises text and selection events; with this flag set, those
        // handlers skip saving, diagnostics and indicator refreshes until the rebuild is finished.
        _loadingEditor = true;
        try
        {
            RichEditor.Document = RichTextDocumentAdapter.ToFlowDocument(model);
            // A freshly built FlowDocument has none of the proofing setup of the one it replaces,
            // so proofing is applied again; retag is false because only the document changed, not
            // the spellcheck mode.
            ApplyEditorProofing(retag: false);
            // The rebuild creates new checkbox controls, and clicks on them reach nothing until
            // their handlers are attached again.
            WireChecklistCheckboxes();
            // owners maps model block indexes to flow elements. Example: range (1, 3) with four
            // owners selects from the start of owner 1 to the end of owner 3. With three owners,
            // index 3 fails the bounds check and the caret is restored instead.
            var owners = RichTextDocumentAdapter.GetModelBlockOwners(RichEditor.Document);
            if (range is { } ri
                && ri.First >= 0 && ri.Last < owners.Count
                && owners[ri.First] is TextElement firstElement
                && owners[ri.Last] is TextElement lastElement)
            {
                RichEditor.Selection.Select(
                    firstElement.ContentStart,
                    lastElement.ContentEnd);
            }
            else
            {
                ModelBackedSelectionDeletion.TryRestoreCaret(
                    RichEditor,
                    caret.BlockIndex,
                    caret.Offset);
            }
        }
        finally
        {
            // Cleared in finally, so a failed rebuild cannot leave the editor ignoring every later
            // text change.
            _loadingEditor = false;
        }

        // Saving is queued only after the flag is cleared, because SaveEditorDocument and the
        // flush both return early while _loadingEditor is set.
        QueueEditorSave(formattingApplied: true);
        RichEditor.Focus();
        RefreshFormattingIndicators();
    }

    /// <summary>
    /// Switches the blocks covered by the selection to or from the target list kind through the
    /// document model, then hands the edited model to CommitListEdit.
    /// </summary>
    private void ToggleSelectedListKind(RichListKind target)
    {
        var selectionStart = RichTextDocumentAdapter.FindModelBlockIndex(
            RichEditor.Document,
            RichEditor.Selection.Start);
        var selectionEnd = RichTextDocumentAdapter.FindModelBlockIndex(
            RichEditor.Document,
            RichEditor.Selection.End);
        // A negative index means the selection edge could not be mapped to a model block, and
        // nothing is changed.
        if (selectionStart < 0 || selectionEnd < 0)
        {
            return;
        }

        // Start and end are swapped when the mapped order comes out reversed, so ToggleListKind
        // always gets First not greater than Last.
        if (selectionEnd < selectionStart)
        {
            (selectionStart, selectionEnd) = (selectionEnd, selectionStart);
        }

        // A selection inside a single block counts as no selection. Example: text selected within
        // block 3 gives start = end = 3, so hasSelection is false and only the caret at (3,
        // offset) is restored.
        var hasSelection = !RichEditor.Selection.IsEmpty && selectionEnd > selectionStart;
        // The caret offset is taken from the selection start, which is where the caret lands when
        // there is no block range to reselect.
        var offset = RichTextDocumentAdapter.GetModelCaret(
                RichEditor.Document,
                RichEditor.Selection.Start)
            .Offset;
        var model = RichTextDocumentAdapter.FromFlowDocument(RichEditor.Document);
        // The model is rebuilt from the live document, and a mapped end index beyond its block
        // count means the two disagree, so the toggle is skipped rather than editing past the last
        // block.
        if (selectionEnd >= model.Blocks.Count)
        {
            return;
        }

        ListEditing.ToggleListKind(model, selectionStart, selectionEnd, target);
        CommitListEdit(
            model,
            new Caret(selectionStart, offset),
            hasSelection ? (selectionStart, selectionEnd) : null);
    }

    /// <summary>
    /// Pairs with TearDownProofing, which removes the same two subscriptions. The empty ContextMenu
    /// gives OnEditorContextMenuOpening a menu object to fill on each right-click.
    /// </summary>
    private void InitializeProofing()
    {
        ViewModel.PropertyChanged += OnProofingViewModelPropertyChanged;
        RichEditor.ContextMenu = new ContextMenu();
        RichEditor.ContextMenuOpening += OnEditorContextMenuOpening;
    }

    private void TearDownProofing()
    {
        ViewModel.PropertyChanged -= OnProofingViewModelPropertyChanged;
        RichEditor.ContextMenuOpening -= OnEditorContextMenuOpening;
    }

    /// <summary>Applies global proofing, then this Note's own override kill
    /// switch. The resolution is kept as the single gating source for the
    /// context-menu submenu.</summary>
    private void ApplyEditorProofing(bool retag)
    {
        // The result is kept for OnSpellCheckSubmenuOpened, which needs the resolved proofing
        // state when it builds the spellcheck submenu.
        _effectiveProofing = EditorProofing.Apply(RichEditor, ViewModel.SpellcheckMode, retag);
    }

    private EffectiveProofing _effectiveProofing;

    /// <summary>A spellcheck mode change must reach the open editor
    /// immediately, so proofing is re-applied with a re-tag.</summary>
    private void OnProofingViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The view model raises PropertyChanged for every property, and only a spellcheck mode
        // change needs the editor re-proofed.
        if (e.PropertyName != nameof(NoteRoost.ViewModels.GeneralNoteViewModel.SpellcheckMode))
        {
            return;
        }

        // Invoke runs the re-apply on the window's dispatcher and waits for it, so a change raised
        // from another thread still touches the editor only on its own thread.
        Dispatcher.Invoke(() =>
        {
            // The previous value is put back, not false, because the notification can arrive while
            // a load is already running; forcing false would end that load's suppression early.
            var previousLoading = _loadingEditor;
            _loadingEditor = true;
            try
            {
                ApplyEditorProofing(retag: true);
            }
            finally
            {
                _loadingEditor = previousLoading;
            }
        });
    }

    private void OnEditorContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A context menu is built per right-click, as the correction list is
        // document-position-specific and can change with every edit.
        var menu = RichEditor.ContextMenu!;
        // Items from the previous right-click are dropped, so the menu never shows corrections for
        // an old caret position.
        menu.Items.Clear();

        // The lookup uses the caret position, not the mouse position, so suggestions are for the
        // word at the caret when the menu opens.
        var spellingError = RichEditor.GetSpellingError(RichEditor.CaretPosition);
        if (spellingError is not null)
        {
            var addedSuggestion = false;
            // At most five suggestions are offered. Each sends its own text as the
            // CorrectSpellingError parameter, so clicking it replaces the misspelled word with
            // that text.
            foreach (var suggestion in spellingError.Suggestions.Take(5))
            {
                menu.Items.Add(new MenuItem
                {
                    Header = suggestion,
                    FontWeight = FontWeights.Bold,
                    Command = EditingCommands.CorrectSpellingError,
                    CommandParameter = suggestion,
                    CommandTarget = RichEditor,
                });
                addedSuggestion = true;
            }

            // When the error has no suggestions, a disabled entry keeps the section visible so
            // Ignore All stays reachable.
            if (!addedSuggestion)
            {
                menu.Items.Add(new MenuItem { Header = "(no spelling suggestions)", IsEnabled = false });
            }

            menu.Items.Add(new MenuItem
            {
                Header = "Ignore All",
                Command = EditingCommands.IgnoreSpellingError,
                CommandTarget = RichEditor,
            });
            menu.Items.Add(new Separator());
        }

        // These items set no Header, so WPF shows the text of each routed command. CommandTarget
        // ties them to the editor rather than to whatever element holds focus.
        menu.Items.Add(new MenuItem { Command = ApplicationCommands.Cut, CommandTarget = RichEditor });
        menu.Items.Add(new MenuItem { Command = ApplicationCommands.Copy, CommandTarget = RichEditor });
        menu.Items.Add(new MenuItem { Command = ApplicationCommands.Paste, CommandTarget = RichEditor });
        // Page-level settings below the transient text commands.
        menu.Items.Add(new Separator());
        menu.Items.Add(SpellCheckMenu.CreatePlaceholder(OnSpellCheckSubmenuOpened));
    }

    /// <summary>
    /// SubmenuOpened is a routed event that bubbles, so opening a nested submenu also reaches this
    /// handler. The source check keeps the items from being rebuilt each time.
    /// </summary>
    private void OnSpellCheckSubmenuOpened(object sender, RoutedEventArgs e)
    {
        // Populate only when this item itself is the source of the open.
        if (sender is not MenuItem item || ReferenceEquals(e.OriginalSource, item) is false)
        {
            return;
        }

        // The setter writes the chosen mode back to the view model; a SpellcheckMode change
        // notification then reaches OnProofingViewModelPropertyChanged, which re-applies proofing
        // with a re-tag.
        SpellCheckMenu.Populate(item, ViewModel.SpellcheckMode, _effectiveProofing,
            mode => ViewModel.SpellcheckMode = mode);
    }

    /// <summary>
    /// A frozen brush cannot be changed and may be shared between threads, so one static instance
    /// can serve every window.
    /// </summary>
    private static Brush FrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();

        return brush;
    }

    private static readonly Brush StandardHighlightBrush = FrozenBrush(255, 229, 143);

    private readonly ClipboardPastePipeline _clipboardPastePipeline = new();
    /// <summary>
    /// Paragraphs touched since the last flush. The set ignores duplicates, so repeated keystrokes
    /// in one paragraph add it once. FlushPendingEditorChanges re-proofs only these paragraphs,
    /// then empties the set.
    /// </summary>
    private readonly HashSet<Paragraph> _proofingChangedParagraphs = [];

    /// <summary>
    /// Holds bold, italic, decoration, size, background and foreground choices made while the caret
    /// has no selection; OnEditorPreviewTextInput applies them to the next typed text.
    /// </summary>
    private readonly PendingTypingFormat _pendingTypingFormat = new();

    /// <summary>Pop-out-only zoom (Ctrl+wheel). In-memory and per-window; never
    /// persisted or inherited by new windows.</summary>
    private double _popOutZoomPercent = 100;

    /// <summary>
    /// Set as the editor's LayoutTransform, so zoom changes layout size as well as rendering; a
    /// scale of 1 means 100 percent.
    /// </summary>
    private readonly ScaleTransform _popOutZoomTransform = new(1, 1);

    private readonly INotePlacementService _placementService;
    /// <summary>
    /// Stays false until the first render. Until then ApplyPresentation does nothing and move and
    /// size events are not captured as user placement.
    /// </summary>
    private bool _contentRendered;
    private bool _closing;
    /// <summary>
    /// Set while ApplyPresentation moves and sizes the window, so the resulting location and size
    /// events are not read as user moves.
    /// </summary>
    private bool _applyingPresentation;
    private bool _loadingEditor;
    private bool _applyingAutoLinks;
    private bool _refreshingFormattingIndicators;
    private bool _scanLinksAfterTextChange;
    private bool _insertingPendingText;
    private bool _applyingPaste;
    /// <summary>
    /// Set by QueueEditorSave and cleared when a flush saves, or when a model-backed edit has
    /// already pushed the document to the view model.
    /// </summary>
    private bool _editorDocumentDirty;
    /// <summary>
    /// Set after a paste, when the set of changed paragraphs cannot describe what changed, so the
    /// next flush re-tags the whole document.
    /// </summary>
    private bool _proofingFullPass;
    /// <summary>
    /// Collects formattingApplied across queued saves, so one formatting action among many
    /// keystrokes still marks the flushed save as formatted.
    /// </summary>
    private bool _formattingAppliedSinceFlush;
    /// <summary>
    /// Last known empty or non-empty state of the selection, so the selection diagnostic is written
    /// only when that state flips.
    /// </summary>
    private bool _selectionWasNonEmpty;
    /// <summary>
    /// Debounce timer for saving; QueueEditorSave restarts it, so a save runs only after 350 ms
    /// without another change.
    /// </summary>
    private readonly DispatcherTimer _editorIdleTimer;
    private HwndSource? _source;
    private const double ExpandedMinimumHeight = 150;
    /// <summary>
    /// Height of the collapsed header strip. ApplyPresentation sets MinHeight and MaxHeight to it
    /// as well, so a collapsed window cannot be resized vertically.
    /// </summary>
    private const double CollapsedHeight = 34;
    private const double CollapsedMinimumWidth = 140;
    private const double CollapsedDefaultWidth = 220;
    /// <summary>
    /// Width kept for the expanded state. CaptureBounds persists it even while collapsed, so
    /// collapsing never overwrites the saved expanded size.
    /// </summary>
    private double _expandedWidth;
    private double _collapsedWidth;
    /// <summary>
    /// Set during the collapse toggle, so any ApplyPresentation call made while the view model
    /// changes is turned into one queued pass.
    /// </summary>
    private bool _deferPresentationUntilLayout;
    /// <summary>
    /// The queued presentation pass, if any, which lets QueuePresentationAfterBindings see whether
    /// one is still pending.
    /// </summary>
    private DispatcherOperation? _pendingPresentation;

    /// <summary>
    /// Win32 message and return codes used by WindowProc: non-client hit test, caption hit, and the
    /// Close system command.
    /// </summary>
    private const int WmNcHitTest = 0x0084;
    private const int HtCaption = 2;
    private const uint ScClose = 0xF060;

    /// <param name="placement">The concrete bounds restored by the caller's
    /// placement flow. The window neither reinterprets nor corrects this value;
    /// every later move and resize captures the real native bounds.</param>
    public FloatingNoteWindow(
        NoteRoost.ViewModels.GeneralNoteViewModel viewModel,
        RestoredWindowPlacement placement,
        INotePlacementService placementService)
    {
        // The view model is set as DataContext before InitializeComponent, so bindings in the
        // markup resolve against it, and the ViewModel property used below reads it.
        _placementService = placementService;
        DataContext = viewModel;
        // This DispatcherTimer constructor starts the timer at once, so it is stopped right away;
        // otherwise an idle flush would fire 350 ms after construction with nothing queued.
        _editorIdleTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(350),
            DispatcherPriority.Background,
            OnEditorIdle,
            Dispatcher);
        _editorIdleTimer.Stop();

        InitializeComponent();
        RichEditor.LayoutTransform = _popOutZoomTransform;
        // Every subscription made here is removed in OnClosed or TearDownProofing; the theme event
        // and the document session hold a reference to this window until then.
        ThemeResources.ThemeChanged += OnThemeChanged;
        ViewModel.DocumentSession.Changed += OnDocumentSessionChanged;
        InitializeProofing();
        // Paste and copy handlers are attached to the editor through DataObject, so context menu
        // and Shift+Insert pastes also reach OnEditorPasting.
        DataObject.AddPastingHandler(RichEditor, OnEditorPasting);
        DataObject.AddCopyingHandler(RichEditor, OnEditorCopying);
        // The document is loaded before the bounds are set, while _contentRendered is still false,
        // so no placement work runs during the load.
        LoadEditorDocument();
        _expandedWidth = placement.Width;
        // The collapsed width starts from the restored width, clamped to 140 to 220. Example:
        // width 500 gives 220, width 100 gives 140, and width 180 stays 180.
        _collapsedWidth = Math.Clamp(
            placement.Width,
            CollapsedMinimumWidth,
            CollapsedDefaultWidth);
        Left = placement.Left;
        Top = placement.Top;
        Width = placement.Width;
        Height = placement.Height;
        // Loaded usually comes before the first render, so this call returns early unless a
        // deferred pass is pending; OnContentRendered applies presentation again once
        // _contentRendered is true.
        Loaded += (_, _) => ApplyPresentation();
    }

    /// <summary>
    /// While false, OnClosing cancels the close and runs the close sequence; the sequence sets it
    /// to true and calls Close again.
    /// </summary>
    public bool AllowClose { get; set; }

    /// <summary>
    /// A cast rather than a field, so it always reflects the current DataContext; it throws if
    /// DataContext is not a GeneralNoteViewModel.
    /// </summary>
    private NoteRoost.ViewModels.GeneralNoteViewModel ViewModel =>
        (NoteRoost.ViewModels.GeneralNoteViewModel)DataContext;

    private void OnContentRendered(object? sender, EventArgs e)
    {
        _contentRendered = true;
        ApplyPresentation();
    }

    private void LoadEditorDocument()
    {
        _loadingEditor = true;
        try
        {
            // If the view model has no rich document, the note's plain text is converted into one,
            // so the editor always gets a document to display.
            var loaded = ViewModel.LoadEditorDocument();
            RichEditor.Document = RichTextDocumentAdapter.ToFlowDocument(
                loaded.Document ?? RichTextDocumentCodec.FromPlainText(ViewModel.Text));
            ApplyEditorProofing(retag: false);
            // Ownership is worked out before checkboxes are wired, because wiring is skipped when
            // the editor is read-only.
            UpdateEditorOwnership();
            UpdateFormatModeGating();
            if (!RichEditor.IsReadOnly)
            {
                WireChecklistCheckboxes();
            }
        }
        finally
        {
            _loadingEditor = false;
        }

        // Indicators are refreshed after the finally block, because RefreshFormattingIndicators
        // does nothing while _loadingEditor is set.
        if (FormattingIndicatorRefreshPolicy.ShouldRefresh(FormattingRefreshCause.DocumentLoaded))
        {
            RefreshFormattingIndicators();
        }
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        // Moves before the first render, while minimized or maximized, or caused by
        // ApplyPresentation itself are not user placement, so they are ignored.
        if (!_contentRendered || WindowState != WindowState.Normal || _applyingPresentation)
        {
            return;
        }

        // With the position lock on, a drag is undone by restoring the saved placement.
        // BeginInvoke lets the current move finish before the window is put back.
        if (ViewModel.PositionLockActive)
        {
            Dispatcher.BeginInvoke(ApplyPresentation);
            return;
        }

        CaptureBounds();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Same filter as OnLocationChanged; a resize under the position lock is still captured,
        // and the position is then restored from the updated placement.
        if (!_contentRendered || WindowState != WindowState.Normal || _applyingPresentation)
        {
            return;
        }

        CaptureBounds();
        if (ViewModel.PositionLockActive)
        {
            Dispatcher.BeginInvoke(ApplyPresentation);
        }
    }

    /// <summary>
    /// Records the window's current bounds in the view model. Actual sizes are preferred and the
    /// requested sizes are used before layout has produced any.
    /// </summary>
    private void CaptureBounds()
    {
        var currentWidth = ActualWidth > 0 ? ActualWidth : Width;
        var persistedWidth = currentWidth;
        // Collapsed example: the window shows 260 wide, so _collapsedWidth becomes 260 (at least
        // 140), while the persisted width stays _expandedWidth, say 480, and the height comes from
        // the saved placement instead of the 34-pixel strip.
        if (ViewModel.Collapsed)
        {
            _collapsedWidth = Math.Max(CollapsedMinimumWidth, currentWidth);
            persistedWidth = _expandedWidth;
        }
        else
        {
            _expandedWidth = currentWidth;
        }

        var bounds = new WindowBounds(
            Left,
            Top,
            persistedWidth,
            ViewModel.Collapsed
            ? ViewModel.SnapshotPlacement().Height
            : ActualHeight > 0 ? ActualHeight : Height);
        // The monitor lookup uses the rectangle actually on screen, which in the collapsed state
        // differs from the bounds persisted above.
        var monitorName = _placementService.FindMonitorDeviceName(new WindowBounds(
            Left,
            Top,
            currentWidth,
            ActualHeight > 0 ? ActualHeight : Height));
        ViewModel.UpdatePlacement(bounds, monitorName);
    }

    /// <summary>Captures the real native frame at an explicit teardown
    /// boundary.</summary>
    public void CaptureCurrentBounds() => CaptureBounds();

    public void ApplyPresentation()
    {
        // During a collapse toggle the pass is postponed until bindings settle, so bounds are not
        // restored against the half-updated state.
        if (_deferPresentationUntilLayout)
        {
            QueuePresentationAfterBindings();
            return;
        }

        if (!_contentRendered)
        {
            return;
        }

        _applyingPresentation = true;
        try
        {
            // Bounds come from the view model's saved placement and display settings through the
            // placement service, not from the window's current size.
            var restored = _placementService.Restore(
                ViewModel.SnapshotPlacement(),
                ViewModel.SnapshotDisplaySettings());
            Left = restored.Left;
            Top = restored.Top;
            // The expanded width is updated only when expanded; a collapsed window's width is its
            // own collapsed width and must not replace it.
            if (!ViewModel.Collapsed)
            {
                _expandedWidth = restored.Width;
            }
            Width = ViewModel.Collapsed ? _collapsedWidth : restored.Width;
            // Expanded windows get a 150 minimum and no maximum; collapsed windows get a fixed 34
            // height.
            MinHeight = ViewModel.Collapsed ? CollapsedHeight : ExpandedMinimumHeight;
            MaxHeight = ViewModel.Collapsed ? CollapsedHeight : double.PositiveInfinity;
            Height = ViewModel.Collapsed ? CollapsedHeight : restored.Height;
            // The restored bounds, not the collapsed size actually shown, are written back with
            // the restored monitor name, so the saved expanded placement survives collapsing.
            ViewModel.UpdatePlacement(
                new WindowBounds(restored.Left, restored.Top, restored.Width, restored.Height),
                restored.MonitorDeviceName);
        }
        finally
        {
            // Cleared in finally, so a failed restore does not leave every later user move
            // ignored.
            _applyingPresentation = false;
        }
    }

    private void QueuePresentationAfterBindings()
    {
        // Let the bindings settle after the toggle before restoring the
        // bounds; at most one pass is queued at a time.
        if (_pendingPresentation is { Status: DispatcherOperationStatus.Pending })
        {
            return;
        }

        // Render priority runs after pending data-binding work, which has a higher dispatcher
        // priority, so the restore sees the updated Collapsed value. The field is cleared before
        // the pass runs, so that pass can queue a later one.
        _pendingPresentation = Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            () =>
        {
            _pendingPresentation = null;
            ApplyPresentation();
        });
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // The window handle exists only from this point, which is why the message hook and the
        // system menu change are done here rather than in the constructor.
        _source = (HwndSource?)PresentationSource.FromVisual(this);
        _source?.AddHook(WindowProc);

        // The chrome has no system affordances, so remove Close from the
        // system menu before any user input.
        var menu = GetSystemMenu(_source!.Handle, false);
        if (menu != IntPtr.Zero)
        {
            DeleteMenu(menu, ScClose, 0);
        }
    }

    private IntPtr WindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Messages the chrome policy marks for suppression are swallowed with a zero result before
        // any other processing.
        if (FloatingNoteWindowChromePolicy.ShouldSuppressNativeMessage(message, wParam))
        {
            handled = true;
            return IntPtr.Zero;
        }

        // When the header may not drag the window, a caption hit is reported
        // as client area instead.
        if (message != WmNcHitTest
            || FloatingNoteWindowChromePolicy.CanBeginHeaderDrag(ViewModel.PositionLockActive))
        {
            return IntPtr.Zero;
        }

        // The default window procedure computes the normal hit-test result, and only a caption
        // result is rewritten. Other results return with handled still false, so normal processing
        // continues.
        var hitTest = DefWindowProc(hwnd, message, wParam, lParam);
        if (hitTest != HtCaption)
        {
            return hitTest;
        }

        handled = true;
        return new IntPtr(1);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // UpdateTarget makes each bound brush read its source again after a theme switch; the null
        // check skips elements whose property is not bound.
        WindowBorder.GetBindingExpression(Border.BackgroundProperty)?.UpdateTarget();
        HeaderBand.GetBindingExpression(Border.BackgroundProperty)?.UpdateTarget();
        HeaderBand.GetBindingExpression(Border.BorderBrushProperty)?.UpdateTarget();
        ToolbarBand.GetBindingExpression(Border.BackgroundProperty)?.UpdateTarget();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr DefWindowProc(
        IntPtr hwnd,
        int message,
        IntPtr wParam,
        IntPtr lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hwnd, bool revert);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DeleteMenu(IntPtr menu, uint position, uint flags);

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped first, so no idle flush can fire against a closed window once the
        // subscriptions below are gone.
        _editorIdleTimer.Stop();
        ViewModel.DocumentSession.Changed -= OnDocumentSessionChanged;
        TearDownProofing();
        // A held editor lock would otherwise remain acquired in the session
        // after the window is destroyed.
        ViewModel.DocumentSession.Release(this);
        ThemeResources.ThemeChanged -= OnThemeChanged;

        // The hook is removed and the source dropped, so the window procedure is no longer called
        // for this window.
        _source?.RemoveHook(WindowProc);
        _source = null;
        base.OnClosed(e);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Flips the collapsed state, then restores bounds in one queued pass; e.Handled keeps the
    /// click from reaching the header underneath.
    /// </summary>
    private void OnCollapseClicked(object sender, RoutedEventArgs e)
    {
        _deferPresentationUntilLayout = true;
        try
        {
            ViewModel.Collapsed = !ViewModel.Collapsed;
        }
        finally
        {
            _deferPresentationUntilLayout = false;
        }

        // Queued even when nothing was deferred during the toggle, so the collapsed or expanded
        // size is always applied; the pending check allows only one pass.
        QueuePresentationAfterBindings();
        e.Handled = true;
    }

    private void OnRenameMenuClicked(object sender, RoutedEventArgs e)
    {
        BeginTitleRename();
    }

    private void OnOpenInWorkspaceMenuClicked(object sender, RoutedEventArgs e)
    {
        // Open shows the Note in the main window; an unpinned Note's floating
        // window closes, a pinned one stays.
        ViewModel.OpenCommand.Execute(null);
        // Close goes through OnClosing, so an unpinned note still flushes edits and records its
        // bounds before the window goes away.
        if (!ViewModel.IsPinnedToDesktop)
        {
            Close();
        }
    }

    private void BeginTitleRename()
    {
        ViewModel.BeginRename();
        // Focus and select-all are deferred until the dispatcher has processed the rename state
        // change, which the title editor depends on.
        Dispatcher.BeginInvoke(() =>
        {
            TitleEditor.Focus();
            TitleEditor.SelectAll();
        });
    }

    /// <summary>
    /// Enter commits and Escape cancels, and both return focus to the editor. The resulting
    /// lost-focus event commits only if IsRenamingTitle is still true.
    /// </summary>
    private void OnTitleEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ViewModel.CommitRename();
            RichEditor.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            ViewModel.CancelRename();
            RichEditor.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicking away from the title keeps the typed name instead of discarding it.
    /// </summary>
    private void OnTitleEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (ViewModel.IsRenamingTitle)
        {
            ViewModel.CommitRename();
        }
    }

    /// <summary>
    /// Opens the button's own context menu below it on a normal click; buttons without one are
    /// ignored.
    /// </summary>
    private void OnOptionsClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu)
        {
            return;
        }

        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes made by loads, link formatting, pending-format inserts and pastes are
        // skipped; the code that makes them queues its own save where one is needed.
        if (_loadingEditor || _applyingAutoLinks || _insertingPendingText || _applyingPaste)
        {
            return;
        }

        // Added and removed lengths are summed over all changes in the event. Example: a
        // 12,000-character paste gives added = 12,000, which meets the 10,000 threshold and is
        // recorded.
        var added = e.Changes.Sum(change => change.AddedLength);
        var removed = e.Changes.Sum(change => change.RemovedLength);
        if (added >= 10_000 || removed >= 10_000)
        {
            CrashDiagnosticJournal.Record(
                "floating-large-text-change",
                ("noteId", ViewModel.Id),
                ("added", added),
                ("removed", removed),
                ("blockCount", RichEditor.Document.Blocks.Count));
        }

        TrackProofingChanges();
        QueueEditorSave(formattingApplied: false);
    }

    /// <summary>
    /// Marks the paragraphs at both selection edges and the neighbours next to them. Edits at a
    /// boundary, such as Enter splitting or Backspace joining, change those paragraphs too. Null
    /// neighbours at the document edges are skipped.
    /// </summary>
    private void TrackProofingChanges()
    {
        var start = RichEditor.Selection.Start;
        var end = RichEditor.Selection.End;
        var candidates = new[]
        {
            start.Paragraph,
            end.Paragraph,
            start.GetNextInsertionPosition(LogicalDirection.Backward)?.Paragraph,
            end.GetNextInsertionPosition(LogicalDirection.Forward)?.Paragraph,
        };

        foreach (var candidate in candidates)
        {
            if (candidate is not null)
            {
                _proofingChangedParagraphs.Add(candidate);
            }
        }
    }

    private void OnEditorSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingEditor)
        {
            return;
        }

        // Only changes between empty and non-empty are logged, not every caret move.
        var nonEmpty = !RichEditor.Selection.IsEmpty;
        if (nonEmpty != _selectionWasNonEmpty)
        {
            _selectionWasNonEmpty = nonEmpty;
            CrashDiagnosticJournal.Record(
                "floating-selection-state",
                ("noteId", ViewModel.Id),
                ("nonEmpty", nonEmpty),
                ("spansParagraphs", nonEmpty
                    && !ReferenceEquals(
                        RichEditor.Selection.Start.Paragraph,
                        RichEditor.Selection.End.Paragraph)),
                ("blockCount", RichEditor.Document.Blocks.Count));
        }

        if (FormattingIndicatorRefreshPolicy.ShouldRefresh(FormattingRefreshCause.SelectionChanged))
        {
            RefreshFormattingIndicators();
        }
    }

    private void OnEditorGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The session is claimed only by an active note whose rich text is supported. The
        // ownership update runs either way, so a window that cannot claim the session turns
        // read-only.
        if (ViewModel.IsActive && ViewModel.HasUnsupportedRichText is false)
        {
            ViewModel.DocumentSession.Acquire(this);
        }

        UpdateEditorOwnership();
        if (FormattingIndicatorRefreshPolicy.ShouldRefresh(FormattingRefreshCause.SelectionChanged))
        {
            RefreshFormattingIndicators();
        }
    }

    private void OnEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        FlushPendingEditorChanges();
    }

    /// <summary>
    /// async void, so the order matters: list keys, deletion, undo and redo, save, and paste are
    /// each handled and returned before the link-scan marking and the formatting shortcuts further
    /// down.
    /// </summary>
    private async void OnEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TryHandleListKey(e.Key))
        {
            e.Handled = true;
            return;
        }

        // Only a non-empty selection is intercepted; Backspace and Delete at a plain caret fall
        // through to the editor's own handling.
        if (e.Key is Key.Back or Key.Delete)
        {
            CrashDiagnosticJournal.Record(
                "floating-delete-key",
                ("noteId", ViewModel.Id),
                ("key", e.Key.ToString()),
                ("selectionEmpty", RichEditor.Selection.IsEmpty),
                ("wholeDocument", WholeDocumentDeletionSafety.IsWholeDocumentSelected(RichEditor)),
                ("blockCount", RichEditor.Document.Blocks.Count));
            if (RichEditor.Selection.IsEmpty is false)
            {
                // Selections the policy allows are left to WPF's native deletion by returning
                // without setting Handled.
                if (EditorSelectionDeletionPolicy.RequiresModelBackedDeletion(RichEditor) is false)
                {
                    CrashDiagnosticJournal.Record(
                        "floating-selection-delete-native",
                        ("noteId", ViewModel.Id));
                    return;
                }

                // The whole-document clear is tried first, then the range deletion. Handled is set
                // even when both fail, so a blocked deletion is not retried natively.
                if (!TryClearWholeDocument() && !TryDeleteSelectedRange())
                {
                    CrashDiagnosticJournal.Record(
                        "floating-selection-delete-blocked",
                        ("noteId", ViewModel.Id),
                        ("blockCount", RichEditor.Document.Blocks.Count));
                }
                e.Handled = true;
                return;
            }
        }

        // Ctrl+Z and Ctrl+Y are replaced by the document session's model history, so WPF's own
        // undo stack is never used.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0
            && e.Key is Key.Z or Key.Y)
        {
            if (e.Key == Key.Z)
            {
                UndoEditor();
            }
            else
            {
                RedoEditor();
            }
            e.Handled = true;
            return;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.S)
        {
            // Pending edits are flushed before the external save, so the file gets the latest
            // text. The save runs without being awaited.
            FlushPendingEditorChanges();
            if (ViewModel.IsExternalFileBacked)
            {
                _ = ExternalFileSaveWorkflow.SaveAsync(ViewModel, this, new WpfUserPromptService());
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Handled must be set before the await; after the first await the key event has
            // finished routing and the editor would run its own paste.
            e.Handled = true;
            _scanLinksAfterTextChange = true;
            await PasteClipboardAsync().ConfigureAwait(true);
            return;
        }

        // Word-ending keys mark the next flush to look for automatic links; the key itself is left
        // to the editor.
        if (e.Key is Key.Space or Key.Enter or Key.Tab or Key.OemPeriod or Key.OemComma)
        {
            _scanLinksAfterTextChange = true;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        var action = e.Key switch
        {
            Key.B => "Bold",
            Key.I => "Italic",
            Key.U => "Underline",
            _ => null,
        };

        if (action is null)
        {
            return;
        }

        ApplyFormattingAction(action);
        e.Handled = true;
    }

    /// <summary>
    /// Flushing first records any typed but unsaved text as a history step, so undo reverts to the
    /// state before it instead of losing it.
    /// </summary>
    private bool UndoEditor()
    {
        FlushPendingEditorChanges();
        return TryApplyModelHistory(undo: true);
    }

    private bool RedoEditor()
    {
        FlushPendingEditorChanges();
        return TryApplyModelHistory(undo: false);
    }

    /// <summary>
    /// Replaces a fully selected document with an empty model document and records that as one
    /// history step. Returns false when the whole document is not selected or the replacement
    /// fails, so the caller can try a range deletion.
    /// </summary>
    private bool TryClearWholeDocument()
    {
        if (WholeDocumentDeletionSafety.IsWholeDocumentSelected(RichEditor) is false)
        {
            return false;
        }

        var before = RichTextDocumentAdapter.FromFlowDocument(RichEditor.Document);
        var after = RichTextDocumentCodec.FromPlainText(string.Empty);
        CrashDiagnosticJournal.Record(
            "floating-whole-document-delete-start",
            ("noteId", ViewModel.Id),
            ("blockCount", RichEditor.Document.Blocks.Count));

        _loadingEditor = true;
        try
        {
            if (WholeDocumentDeletionSafety.TryReplaceWithEmptyDocument(RichEditor, after) is false)
            {
                return false;
            }
        }
        finally
        {
            _loadingEditor = false;
        }

        // Pending dirty, formatting and link flags are cleared because the update below already
        // carries the new document.
        _editorDocumentDirty = false;
        _formattingAppliedSinceFlush = false;
        _scanLinksAfterTextChange = false;
        // The clear is recorded as a single edit with the caret at block 0, offset 0 before and
        // after; the update below then uses Preserve so history is not recorded a second time.
        ViewModel.DocumentSession.RecordTextEdit(
            ViewModel.Id,
            before,
            after,
            0,
            0,
            0,
            0);
        ViewModel.UpdateEditorDocument(
            after,
            formattingApplied: true,
            source: this,
            historyUpdate: NoteTextHistoryUpdate.Preserve);
        CrashDiagnosticJournal.Record(
            "floating-whole-document-delete-complete",
            ("noteId", ViewModel.Id));
        RefreshFormattingIndicators();
        RichEditor.Focus();
        return true;
    }

    /// <summary>
    /// Deletes the selection by editing the model and rebuilding the document. Returns false,
    /// leaving the editor untouched, when no model result can be created.
    /// </summary>
    private bool TryDeleteSelectedRange()
    {
        CrashDiagnosticJournal.Record(
            "floating-selection-delete-start",
            ("noteId", ViewModel.Id),
            ("blockCount", RichEditor.Document.Blocks.Count));
        // before is captured before the rebuild, so the history step holds the document with the
        // selection still present.
        var before = RichTextDocumentAdapter.FromFlowDocument(RichEditor.Document);
        ModelBackedSelectionDeletion.Result? result;
        _loadingEditor = true;
        try
        {
            if (!ModelBackedSelectionDeletion.TryCreate(RichEditor, out result) || result is null)
            {
                return false;
            }

            // Every exit from the try block without a usable result returns false, so from here on
            // result is non-null for the code below the finally.
            RichEditor.Document = RichTextDocumentAdapter.ToFlowDocument(result.Document);
            ApplyEditorProofing(retag: false);
            WireChecklistCheckboxes();
            ModelBackedSelectionDeletion.TryRestoreCaret(
                RichEditor,
                result.CaretBlockIndex,
                result.CaretCharacterOffset);
        }
        finally
        {
            _loadingEditor = false;
        }

        // The rebuild leaves a plain caret, so the stored selection state is reset without logging
        // a transition.
        _selectionWasNonEmpty = false;
        _editorDocumentDirty = false;
        _formattingAppliedSinceFlush = false;
        _scanLinksAfterTextChange = false;
        // Before and after carets are both the restored caret position, so undoing the step puts
        // the caret where the deletion left it.
        ViewModel.DocumentSession.RecordTextEdit(
            ViewModel.Id,
            before,
            result.Document,
            result.CaretBlockIndex,
            result.CaretCharacterOffset,
            result.CaretBlockIndex,
            result.CaretCharacterOffset);
        ViewModel.UpdateEditorDocument(
            result.Document,
            formattingApplied: true,
            source: this,
            historyUpdate: NoteTextHistoryUpdate.Preserve);
        CrashDiagnosticJournal.Record(
            "floating-selection-delete-complete",
            ("noteId", ViewModel.Id),
            ("blockCount", result.Document.Blocks.Count));
        RichEditor.Focus();
        RefreshFormattingIndicators();
        return true;
    }

    /// <summary>
    /// Asks the session for the undo or redo result against the current document, passing whether
    /// the editor is writable. It rebuilds the editor from that result, and history is left alone
    /// because the session made the step itself.
    /// </summary>
    private bool TryApplyModelHistory(bool undo)
    {
        var current = RichTextDocumentAdapter.FromFlowDocument(RichEditor.Document);
        if (!(undo
            ? ViewModel.DocumentSession.TryUndo(
                ViewModel.Id,
                current,
                out var result,
                !RichEditor.IsReadOnly)
            : ViewModel.DocumentSession.TryRedo(
                ViewModel.Id,
                current,
                out result,
                !RichEditor.IsReadOnly))
            || result is null)
        {
            return false;
        }

        _loadingEditor = true;
        try
        {
            RichEditor.Document = RichTextDocumentAdapter.ToFlowDocument(result.Document);
            ApplyEditorProofing(retag: false);
            WireChecklistCheckboxes();
            ModelBackedSelectionDeletion.TryRestoreCaret(
                RichEditor,
                result.CaretBlockIndex,
                result.CaretCharacterOffset);
        }
        finally
        {
            _loadingEditor = false;
        }

        // Pending flags are reset so the next flush does not save the just-restored document again
        // as a new edit.
        _selectionWasNonEmpty = false;
        _editorDocumentDirty = false;
        _formattingAppliedSinceFlush = false;
        _scanLinksAfterTextChange = false;
        ViewModel.UpdateEditorDocument(
            result.Document,
            formattingApplied: true,
            source: this,
            historyUpdate: NoteTextHistoryUpdate.Preserve);
        RichEditor.Focus();
        RefreshFormattingIndicators();
        return true;
    }

    private void OnEditorPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The pending format applies only to typing at a plain caret with supported rich text;
        // otherwise WPF inserts the text itself.
        if (_pendingTypingFormat.HasAny is false
            || RichEditor.Selection.IsEmpty is false
            || ViewModel.HasUnsupportedRichText
            || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // The guard keeps OnEditorTextChanged from queueing a plain save for this insert; a
        // formatted save is queued below instead.
        _insertingPendingText = true;
        try
        {
            _pendingTypingFormat.Insert(RichEditor.Selection, e.Text);
        }
        finally
        {
            _insertingPendingText = false;
        }

        QueueEditorSave(formattingApplied: true);
        // Handled stops WPF from inserting the same text a second time.
        e.Handled = true;
    }

    private void OnFormatTrayToggleClicked(object sender, RoutedEventArgs e)
    {
        var showTools = FormatTrayToggleButton.IsChecked == true;
        FormatToolsPanel.Visibility = showTools ? Visibility.Visible : Visibility.Collapsed;
        ToolbarBand.BorderThickness = showTools
            ? new Thickness(0, 1, 0, 0)
            : new Thickness(0);
    }

    private void OnFormatButtonClicked(object sender, RoutedEventArgs e)
    {
        if (sender is ButtonBase { Tag: string action })
        {
            ApplyFormattingAction(action);
        }
    }

    /// <summary>
    /// Applies a named formatting or list action. Unknown actions return before any save is queued,
    /// and actions the note format does not allow return without change.
    /// </summary>
    private void ApplyFormattingAction(string action)
    {
        if (ViewModel.HasUnsupportedRichText)
        {
            return;
        }

        var mode = ViewModel.NoteFormat;
        if (NoteFormatCapabilityPolicy.FormattingAllowed(mode) is false)
        {
            return;
        }
        if (action == "Underline"
            && NoteFormatCapabilityPolicy.UnderlineAllowed(mode) is false)
        {
            return;
        }

        var selectionWasEmpty = RichEditor.Selection.IsEmpty;
        var beforeState = FormattingIndicatorPolicy.Read(RichEditor.Selection);
        // At a plain caret the pending choice is toggled, taking the first known value of pending,
        // current formatting, then false. Example: caret in bold text with no pending Bold gives
        // false; a second click gives true.
        if (selectionWasEmpty)
        {
            if (action == "Bold")
            {
                _pendingTypingFormat.Bold = !(_pendingTypingFormat.Bold ?? beforeState.Bold ?? false);
            }

            if (action == "Italic")
            {
                _pendingTypingFormat.Italic = !(_pendingTypingFormat.Italic ?? beforeState.Italic ?? false);
            }

            if (action == "Underline")
            {
                _pendingTypingFormat.Underline = !(_pendingTypingFormat.Underline ?? beforeState.Underline ?? false);
            }

            if (action == "Strikethrough")
            {
                _pendingTypingFormat.Strikethrough =
                    !(_pendingTypingFormat.Strikethrough ?? beforeState.Strikethrough ?? false);
            }
        }

        // Focus goes back to the editor before the commands run, because the editing commands act
        // on the editor's selection.
        RichEditor.Focus();
        var handled = true;
        switch (action)
        {
            case "Bold":
                EditingCommands.ToggleBold.Execute(null, RichEditor);
                break;
            case "Italic":
                EditingCommands.ToggleItalic.Execute(null, RichEditor);
                break;
            case "Underline":
                // Underline and strikethrough use ToggleDecoration with the state read before the
                // change, so one decoration is set while the other is kept.
                ToggleDecoration(TextDecorationLocation.Underline, beforeState.Underline ?? false);
                break;
            case "Strikethrough":
                ToggleDecoration(TextDecorationLocation.Strikethrough, beforeState.Strikethrough ?? false);
                break;
            case "Bullets":
                // Toggle the selected blocks between plain text and a bullet
                // list independently.
                ToggleSelectedListKind(RichListKind.Bulleted);
                break;
            case "Checklist":
                ToggleSelectedListKind(RichListKind.Checklist);
                break;
            default:
                handled = false;
                break;
        }

        if (!handled)
        {
            return;
        }

        QueueEditorSave(formattingApplied: true);
        if (FormattingIndicatorRefreshPolicy.ShouldRefresh(FormattingRefreshCause.FormattingApplied))
        {
            RefreshFormattingIndicators();
        }
    }

    /// <summary>
    /// At a plain caret the pending size is the current value; otherwise the selection's size is
    /// read, which WPF reports as DependencyProperty.UnsetValue when the range mixes sizes.
    /// </summary>
    private void OnCycleFontSizeClicked(object sender, RoutedEventArgs e)
    {
        object? value;
        if (RichEditor.Selection.IsEmpty && _pendingTypingFormat.FontSize is not null)
        {
            value = _pendingTypingFormat.FontSize.Value;
        }
        else
        {
            value = RichEditor.Selection.GetPropertyValue(TextElement.FontSizeProperty);
        }
        ApplyFontSize(NoteFontSizeCycle.Next(value));
    }

    private void OnEditorPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        // Each wheel notch moves zoom by 10 percent, clamped to 50 to 200. Example: 100 up three
        // notches gives 130 and scale 1.3; at 200 a further notch up stays 200. Handled stops the
        // editor from scrolling.
        _popOutZoomPercent = Math.Clamp(
            _popOutZoomPercent + (e.Delta > 0 ? 10 : -10), 50, 200);
        var scale = _popOutZoomPercent / 100.0;
        _popOutZoomTransform.ScaleX = scale;
        _popOutZoomTransform.ScaleY = scale;
        e.Handled = true;
    }

    private void ApplyFontSize(double size)
    {
        // Sizes outside 6 to 96 inclusive are ignored. Example: 5 or 100 leaves the text
        // unchanged.
        if (ViewModel.HasUnsupportedRichText || size is < 6 or > 96)
        {
            return;
        }

        // A plain caret also records the size as pending, so the next typed text uses it even if
        // the editor's own formatting is reset first.
        if (RichEditor.Selection.IsEmpty)
        {
            _pendingTypingFormat.FontSize = size;
        }

        RichEditor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        QueueEditorSave(formattingApplied: true);
        RichEditor.Focus();
        RefreshFormattingIndicators();
    }

    private void OnHighlightToggleClicked(object sender, RoutedEventArgs e)
    {
        if (ViewModel.HasUnsupportedRichText)
        {
            return;
        }

        var emptySelection = RichEditor.Selection.IsEmpty;
        var state = FormattingIndicatorPolicy.Read(RichEditor.Selection);
        // Whether highlight is on comes from the pending background at a plain caret, otherwise
        // from the selection. Example: a yellow selection gives enabled true, so the transparent
        // brush is applied, which removes the highlight.
        var enabled = emptySelection && _pendingTypingFormat.Background is not null
            ? IsVisibleHighlight(_pendingTypingFormat.Background)
            : state.Highlight == true;
        var brush = enabled ? Brushes.Transparent : StandardHighlightBrush;

        if (emptySelection)
        {
            _pendingTypingFormat.Background = brush;
        }

        RichEditor.Selection.ApplyPropertyValue(TextElement.BackgroundProperty, brush);
        // The foreground changes with the highlight, so highlighted text stays readable on the
        // yellow background.
        ApplyHighlightForeground(enabled is false);
        QueueEditorSave(formattingApplied: true);
        RichEditor.Focus();
        RefreshFormattingIndicators();
    }

    private void ApplyHighlightForeground(bool highlighted)
    {
        // Highlighted text is black on the standard yellow; removing the
        // highlight returns it to the automatic foreground.
        Brush foreground = highlighted ? Brushes.Black : RichEditor.Foreground;
        var selection = RichEditor.Selection;
        selection.ApplyPropertyValue(TextElement.ForegroundProperty, foreground);

        // At a plain caret the choice is kept as pending and the parent element is marked; a
        // selection marks each run that overlaps it.
        if (selection.IsEmpty)
        {
            _pendingTypingFormat.Foreground = foreground;
            _pendingTypingFormat.AutomaticForeground = highlighted is false;
            if (selection.Start.Parent is DependencyObject parent)
            {
                StructuredBlockProperties.SetAutomaticForeground(
                    parent,
                    highlighted is false);
            }
        }
        else
        {
            foreach (var run in EnumerateRuns(RichEditor.Document))
            {
                // Runs that only touch the selection at an edge share no characters with it, so
                // they are skipped.
                if (run.ContentEnd.CompareTo(selection.Start) <= 0
                    || run.ContentStart.CompareTo(selection.End) >= 0)
                {
                    continue;
                }

                StructuredBlockProperties.SetAutomaticForeground(
                    run,
                    highlighted is false);
            }
        }
    }

    private static IEnumerable<Run> EnumerateRuns(DependencyObject parent)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent))
        {
            if (child is Run run)
            {
                yield return run;
                continue;
            }

            if (child is DependencyObject childObject)
            {
                foreach (var nested in EnumerateRuns(childObject))
                {
                    yield return nested;
                }
            }
        }
    }

    private static bool IsVisibleHighlight(Brush brush)
    {
        // A brush counts as visible unless its opacity is zero or it is a solid colour with zero
        // alpha; Brushes.Transparent therefore counts as no highlight.
        return brush.Opacity > 0 && brush is not SolidColorBrush { Color.A: 0 };
    }

    private bool ApplyAutomaticLinks()
    {
        return NoteAutoLinkFormatter.Apply(RichEditor.Document);
    }

    /// <summary>
    /// Returns whether links were applied. The flag blocks re-entry and makes OnEditorTextChanged
    /// ignore the text changes made by the formatter.
    /// </summary>
    private bool ApplyAutomaticLinksSafely()
    {
        if (_loadingEditor || _applyingAutoLinks || ViewModel.HasUnsupportedRichText)
        {
            return false;
        }

        _applyingAutoLinks = true;
        try
        {
            return ApplyAutomaticLinks();
        }
        finally
        {
            _applyingAutoLinks = false;
        }
    }

    private void OnEditorPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        // snapToText maps clicks near text to the nearest position, so a click just beside a link
        // still finds it.
        var position = RichEditor.GetPositionFromPoint(e.GetPosition(RichEditor), snapToText: true);
        var hyperlink = FindHyperlink(position?.Parent);
        var target = hyperlink?.NavigateUri;
        // Only http and https links are opened; other schemes and clicks outside links fall
        // through to normal editor handling.
        if (target is null || target.Scheme is not ("http" or "https"))
        {
            return;
        }

        // If the shell cannot open the address, the click is left unhandled and acts as a normal
        // click.
        try
        {
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return;
        }
        catch (InvalidOperationException)
        {
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Walks up through content parents until a Hyperlink is found. The walk stops at the first
    /// parent that is not a FrameworkContentElement, such as the editor control.
    /// </summary>
    private static Hyperlink? FindHyperlink(DependencyObject? current)
    {
        while (current is not null)
        {
            if (current is Hyperlink hyperlink)
            {
                return hyperlink;
            }

            current = current switch
            {
                FrameworkContentElement content => content.Parent,
                _ => null,
            };
        }

        return null;
    }

    private void RefreshFormattingIndicators()
    {
        // The flag stops re-entry while toggle states are being set; during loads the refresh
        // waits until loading is finished.
        if (_loadingEditor || _refreshingFormattingIndicators || RichEditor.Document is null)
        {
            return;
        }

        _refreshingFormattingIndicators = true;
        try
        {
            UpdateFormatModeGating();
            // A selection spanning paragraphs is probed only at its start, so the toggles show the
            // formatting where the selection begins.
            var formattingProbe = RichEditor.Selection.IsEmpty
                || ReferenceEquals(RichEditor.Selection.Start.Paragraph, RichEditor.Selection.End.Paragraph)
                    ? RichEditor.Selection
                    : new TextRange(RichEditor.Selection.Start, RichEditor.Selection.Start);
            var state = FormattingIndicatorPolicy.Read(formattingProbe);
            formattingProbe.GetPropertyValue(TextElement.FontSizeProperty);
            // At a plain caret, pending choices override what the text reports, so a toggle
            // clicked before typing shows its new state.
            if (RichEditor.Selection.IsEmpty)
            {
                state = state with
                {
                    Bold = _pendingTypingFormat.Bold ?? state.Bold,
                    Italic = _pendingTypingFormat.Italic ?? state.Italic,
                    Underline = _pendingTypingFormat.Underline ?? state.Underline,
                    Strikethrough = _pendingTypingFormat.Strikethrough ?? state.Strikethrough,
                    Highlight = _pendingTypingFormat.Background is { } background
                        ? IsVisibleHighlight(background)
                        : state.Highlight,
                };
                if (_pendingTypingFormat.FontSize is not null)
                {
                    _ = _pendingTypingFormat.FontSize.Value;
                }
            }

            SetFormattingToggleStates(state);
        }
        finally
        {
            _refreshingFormattingIndicators = false;
        }
    }

    /// <summary>
    /// Nullable values pass straight through, so a null state leaves the toggle in its
    /// indeterminate state.
    /// </summary>
    private void SetFormattingToggleStates(FormattingIndicatorSnapshot state)
    {
        FormatBoldButton.IsChecked = state.Bold;
        FormatItalicButton.IsChecked = state.Italic;
        FormatUnderlineButton.IsChecked = state.Underline;
        FormatStrikethroughButton.IsChecked = state.Strikethrough;
        FormatBulletsButton.IsChecked = state.Bullets;
        FormatChecklistButton.IsChecked = state.Checklist;
        FormatHighlightButton.IsChecked = state.Highlight;
    }

    /// <summary>
    /// Underline needs both the general formatting permission and its own; the other buttons depend
    /// only on the general one.
    /// </summary>
    private void UpdateFormatModeGating()
    {
        var mode = ViewModel.NoteFormat;
        var formatting = NoteFormatCapabilityPolicy.FormattingAllowed(mode);
        var underline = NoteFormatCapabilityPolicy.UnderlineAllowed(mode);
        FormatBoldButton.IsEnabled = formatting;
        FormatItalicButton.IsEnabled = formatting;
        FormatStrikethroughButton.IsEnabled = formatting;
        FormatBulletsButton.IsEnabled = formatting;
        FormatChecklistButton.IsEnabled = formatting;
        FormatHighlightButton.IsEnabled = formatting;
        FormatUnderlineButton.IsEnabled = formatting && underline;
    }

    /// <summary>
    /// Converts the live document to the model and records it as a history step; skipped during
    /// loads and for unsupported rich text.
    /// </summary>
    private void SaveEditorDocument(bool formattingApplied)
    {
        if (_loadingEditor || ViewModel.HasUnsupportedRichText)
        {
            return;
        }

        var document = RichTextDocumentAdapter.FromFlowDocument(RichEditor.Document);
        ViewModel.UpdateEditorDocument(
            document,
            formattingApplied,
            source: this,
            historyUpdate: NoteTextHistoryUpdate.Record);
    }

    private void OnDocumentSessionChanged(object? sender, NoteDocumentSessionChangedEventArgs e)
    {
        // Handling is posted to the window's dispatcher. A content change raised by this window is
        // skipped, because reloading its own save would reset the caret.
        Dispatcher.BeginInvoke(() =>
        {
            if (e.Kind == NoteDocumentSessionChangeKind.ContentChanged && ReferenceEquals(e.Source, this) is false)
            {
                LoadEditorDocument();
            }
            else if (e.Kind == NoteDocumentSessionChangeKind.OwnerChanged)
            {
                UpdateEditorOwnership();
            }
        });
    }

    private void UpdateEditorOwnership()
    {
        var owner = ViewModel.DocumentSession.Owner;
        // Read-only whenever rich text is unsupported, the note is inactive, or another view owns
        // the session. Example: no owner and an active note leave the editor writable.
        RichEditor.IsReadOnly = ViewModel.HasUnsupportedRichText
            || ViewModel.IsActive is false
            || (owner is not null && ReferenceEquals(owner, this) is false);
        // The tooltip appears only when another view holds the session, not for the other
        // read-only causes.
        RichEditor.ToolTip = RichEditor.IsReadOnly && owner is not null && ReferenceEquals(owner, this) is false
            ? "This Note is currently being edited in another view."
            : null;
    }

    /// <summary>
    /// Turns one decoration on or off over the selection, or for upcoming typing at a plain caret,
    /// while keeping any other decorations already present.
    /// </summary>
    private void ToggleDecoration(TextDecorationLocation location, bool currentlyActive)
    {
        var enable = currentlyActive is false;
        if (RichEditor.Selection.IsEmpty)
        {
            // The temporary Run only carries the current decorations through ApplyTextDecorations;
            // it is never placed in the document. A null argument leaves that location as it is.
            var typingRun = new Run();
            var effectiveDecorations = RichEditor.Selection.GetPropertyValue(Inline.TextDecorationsProperty)
                as TextDecorationCollection;
            if (effectiveDecorations is not null)
            {
                typingRun.TextDecorations = effectiveDecorations;
            }
            PendingTypingFormat.ApplyTextDecorations(
                typingRun,
                location == TextDecorationLocation.Underline ? enable : null,
                location == TextDecorationLocation.Strikethrough ? enable : null);
            RichEditor.Selection.ApplyPropertyValue(
                Inline.TextDecorationsProperty,
                typingRun.TextDecorations ?? new TextDecorationCollection());
            return;
        }

        var selectionStart = RichEditor.Selection.Start;
        var selectionEnd = RichEditor.Selection.End;
        // ToList runs every range and decoration before anything is applied, because applying
        // properties splits runs and would disturb the enumeration. Each range is clipped to the
        // selection, so partly selected runs change only inside it.
        var runs = EnumerateRuns(RichEditor.Document)
            .Where(run =>
                run.ContentEnd.CompareTo(selectionStart) > 0
                && run.ContentStart.CompareTo(selectionEnd) < 0)
            .Select(run =>
            {
                var decorated = new Run();
                if (run.TextDecorations is not null)
                {
                    decorated.TextDecorations = run.TextDecorations;
                }
                PendingTypingFormat.ApplyTextDecorations(
                    decorated,
                    location == TextDecorationLocation.Underline ? enable : null,
                    location == TextDecorationLocation.Strikethrough ? enable : null);
                var range = new TextRange(
                    run.ContentStart.CompareTo(selectionStart) < 0 ? selectionStart : run.ContentStart,
                    run.ContentEnd.CompareTo(selectionEnd) > 0 ? selectionEnd : run.ContentEnd);
                return (Range: range, Decorations: decorated.TextDecorations ?? new TextDecorationCollection());
            })
            .ToList();
        foreach (var (range, decorations) in runs)
        {
            range.ApplyPropertyValue(Inline.TextDecorationsProperty, decorations);
        }
    }

    private void OnEditorPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Plain text is read only when the Unicode text format is present; bitmap-only data has no
        // text to convert.
        var hasText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText);
        var text = hasText
            ? e.SourceDataObject.GetData(DataFormats.UnicodeText) as string
            : null;
        CrashDiagnosticJournal.Record(
            "floating-paste",
            ("noteId", ViewModel.Id),
            ("textLength", text?.Length ?? 0),
            ("hasRtf", e.SourceDataObject.GetDataPresent(DataFormats.Rtf)),
            ("hasHtml", e.SourceDataObject.GetDataPresent(DataFormats.Html)),
            ("blockCountBefore", RichEditor.Document.Blocks.Count));

        // Bitmap-only data has no text to convert; leave that on WPF's native
        // image-paste path rather than swallowing it.
        if (!hasText)
        {
            return;
        }

        // Text pastes (context menu, Shift+Insert) take the same pipeline as Ctrl+V;
        // it continues a checklist first when the caret is on an empty checklist row.
        e.CancelCommand();
        _scanLinksAfterTextChange = true;
        _ = PasteDataObjectAsync(e.SourceDataObject);
    }

    private void OnEditorCopying(object sender, DataObjectCopyingEventArgs e)
    {
        if (sender is RichTextBox editor)
        {
            RichTextDocumentAdapter.WriteNativeClipboardEnvelope(
                editor,
                e.DataObject,
                _ => null);
        }
    }

    /// <summary>
    /// Handles pasting multi-line text onto an empty checklist row by turning each line into its
    /// own checklist row. Returns false, leaving the paste to the pipeline, for single-line text or
    /// a row that already has text.
    /// </summary>
    private bool TryContinueChecklistPaste(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOfAny(['\r', '\n']) < 0)
        {
            return false;
        }

        var paragraph = RichEditor.Selection.Start.Paragraph;
        if (paragraph is null
            || ChecklistDocumentProperties.GetIsChecklist(paragraph) is false
            || new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.TrimEnd('\r', '\n').Length > 0)
        {
            return false;
        }

        // All line endings become LF before splitting. Example: "a\r\nb\rc" gives a, b, c: a fills
        // the current row, and b and c become new checklist rows after it. Text ending in a
        // newline adds one empty row.
        var segments = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        paragraph.Inlines.Add(new Run(segments[0]));
        var current = paragraph;
        for (var index = 1; index < segments.Length; index++)
        {
            var block = new RichTextBlock
            {
                ListKind = RichListKind.Checklist,
                Runs = [new RichTextRun { Text = segments[index] }],
            };
            var next = RichTextDocumentAdapter.ToFlowParagraph(block);
            RichEditor.Document.Blocks.InsertAfter(current, next);
            // Each new row's checkbox is wired as it is inserted, since these rows are added
            // outside a full document rebuild.
            WireChecklistCheckbox(next);
            current = next;
        }

        // The caret ends after the last pasted line.
        RichEditor.Selection.Select(current.ContentEnd, current.ContentEnd);
        QueueEditorSave(formattingApplied: true);
        RefreshFormattingIndicators();
        return true;
    }

    private Task PasteClipboardAsync()
    {
        IDataObject? source;
        try
        {
            // Clipboard access fails when another process holds the clipboard, and the paste is
            // then dropped silently.
            source = Clipboard.GetDataObject();
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException
            or System.Runtime.InteropServices.ExternalException
            or InvalidOperationException)
        {
            // Another process owns the clipboard.
            return Task.CompletedTask;
        }

        return source is null ? Task.CompletedTask : PasteDataObjectAsync(source);
    }

    /// <summary>Pastes through the clipboard pipeline rather than WPF's raw
    /// markup-inserting paste.</summary>
    private Task PasteDataObjectAsync(IDataObject source)
    {
        // Read-only editors ignore pastes. The method finishes synchronously and returns a
        // completed task in every case.
        if (RichEditor.IsReadOnly)
        {
            return Task.CompletedTask;
        }

        var checklistText = source.GetDataPresent(DataFormats.UnicodeText)
            ? source.GetData(DataFormats.UnicodeText) as string
            : null;
        if (TryContinueChecklistPaste(checklistText))
        {
            return Task.CompletedTask;
        }

        // Capture the replacement range before inserting; the insertion moves
        // the selection.
        var replaceStart = RichEditor.Selection.Start.GetPositionAtOffset(0, LogicalDirection.Forward) ?? RichEditor.Selection.Start;
        var replaceEnd = RichEditor.Selection.End.GetPositionAtOffset(0, LogicalDirection.Backward) ?? RichEditor.Selection.End;

        Roost.Core.Models.RichTextDocument fragment;
        // Plain-text notes take Unicode text, then the older text format, and an empty string when
        // neither exists. Other formats convert the full clipboard payload, keeping source
        // formatting and reading Markdown when the note is Markdown.
        if (ViewModel.NoteFormat == NoteFormatMode.PlainText)
        {
            var text = checklistText ?? (source.GetDataPresent(DataFormats.Text)
                ? source.GetData(DataFormats.Text) as string
                : null);
            fragment = RichTextDocumentCodec.FromPlainText(text ?? string.Empty);
        }
        else
        {
            var payload =
                NoteRoost.Services.ClipboardPayload.Capture(source);
            fragment = _clipboardPastePipeline.Convert(
                payload,
                NoteRoost.Services.PasteMode.KeepSourceFormatting,
                ViewModel.NoteFormat == NoteFormatMode.Markdown).Document;
        }
        // The guard keeps OnEditorTextChanged from queueing a plain save mid-insert; a formatted
        // save is queued after the insert.
        _applyingPaste = true;
        try
        {
            var (flow, inserted) = RichTextDocumentAdapter.InsertDocumentFragment(
                RichEditor,
                fragment,
                resolveAssetPath: null,
                workspaceEditing: false,
                start: replaceStart,
                replacedEnd: replaceEnd);
            RichTextDocumentAdapter.RestoreOriginalBlockMetadata(
                flow,
                RichEditor.Document,
                inserted);
            RichTextDocumentAdapter.FinalizeInsertedSelection(RichEditor, inserted);
        }
        finally
        {
            _applyingPaste = false;
        }

        // A paste can touch many paragraphs, so the next flush re-proofs the whole document
        // instead of the tracked set.
        _proofingFullPass = true;
        WireChecklistCheckboxes();
        QueueEditorSave(formattingApplied: true);
        RefreshFormattingIndicators();
        return Task.CompletedTask;
    }

    private void WireChecklistCheckboxes()
    {
        foreach (var paragraph in EnumerateParagraphs(RichEditor.Document)
            .Where(ChecklistDocumentProperties.GetIsChecklist))
        {
            WireChecklistCheckbox(paragraph);
        }
    }

    private void WireChecklistCheckbox(Paragraph paragraph)
    {
        foreach (var container in paragraph.Inlines.OfType<InlineUIContainer>())
        {
            if (container.Child is not CheckBox checkBox)
            {
                continue;
            }

            // Tag links the checkbox back to its paragraph, so the click handler knows where to
            // store the checked state.
            checkBox.Tag = paragraph;
            // Removing before adding leaves exactly one subscription, however often a paragraph is
            // wired again.
            checkBox.Click -= OnChecklistCheckboxClicked;
            checkBox.Click += OnChecklistCheckboxClicked;
        }
    }

    private void OnChecklistCheckboxClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || checkBox.Tag is not Paragraph paragraph)
        {
            return;
        }

        var isChecked = checkBox.IsChecked == true;
        // The state is stored on the paragraph, where the model conversion in the queued save can
        // read it.
        ChecklistDocumentProperties.SetIsChecked(paragraph, isChecked);
        checkBox.ToolTip = isChecked ? "Mark incomplete" : "Mark complete";
        QueueEditorSave(formattingApplied: true);
    }

    /// <summary>
    /// Yields top-level paragraphs and paragraphs sitting directly in items of top-level lists;
    /// other block types and deeper nesting are not visited.
    /// </summary>
    private static IEnumerable<Paragraph> EnumerateParagraphs(FlowDocument document)
    {
        foreach (var block in document.Blocks)
        {
            if (block is Paragraph paragraph)
            {
                yield return paragraph;
                continue;
            }

            if (block is List list)
            {
                foreach (var item in list.ListItems)
                {
                    foreach (var nested in item.Blocks.OfType<Paragraph>())
                    {
                        yield return nested;
                    }
                }
            }
        }
    }

    private static IEnumerable<Run> EnumerateRuns(FlowDocument document)
    {
        return EnumerateParagraphs(document).SelectMany(paragraph => EnumerateRuns(paragraph.Inlines));
    }

    /// <summary>
    /// Spans are searched recursively, so runs inside hyperlinks and bold or italic spans are
    /// found; non-span inlines such as checkbox containers are skipped.
    /// </summary>
    private static IEnumerable<Run> EnumerateRuns(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                yield return run;
                continue;
            }

            if (inline is Span span)
            {
                foreach (var nested in EnumerateRuns(span.Inlines))
                {
                    yield return nested;
                }
            }
        }
    }

    private void QueueEditorSave(bool formattingApplied)
    {
        _editorDocumentDirty = true;
        _formattingAppliedSinceFlush |= formattingApplied;
        // Stopping and starting again resets the 350 ms countdown. Example: keystrokes 100 ms
        // apart keep deferring the save until 350 ms after the last one.
        _editorIdleTimer.Stop();
        _editorIdleTimer.Start();
    }

    private void OnEditorIdle(object? sender, EventArgs e)
    {
        _editorIdleTimer.Stop();
        FlushPendingEditorChanges(_scanLinksAfterTextChange);
    }

    /// <summary>
    /// Steps run in a fixed order: stop the timer, apply automatic links if a trigger key set the
    /// scan flag, update proofing, then save if the document is dirty or links changed it.
    /// </summary>
    public void FlushPendingEditorChanges(bool detectLinks = true)
    {
        _editorIdleTimer.Stop();
        if (_loadingEditor || ViewModel.HasUnsupportedRichText)
        {
            return;
        }

        var autoLinksApplied = false;
        if (detectLinks && _scanLinksAfterTextChange)
        {
            _scanLinksAfterTextChange = false;
            autoLinksApplied = ApplyAutomaticLinksSafely();
        }

        if (_proofingFullPass || _proofingChangedParagraphs.Count > 0)
        {
            if (_applyingAutoLinks is false)
            {
                // The auto-link flag doubles as the guard here, so text changes made by proofing
                // are ignored by OnEditorTextChanged and by the link pass.
                _applyingAutoLinks = true;
                try
                {
                    if (EditorProofing.ReclassifiesEdits(ViewModel.SpellcheckMode))
                    {
                        if (_proofingFullPass)
                        {
                            ApplyEditorProofing(retag: true);
                        }
                        else
                        {
                            ProofingExclusion.Update(_proofingChangedParagraphs);
                        }
                    }
                }
                finally
                {
                    _applyingAutoLinks = false;
                    _proofingFullPass = false;
                    // The tracked paragraphs and the full-pass flag are cleared even when the mode
                    // does not reclassify edits, so they never carry over into a later flush.
                    _proofingChangedParagraphs.Clear();
                }
            }
        }

        if (_editorDocumentDirty is false && autoLinksApplied is false)
        {
            return;
        }

        // Link changes count as formatting, so a flush whose only change is new links still saves
        // as a formatted update.
        var formattingApplied = _formattingAppliedSinceFlush || autoLinksApplied;
        _editorDocumentDirty = false;
        _formattingAppliedSinceFlush = false;
        SaveEditorDocument(formattingApplied);
    }

    /// <summary>
    /// The first close request is always cancelled so the async close sequence can run. _closing
    /// makes repeated requests during that sequence return at once.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (AllowClose)
        {
            return;
        }

        e.Cancel = true;
        if (_closing)
        {
            return;
        }

        _closing = true;

        FlushPendingEditorChanges();
        // Record the real native frame before the closing sequence runs.
        CaptureBounds();
        // After the view model's close request finishes, AllowClose lets the next Close through.
        // That Close is posted rather than called directly, because WPF does not allow Close to be
        // called from inside the Closing event.
        await ViewModel.RequestCloseAsync().ConfigureAwait(true);
        AllowClose = true;
        Dispatcher.BeginInvoke(Close);
    }
}
