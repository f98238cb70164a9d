/*
 * Connects the workspace editors to a WorkspaceShellViewModel and turns its property-change
 * notifications into work queued on the dispatcher: reloading the primary and split editors,
 * reapplying view settings, panels and theme, moving rename focus, and opening version previews.
 * Navigation notifications (ActiveContext, ActiveTab, SplitTab, HasSplit) share a single queued
 * callback, and a materialization generation counter lets an outdated primary load abandon itself
 * between its stages. Other properties are deduplicated by name while a callback for that name is
 * still queued. LoadPrimaryTab and LoadSecondaryTab flush the outgoing document, move event
 * subscriptions to the new tab, convert its document into a FlowDocument and theme it. The file
 * also holds the paste-options dismissal rules, the copy handler and spell-check proofing for the
 * primary editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NoteRoost.Services;
using NoteRoost.ViewModels;
using Roost.Core.Models;
using Roost.Core.Services;

namespace NoteRoost.Views;

/// <summary>
/// Shared WPF workspace editor for the Windows app.
/// </summary>
public partial class WorkspaceView
{
    /// <summary>
    /// Removes asset references for each distinct block id once, using ordinal comparison, and
    /// awaits each removal in turn. ConfigureAwait(true) keeps the continuations on the UI thread.
    /// With no shell attached, nothing is removed.
    /// </summary>
    private async Task RemovePasteAssetReferencesAsync(WorkspaceTabViewModel tab, IEnumerable<string> blockIds)
    {
        if (_shell is null)
            return;
        foreach (var blockId in blockIds.Distinct(StringComparer.Ordinal))
            await _shell.RemoveAssetReferenceAsync(tab, blockId).ConfigureAwait(true);
    }

    /// <summary>
    /// Closes the paste-options popup, stops its timer and forgets the paste session. By default it
    /// also advances _pasteGeneration; callers pass false to leave the counter as it is.
    /// </summary>
    private void DismissPasteOptions(bool incrementGeneration = true, bool restoreFocus = false)
    {
        if (incrementGeneration)
            _pasteGeneration++;
        // This check must run before IsOpen is cleared below. Focus goes back to the pasting
        // editor only when the caller asks for it and the popup was actually showing.
        if (restoreFocus && _pasteOptionsPopup?.IsOpen == true && _pasteSession?.Editor is { } pasteEditor)
            pasteEditor.Focus();
        _pasteOptionsTimer?.Stop();
        if (_pasteOptionsPopup is not null)
            _pasteOptionsPopup.IsOpen = false;
        _pasteSession = null;
    }

    /// <summary>
    /// While a paste is being applied (_applyingPaste), its own edits must not close the popup. Any
    /// other text change in the editor that owns the session closes it, and changes in the other
    /// editor are ignored.
    /// </summary>
    private void DismissPasteOptionsForTextChange(RichTextBox editor)
    {
        if (_applyingPaste)
            return;
        if (ReferenceEquals(_pasteSession?.Editor, editor))
            DismissPasteOptions(true);
    }

    /// <summary>
    /// The popup stays open while the selection touches the pasted range. It closes only when the
    /// selection ends before session.Start or starts after session.End. For example, clicking
    /// inside the pasted text keeps it open, and moving the caret two paragraphs below closes it.
    /// </summary>
    private void DismissPasteOptionsForSelection(RichTextBox editor)
    {
        if (_applyingPaste)
            return;
        // The session is read into a local so the checks below all use one snapshot.
        var session = _pasteSession;
        if (session is null || !ReferenceEquals(session.Editor, editor))
            return;
        try
        {
            if (editor.Selection.End.CompareTo(session.Start) < 0 ||
                editor.Selection.Start.CompareTo(session.End) > 0)
                DismissPasteOptions(true);
        }
        catch (ArgumentException)
        {
            DismissPasteOptions(true);
        }
    }

    /// <summary>
    /// Chooses the tab by editor identity: PrimaryEditor maps to _primaryTab and any other
    /// RichTextBox maps to _secondaryTab. The native clipboard envelope is then written into the
    /// outgoing DataObject, and asset paths are resolved through that tab.
    /// </summary>
    private void OnEditorCopying(object sender, DataObjectCopyingEventArgs e)
    {
        if (sender is not RichTextBox editor)
            return;
        var tab = ReferenceEquals(editor, PrimaryEditor) ? _primaryTab : _secondaryTab;
        if (tab is null)
            return;
        RichTextDocumentAdapter.WriteNativeClipboardEnvelope(editor, e.DataObject, tab.ResolveAssetPath);
    }

    /// <summary>
    /// Groups the exception types this view treats as clipboard failures. Any other exception type
    /// returns false.
    /// </summary>
    private static bool IsClipboardFailure(Exception exception) =>
        exception is COMException or ExternalException or InvalidOperationException;

    /// <summary>
    /// Only the primary editor is proofed. The view keeps exactly one PropertyChanged subscription,
    /// always on the current primary note, and moves it whenever that note changes, so a
    /// spell-check mode change on the note re-applies proofing. With no note, the enum's default
    /// mode is applied. The effective result is stored for the spell-check submenu.
    /// </summary>
    private void ApplyEditorProofing(RichTextBox editor, bool retag)
    {
        if (!ReferenceEquals(editor, PrimaryEditor))
            return;
        var note = _primaryTab?.Note;
        if (!ReferenceEquals(note, _proofingNote))
        {
            if (_proofingNote is not null)
                _proofingNote.PropertyChanged -= OnProofingNotePropertyChanged;
            _proofingNote = note;
            if (_proofingNote is not null)
                _proofingNote.PropertyChanged += OnProofingNotePropertyChanged;
        }
        _primaryEffectiveProofing = EditorProofing.Apply(PrimaryEditor, note?.SpellcheckMode ?? default(NoteSpellcheckMode), retag);
    }

    /// <summary>
    /// Falls back to the enum's default value when no primary tab is loaded.
    /// </summary>
    private NoteSpellcheckMode PrimarySpellcheckMode =>
        _primaryTab?.Note.SpellcheckMode ?? default(NoteSpellcheckMode);

    /// <summary>
    /// Reacts only to SpellcheckMode on the note currently tracked, so a note that has just been
    /// swapped out cannot retag the editor.
    /// </summary>
    private void OnProofingNotePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(GeneralNoteViewModel.SpellcheckMode) || !ReferenceEquals(sender, _proofingNote))
            return;
        // Invoke runs the retag synchronously on the UI thread. _loadingPrimary is raised for the
        // duration and then set back to its earlier value rather than to false, so a retag that
        // runs during a load leaves the load's flag in place.
        Dispatcher.Invoke(() =>
        {
            var wasLoading = _loadingPrimary;
            _loadingPrimary = true;
            try
            {
                ApplyEditorProofing(PrimaryEditor, true);
            }
            finally
            {
                _loadingPrimary = wasLoading;
            }
        });
    }

    /// <summary>
    /// The OriginalSource check ignores Opened events that bubble up from nested submenus. Without
    /// a primary note the menu is disabled and left unpopulated. Picking an entry writes
    /// note.SpellcheckMode, which OnProofingNotePropertyChanged turns into a re-proof of the
    /// editor.
    /// </summary>
    private void OnSpellCheckSubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menu || !ReferenceEquals(e.OriginalSource, menu))
            return;
        var note = _primaryTab?.Note;
        menu.IsEnabled = note is not null;
        if (note is null)
            return;
        SpellCheckMenu.Populate(menu, note.SpellcheckMode, _primaryEffectiveProofing, mode => note.SpellcheckMode = mode);
    }

    private readonly ClipboardPastePipeline _clipboardPastePipeline = new();
    private readonly LatestTextStyleRequest _latestTextStyle = new();
    /// <summary>
    /// -1 means no primary document has been assigned yet. LoadPrimaryTab sets it to the session
    /// revision it loaded.
    /// </summary>
    private long _lastPrimaryDocumentRevision = -1;
    /// <summary>
    /// Names of non-navigation shell properties that already have a queued callback. Access is
    /// guarded by locking the set itself, and a name is removed when its callback runs.
    /// </summary>
    private readonly HashSet<string> _pendingCoalescedShellProperties = [];

    // Last programmatic selection produced by Find. -1 means no active match.
    private int _findIndex = -1;

    // Paragraphs linkified automatically but not yet confirmed, one set per
    // editor. Cleared whenever the document behind an editor is replaced.
    private readonly HashSet<Paragraph> _primaryAutoLinkParagraphs = [];
    private readonly HashSet<Paragraph> _secondaryAutoLinkParagraphs = [];
    /// <summary>
    /// DispatcherTimer constructors that take a callback start the timer at once, so every timer
    /// here is stopped right after it is created and runs only when started later. The Unloaded
    /// order matters: pending paste and undo popups close, the queued text style is applied, both
    /// editors are flushed, and only then is the shell detached and the tab references dropped.
    /// </summary>
    public WorkspaceView()
    {
        InitializeComponent();
        InitializeClipboardPaste();
        _formatConversionUndoPopup = new(FormattingGroup, Dispatcher);
        // handledEventsToo makes the workspace see key presses even after a child control has
        // marked them handled.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnWorkspacePreviewKeyDown), handledEventsToo: true);
        _lastFocusedEditor = PrimaryEditor;
        _primarySaveTimer = CreateTimer(OnPrimarySaveTimer);
        _secondarySaveTimer = CreateTimer(OnSecondarySaveTimer);
        _styleApplyTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, OnStyleApplyTimer, Dispatcher);
        _styleApplyTimer.Stop();
        _caretRefreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.ApplicationIdle, OnCaretRefreshTimer, Dispatcher);
        _caretRefreshTimer.Stop();
        // Both editors share one pasting handler, which tells the panes apart through the sender.
        DataObject.AddPastingHandler(PrimaryEditor, OnEditorPasting);
        DataObject.AddPastingHandler(SecondaryEditor, OnEditorPasting);
        Loaded += (_, _) => RefreshFromShell();
        Unloaded += (_, _) => { DismissPasteOptions(); _formatConversionUndoPopup?.Dismiss(); ApplyPendingTextStyle(); FlushEditorChanges(); DetachShell(); };
    }
    /// <summary>
    /// Moves the command, menu and toolbar surfaces into cell (0,0) of the host grid, so all three
    /// share one cell. The row at index 2 of WorkspaceRoot is collapsed to zero height because its
    /// content now lives in the host.
    /// </summary>
    internal void AttachShellChrome(Grid toolbarHost)
    {
        AttachChromeElement(CommandSurface, toolbarHost);
        AttachChromeElement(WorkspaceMenu, toolbarHost);
        AttachChromeElement(ToolbarSurface, toolbarHost);
        WorkspaceRoot.RowDefinitions[2].Height = new GridLength(0);
    }
    /// <summary>
    /// Lets the host forward its key presses through the same handler, with this view as the
    /// sender.
    /// </summary>
    internal void RouteShellPreviewKeyDown(KeyEventArgs e) => OnWorkspacePreviewKeyDown(this, e);
    /// <summary>
    /// Returns true only when the shortcut was consumed. Only the Control bit is tested, so
    /// Ctrl+Shift+Z also undoes and Ctrl+Alt+Y also redoes, while Z or Y without Ctrl returns
    /// false.
    /// </summary>
    internal async Task<bool> RouteShellShortcutAsync(Key key, ModifierKeys modifiers)
    {
        if ((modifiers & ModifierKeys.Control) == 0)
            return false;
        if (key == Key.Z)
        {
            await UndoActiveEditorAsync().ConfigureAwait(true);
            return true;
        }
        if (key == Key.Y)
        {
            await RedoActiveEditorAsync().ConfigureAwait(true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A WPF element can have only one parent, so it is removed from its current Panel first. Its
    /// DataContext is bound to this view's DataContext, so its bindings keep resolving after it
    /// leaves the view's tree.
    /// </summary>
    private void AttachChromeElement(FrameworkElement element, Grid target)
    {
        if (element.Parent is Panel parent)
            parent.Children.Remove(element);
        BindingOperations.SetBinding(element, DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
        Grid.SetRow(element, 0);
        Grid.SetColumn(element, 0);
        Grid.SetColumnSpan(element, 1);
        target.Children.Add(element);
    }
    /// <summary>
    /// Creates an idle-priority save timer with EditorIdleSaveDelay, stopped until an edit starts
    /// it.
    /// </summary>
    private DispatcherTimer CreateTimer(EventHandler callback)
    {
        var timer = new DispatcherTimer(EditorIdleSaveDelay, DispatcherPriority.ApplicationIdle, callback, Dispatcher);
        timer.Stop();
        return timer;
    }
    /// <summary>
    /// The old shell is detached first: its handler is removed and both tab sessions are released.
    /// A DataContext that is not a WorkspaceShellViewModel leaves _shell null, and RefreshFromShell
    /// then shows empty, read-only editors.
    /// </summary>
    private void OnWorkspaceDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        DetachShell();
        _shell = e.NewValue as WorkspaceShellViewModel;
        if (_shell is not null)
            _shell.PropertyChanged += OnShellPropertyChanged;
        RefreshFromShell();
    }
    private void DetachShell()
    {
        if (_shell is not null)
            _shell.PropertyChanged -= OnShellPropertyChanged;
        DetachTabSessions();
        _shell = null;
    }
    /// <summary>
    /// Each primary load request gets a unique and larger number. A load compares its own number
    /// with the latest one to find out whether it has been superseded.
    /// </summary>
    private long NextPrimaryMaterializationGeneration() =>
        Interlocked.Increment(ref _primaryMaterializationGeneration);
    /// <summary>
    /// A load is current only while no newer generation exists and the shell's ActiveTab is still
    /// the tab it targets. When both are null, the load still counts as current.
    /// </summary>
    private bool IsCurrentPrimaryMaterialization(
        long generation,
        WorkspaceTabViewModel? targetTab) =>
        generation == Volatile.Read(ref _primaryMaterializationGeneration) &&
        _shell?.ActiveTab == targetTab;
    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name becomes empty. It then matches no branch in the callback and only
        // does the bookkeeping.
        var propertyName = e.PropertyName ?? string.Empty;
        // Active note and revision are recorded as of queue time, so the diagnostics can compare
        // them with the state when the callback runs.
        var queuedNoteId = _shell?.ActiveTab?.NoteId;
        var queuedRevision = _shell?.ActiveTab?.Note.DocumentSession.Revision ?? -1;
        var primaryNotification = propertyName is
            nameof(WorkspaceShellViewModel.ActiveContext) or
            nameof(WorkspaceShellViewModel.ActiveTab) or
            nameof(WorkspaceShellViewModel.SplitTab) or
            nameof(WorkspaceShellViewModel.HasSplit);
        // A navigation notification advances the generation right away. Any load already in
        // progress then fails its next IsCurrentPrimaryMaterialization check and stops.
        var primaryGeneration = primaryNotification
            ? NextPrimaryMaterializationGeneration()
            : Volatile.Read(ref _primaryMaterializationGeneration);
        var requested = Interlocked.Increment(ref _shellNotificationsRequested);
        // A navigation callback is already queued, and it reads the newest generation when it
        // runs, so this notification is absorbed into it. The only thing carried over is whether
        // the split pane also needs refreshing.
        if (primaryNotification && _primaryShellCallbackQueued)
        {
            var coalesced = Interlocked.Increment(ref _shellNotificationsCoalesced);
            CrashDiagnosticJournal.Record(
                "workspace-primary-navigation-coalesced",
                ("propertyName", propertyName),
                ("generation", primaryGeneration),
                ("coalesced", coalesced),
                ("activeNoteId", _shell?.ActiveTab?.NoteId));
            if (propertyName is
                nameof(WorkspaceShellViewModel.ActiveContext) or
                nameof(WorkspaceShellViewModel.SplitTab) or
                nameof(WorkspaceShellViewModel.HasSplit))
                _primaryShellCallbackNeedsSecondaryRefresh = true;
            return;
        }
        if (primaryNotification)
        {
            // From here until the callback runs, later navigation notifications take the
            // coalescing path above.
            _primaryShellCallbackQueued = true;
            if (propertyName is
                nameof(WorkspaceShellViewModel.ActiveContext) or
                nameof(WorkspaceShellViewModel.SplitTab) or
                nameof(WorkspaceShellViewModel.HasSplit))
                _primaryShellCallbackNeedsSecondaryRefresh = true;
        }
        // Non-navigation notifications are dropped while one with the same name is queued, because
        // the callback reads the shell's current values. For example, three ZoomPercent changes
        // before the dispatcher runs lead to one ApplyEditorViewSettings call.
        var coalescible = !primaryNotification;
        if (coalescible)
        {
            lock (_pendingCoalescedShellProperties)
            {
                if (!_pendingCoalescedShellProperties.Add(propertyName))
                {
                    var coalesced = Interlocked.Increment(ref _shellNotificationsCoalesced);
                    CrashDiagnosticJournal.Record(
                        "workspace-shell-notification-coalesced",
                        ("propertyName", propertyName),
                        ("requested", requested),
                        ("coalesced", coalesced),
                        ("pending", Volatile.Read(ref _pendingShellNotifications)));
                    return;
                }
            }
        }
        // The first pending notification marks when the backlog started. The drain time is
        // measured from it once the count returns to zero.
        var pending = Interlocked.Increment(ref _pendingShellNotifications);
        if (pending == 1)
            _shellBacklogStartedUtc = DateTimeOffset.UtcNow;
        CrashDiagnosticJournal.Record(
            "workspace-shell-notification-queued",
            ("propertyName", propertyName),
            ("queuedNoteId", queuedNoteId),
            ("queuedRevision", queuedRevision),
            ("queuedContextId", _shell?.ActiveContext?.ContextId),
            ("queuedSplitNoteId", _shell?.SplitTab?.NoteId),
            ("pending", pending));
        // Runs later on the dispatcher. It captures propertyName, primaryNotification, coalescible
        // and primaryGeneration from the time the notification was queued.
        void processShellNotification()
        {
            // State is read again when the callback runs. currentNoteId and currentRevision
            // describe what the primary editor actually holds.
            var dequeued = _shell;
            var dequeuedNoteId = dequeued?.ActiveTab?.NoteId;
            var dequeuedRevision = dequeued?.ActiveTab?.Note.DocumentSession.Revision ?? -1;
            var dequeuedContextId = dequeued?.ActiveContext?.ContextId;
            var dequeuedSplitNoteId = dequeued?.SplitTab?.NoteId;
            var currentNoteId = _lastPrimaryDocumentNoteId;
            var currentRevision = _lastPrimaryDocumentRevision;
            var needsSecondaryRefresh = false;
            if (primaryNotification)
            {
                // This callback now stands for every primary notification coalesced into it:
                // take the newest generation and let the next notification queue again.
                _primaryShellCallbackQueued = false;
                // The secondary-refresh request is taken into a local and the shared flag is
                // cleared, so notifications arriving during this callback start afresh.
                needsSecondaryRefresh = _primaryShellCallbackNeedsSecondaryRefresh;
                _primaryShellCallbackNeedsSecondaryRefresh = false;
                primaryGeneration = Volatile.Read(ref _primaryMaterializationGeneration);
            }
            // Math.Max keeps the logged count from going below zero.
            var dequeuedPending = Math.Max(0, Interlocked.Decrement(ref _pendingShellNotifications));
            if (dequeuedPending == 0)
            {
                var backlogStarted = _shellBacklogStartedUtc;
                _shellBacklogStartedUtc = null;
                CrashDiagnosticJournal.Record(
                    "workspace-shell-backlog-drained",
                    ("drainMs", backlogStarted is { } started ? (DateTimeOffset.UtcNow - started).TotalMilliseconds : 0.0),
                    ("requested", Volatile.Read(ref _shellNotificationsRequested)),
                    ("coalesced", Volatile.Read(ref _shellNotificationsCoalesced)));
            }
            if (coalescible)
            {
                // Removing the name lets the next change of this property queue a new callback.
                lock (_pendingCoalescedShellProperties)
                    _pendingCoalescedShellProperties.Remove(propertyName);
                CrashDiagnosticJournal.Record(
                    "workspace-shell-notification-dequeued",
                    ("propertyName", propertyName),
                    ("queuedNoteId", queuedNoteId),
                    ("queuedRevision", queuedRevision),
                    ("dequeuedNoteId", dequeuedNoteId),
                    ("dequeuedRevision", dequeuedRevision),
                    ("currentNoteId", currentNoteId),
                    ("currentRevision", currentRevision),
                    ("queuedContextId", _shell?.ActiveContext?.ContextId),
                    ("dequeuedContextId", dequeuedContextId),
                    ("queuedSplitNoteId", _shell?.SplitTab?.NoteId),
                    ("dequeuedSplitNoteId", dequeuedSplitNoteId),
                    ("pending", dequeuedPending));
            }
            if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.ActiveContext), StringComparison.Ordinal))
            {
                CrashDiagnosticJournal.Record(
                    "workspace-context-shell-notification-received",
                    ("queuedContextId", _shell?.ActiveContext?.ContextId),
                    ("queuedNoteId", queuedNoteId),
                    ("queuedRevision", queuedRevision));
            }
            if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.ActiveContext), StringComparison.Ordinal))
            {
                var activeTab = _shell?.ActiveTab;
                // The note counts as changed when the active tab's note differs from the one last
                // loaded into the primary editor.
                var noteChanged = dequeuedNoteId != currentNoteId;
                if (!noteChanged && activeTab is not null)
                {
                    // The shell context currently exposes the Browse tab. A
                    // command model attached in that context can resolve to
                    // the current primary tab one turn before ActiveTab follows
                    // on Search. Do not tear down a successfully loaded editor
                    // merely to let the transient Browse read-view returns its
                    // explicit invitation. Contextless/session-decoupled reads
                    // still reload so a fresh pointer-bound model takes effect.
                    if (activeTab.Kind == WorkspaceTabKind.Read && dequeuedContextId == Roost.Core.Models.NoteContexts.Browse)
                    {
                        CrashDiagnosticJournal.Record(
                            "workspace-browse-context-view-retained",
                            ("noteId", dequeuedNoteId),
                            ("revision", dequeuedRevision),
                            ("retainedRevision", currentRevision),
                            ("contextId", dequeuedContextId));
                        return;
                    }
                    // A note moving between Home contexts keeps the same tab,
                    // session and revision while its presentation uses a fresh
                    // pointer-bound view model. Refresh the loaded editor for
                    // that model without replacing and flushing a live unsaved
                    // document. A genuinely loaded read view has nothing to
                    // invite and can safely rebuild.
                    if (activeTab.IsReadOnly)
                        noteChanged = true;
                    else
                    {
                        CrashDiagnosticJournal.Record(
                            "workspace-context-change-read-model-only",
                            ("propertyName", propertyName),
                            ("queuedNoteId", queuedNoteId),
                            ("queuedRevision", queuedRevision),
                            ("dequeuedNoteId", dequeuedNoteId),
                            ("dequeuedRevision", dequeuedRevision),
                            ("currentNoteId", currentNoteId),
                            ("currentRevision", currentRevision),
                            ("queuedContextId", _shell?.ActiveContext?.ContextId),
                            ("dequeuedContextId", dequeuedContextId),
                            ("activeReadOnly", activeTab.IsReadOnly));
                        PrimaryEditor.IsReadOnly = activeTab.IsReadOnly;
                        return;
                    }
                }
                // The secondary pane is always reloaded after a context change. noteChanged
                // decides whether its current document is flushed first.
                if (noteChanged)
                {
                    NoteRoost.Services.NoteOpenTrace.BoundaryForNote(
                        _shell?.ActiveTab?.NoteId ?? Guid.Empty,
                        "primary-shell-notification-start",
                        primaryGeneration);
                    LoadPrimaryTab(generation: primaryGeneration);
                }
                LoadSecondaryTab(noteChanged);
            }
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.ActiveTab), StringComparison.Ordinal))
            {
                // An ActiveTab notification for the note already loaded does not reload the
                // editor.
                var noteChanged = dequeuedNoteId != currentNoteId;
                if (noteChanged)
                {
                    NoteRoost.Services.NoteOpenTrace.BoundaryForNote(
                        _shell?.ActiveTab?.NoteId ?? Guid.Empty,
                        "primary-shell-notification-start",
                        primaryGeneration);
                    LoadPrimaryTab(generation: primaryGeneration);
                }
            }
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.SplitTab), StringComparison.Ordinal))
            {
                // This callback reloads the split pane itself, so the flag is left cleared.
                _primaryShellCallbackNeedsSecondaryRefresh = false;
                // The result is passed as flushCurrent, so the split document is flushed only when
                // a different note is about to replace it.
                var noteChanged = dequeuedSplitNoteId != _lastSecondaryDocumentNoteId;
                LoadSecondaryTab(noteChanged);
            }
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.HasSplit), StringComparison.Ordinal))
            {
                _primaryShellCallbackNeedsSecondaryRefresh = false;
                var noteChanged = dequeuedSplitNoteId != _lastSecondaryDocumentNoteId;
                LoadSecondaryTab(noteChanged);
                // Showing or hiding the split also changes the panel layout and the view settings
                // for both editors.
                ApplyPanelVisibility();
                ApplyEditorViewSettings();
            }
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.EditorLeftInsetPixels), StringComparison.Ordinal))
                ApplyEditorViewSettings();
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.EditorTopInsetPixels), StringComparison.Ordinal))
                ApplyEditorViewSettings();
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.ZoomPercent), StringComparison.Ordinal) ||
                     string.Equals(propertyName, nameof(WorkspaceShellViewModel.WordWrap), StringComparison.Ordinal))
                ApplyEditorViewSettings();
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.PageOrientation), StringComparison.Ordinal))
                ApplyEditorViewSettings();
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.IsHistoryVisible), StringComparison.Ordinal) ||
                     string.Equals(propertyName, nameof(WorkspaceShellViewModel.IsFindVisible), StringComparison.Ordinal) ||
                     string.Equals(propertyName, nameof(WorkspaceShellViewModel.IsWorkspaceMenuVisible), StringComparison.Ordinal) ||
                     string.Equals(propertyName, nameof(WorkspaceShellViewModel.IsAppMenuVisible), StringComparison.Ordinal) ||
                     string.Equals(propertyName, nameof(WorkspaceShellViewModel.OutlineVisible), StringComparison.Ordinal))
            {
                // Opening the history panel starts loading the active tab's history without
                // waiting for it.
                if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.IsHistoryVisible), StringComparison.Ordinal) &&
                    _shell?.IsHistoryVisible == true)
                    _ = _shell.EnsureHistoryLoadedAsync(_shell.ActiveTab);
                ApplyPanelVisibility();
            }
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.FindQuery), StringComparison.Ordinal) ||
                     string.Equals(propertyName, nameof(WorkspaceShellViewModel.FindMatchCase), StringComparison.Ordinal))
                ApplyFindHighlights();
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.CurrentTheme), StringComparison.Ordinal))
            {
                // Plain runs in both documents get the default typeface of the new theme before
                // the shell's own elements are restyled.
                ApplyDefaultEditorTypefaceToPlainRuns(PrimaryEditor.Document, _primaryTab);
                ApplyDefaultEditorTypefaceToPlainRuns(SecondaryEditor.Document, _secondaryTab);
                ApplyTheme(); // ApplyTheme only edits the shell's own FrameworkElements — it cannot
                              // dirty the document, so no theme change should ever need a format notice.
            }
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.RequestShellMessage), StringComparison.Ordinal) && _shell?.RequestShellMessage is not null)
                System.Windows.MessageBox.Show(_shell.RequestShellMessage,
                    Roost.Core.Services.RoostBrand.NotesAppName,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.RequestRenameFocus), StringComparison.Ordinal) && _shell?.RequestRenameFocus is not null)
            {
                // A secondary-pane tab renames in the split editor, so the
                // commit below must flush THAT document — the primary one
                // was already flushed by the shell before this requested.
                if (_secondaryTab is not null && ReferenceEquals(_secondaryTab.Note, _shell.RequestRenameFocus))
                    FlushSecondaryEditor(true);
                else
                    FlushPrimaryEditor(true);
                var targetTab = _secondaryTab is not null && ReferenceEquals(_secondaryTab.Note, _shell.RequestRenameFocus)
                    ? _secondaryTab
                    : _primaryTab;
                _ = _shell.CommitTitleAsync(targetTab);
                // Kept before the request is cleared, because the posted focus callback needs the
                // note.
                var requestedRenameNote = _shell.RequestRenameFocus;
                _shell.RequestRenameFocus = null;
                // Focus is already doing this rename's work, so the transient
                // prompt carries no extra information — settled means settled.
                if (string.Equals(_shell.Status, WorkspaceShellViewModel.RenamePromptMessage, StringComparison.Ordinal))
                    _shell.Status = WorkspaceShellViewModel.RenameMadeMessage;
                // Posted at Input priority so it runs after pending layout. The note, the panes
                // and the active rename are all checked again at that point.
                Dispatcher.BeginInvoke(() =>
                {
                    GeneralNoteViewModel? note = requestedRenameNote;
                    // A rename that is still live in the split pane is focused through the split
                    // title editor and skips the lookup below.
                    if (note is not null && ReferenceEquals(_secondaryTab?.Note, note) && _secondaryTab?.Note.IsRenamingTitle == true)
                    {
                        FocusSplitRenameEditorIfRenaming(_secondaryTab);
                        return;
                    }
                    RenameTextBox? target = null;
                    var targetIsSplit = false;
                    // The primary pane is searched first. The split pane is tried only when a
                    // split tab exists and the primary pane has no matching rename editor.
                    target = note is null
                        ? FindRenameEditor(PrimaryEditor)
                        : FindRenameEditor(PrimaryEditor, note);
                    if (target is null && _secondaryTab is not null)
                    {
                        target = note is null
                            ? FindRenameEditor(SecondaryEditor)
                            : FindRenameEditor(SecondaryEditor, note);
                        targetIsSplit = target is not null;
                    }
                    if (target is null)
                        return;
                    // GeneralNoteViewModel.BeginRename has already posted a
                    // requested primary focus when the other pane owned the
                    // previous rename session. Do not let that stale request
                    // steal the rename back from the chronological winner.
                    if (!ReferenceEquals(_shell?.ActiveTitleRenameNote, note))
                    {
                        CrashDiagnosticJournal.Record(
                            "workspace-stale-rename-focus-skipped",
                            ("noteId", note?.Id));
                        return;
                    }
                    // Resolved by identity above: the designated pane shows
                    // this note and its rename editor is live, which excludes
                    // any concurrently visible pane — no focus guessing.
                    _lastFocusedEditor = targetIsSplit ? SecondaryEditor : PrimaryEditor;
                    // A requested rename must remain usable even if WPF has
                    // not managed to move keyboard focus into the usual title
                    // editor yet.  Selecting the title makes the editor exist,
                    // while this synchronous binding update and the direct
                    // focus/select prevent the apparent dead button.
                    target.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    // Focus and SelectAll come after the binding refresh, so the selected text is
                    // the current title.
                    target.Focus();
                    target.SelectAll();
                }, DispatcherPriority.Input);
            }
            else if (string.Equals(propertyName, nameof(WorkspaceShellViewModel.RequestVersionPreview), StringComparison.Ordinal) && _shell?.RequestVersionPreview is not null)
            {
                // The request is consumed and cleared. The preview opens as a read-only historical
                // overlay tab that replaces the current tab, and its body loads in the background
                // only when the session carries no preview text.
                var session = _shell.RequestVersionPreview;
                _shell.RequestVersionPreview = null;
                var tab = new WorkspaceTabViewModel(_shell, session.Note, WorkspaceTabKind.Read, session.ContextId)
                {
                    IsReadOnly = true,
                    IsHistoricalOverlay = true,
                    ReadReturnCommand = session.ReturnCommand,
                    VersionPreview = session
                };
                if (session.PreviewSourceText is null)
                    _ = tab.LoadAllVersionPreviewBodyAsync();
                _shell.NavigateToTab(tab, replace: true);
            }
            // Only navigation callbacks go on to the follow-up below.
            if (!primaryNotification)
                return;
            // A coalesced ActiveTab can follow a queued SplitTab or HasSplit: load whichever note is now active.
            if (_shell?.ActiveTab?.NoteId != _lastPrimaryDocumentNoteId)
                LoadPrimaryTab(generation: primaryGeneration);
            // The split pane is refreshed here only if an absorbed notification asked for it and
            // this callback's own property has not already reloaded it. This avoids loading the
            // split pane twice.
            if (needsSecondaryRefresh && propertyName is not (
                nameof(WorkspaceShellViewModel.ActiveContext) or
                nameof(WorkspaceShellViewModel.SplitTab) or
                nameof(WorkspaceShellViewModel.HasSplit)))
            {
                LoadSecondaryTab(_shell?.SplitTab?.NoteId != _lastSecondaryDocumentNoteId);
                ApplyEditorViewSettings();
            }
            ApplyPanelVisibility();
            // The primary editor takes focus only when neither pane is renaming a title, so focus
            // does not leave a rename box.
            Dispatcher.BeginInvoke(() =>
            {
                if (_shell?.ActiveTab?.Note.IsRenamingTitle != true && _shell?.SplitTab?.Note.IsRenamingTitle != true)
                    PrimaryEditor.Focus();
            }, DispatcherPriority.Input);
        }
        // Every path that gets this far queues exactly one callback.
        Dispatcher.BeginInvoke(processShellNotification);
    }
    /// <summary>
    /// Reloads everything from the shell. LoadPrimaryTab is called without a generation here, so it
    /// takes a fresh one and supersedes any load already running.
    /// </summary>
    private void RefreshFromShell()
    {
        LoadPrimaryTab();
        LoadSecondaryTab();
        ApplyPanelVisibility();
        ApplyEditorViewSettings();
        ApplyTheme();
        UpdateFormattingControls();
        UpdateUndoRedoState();
    }

    /// <summary>
    /// Stale-load checks run at four points: before starting, after switching tabs, after
    /// converting the note's document and before assigning it to the editor. A load that loses at
    /// any point returns and leaves the rest to the newer one. The outgoing document is flushed
    /// before subscriptions move, so its edits are saved against the tab they belong to.
    /// </summary>
    private void LoadPrimaryTab(bool flushCurrent = true, long? generation = null)
    {
        var materializationGeneration =
            generation ?? NextPrimaryMaterializationGeneration();
        var targetTab = _shell?.ActiveTab;
        // targetTab is the tab this load was asked for. A newer generation, or a different active
        // tab, ends the load here.
        if (!IsCurrentPrimaryMaterialization(materializationGeneration, targetTab))
        {
            CrashDiagnosticJournal.Record(
                "workspace-primary-materialization-skipped",
                ("reason", "superseded-before-start"),
                ("generation", materializationGeneration),
                ("currentGeneration", Volatile.Read(ref _primaryMaterializationGeneration)));
            return;
        }
        DismissPasteOptions();
        if (flushCurrent)
        {
            ApplyPendingTextStyle();
            FlushPrimaryEditor(true);
        }
        // Moves the session and tab handlers from the outgoing tab to the incoming one, so only
        // the loaded tab drives the primary editor.
        if (_primaryTab is not null)
        {
            _primaryTab.Note.DocumentSession.Changed -= OnPrimarySessionChanged;
            _primaryTab.PropertyChanged -= OnActiveTabPropertyChanged;
        }
        _primaryTab = _shell?.ActiveTab;
        var noteOpenOperationId =
            _primaryTab == null ? null : NoteOpenTrace.BeginLoad(_primaryTab.NoteId);
        if (!IsCurrentPrimaryMaterialization(materializationGeneration, _primaryTab))
        {
            NoteOpenTrace.Discard(
                noteOpenOperationId,
                "superseded-before-conversion");
            CrashDiagnosticJournal.Record(
                "workspace-primary-materialization-skipped",
                ("reason", "superseded-before-conversion"),
                ("generation", materializationGeneration));
            return;
        }
        _lastLoadPrimaryOperationId = noteOpenOperationId;
        if (_primaryTab is not null)
        {
            _primaryTab.Note.DocumentSession.Changed += OnPrimarySessionChanged;
            _primaryTab.PropertyChanged += OnActiveTabPropertyChanged;
        }
        // Early returns inside this try still pass through the finally block, so _loadingPrimary
        // never stays raised.
        _loadingPrimary = true;
        try
        {
            var conversion = Stopwatch.StartNew();
            var document = _primaryTab?.LoadDocument() ?? new RichTextDocument();
            NoteOpenTrace.Mark(
                noteOpenOperationId ?? Guid.Empty,
                "note-document-conversion",
                conversion.ElapsedMilliseconds,
                ("blockCount", document.Blocks.Count),
                ("characterCount", document.Blocks.Sum(block => block.Runs.Sum(run => run.Text.Length))));
            var textCharacterCount = document.Blocks.Sum(
                block => block.Runs.Sum(run => run.Text.Length));
            // Notes with at least 50,000 blocks or 1,000,000 characters only receive an extra
            // trace mark. They load the same way as any other note.
            if (document.Blocks.Count >= 50000 ||
                textCharacterCount >= 1000000)
            {
                NoteOpenTrace.Mark(
                    noteOpenOperationId ?? Guid.Empty,
                    "extreme-note-materialization",
                    0L,
                    ("blockCount", document.Blocks.Count),
                    ("characterCount", textCharacterCount),
                    ("generation", materializationGeneration));
            }
            if (!IsCurrentPrimaryMaterialization(
                materializationGeneration,
                _primaryTab))
            {
                NoteOpenTrace.Discard(
                    noteOpenOperationId,
                    "stale-before-rich-conversion");
                CrashDiagnosticJournal.Record(
                    "workspace-primary-materialization-skipped",
                    ("reason", "stale-before-rich-conversion"),
                    ("generation", materializationGeneration));
                return;
            }
            var flowConversion = Stopwatch.StartNew();
            // Without a tab, the editor gets an empty single-paragraph document. Embedded-note
            // clicks and presentations are routed through the tab and the shell.
            var flowDocument = _primaryTab == null
                ? new FlowDocument(new Paragraph())
                : RichTextDocumentAdapter.ToFlowDocument(document, _primaryTab.ResolveAssetPath, true,
                    childId => FocusOrOpenEmbedded(_primaryTab, childId),
                    childId => _shell?.GetEmbeddedPresentation(childId));
            NoteOpenTrace.Mark(
                noteOpenOperationId ?? Guid.Empty,
                "rich-document-conversion",
                flowConversion.ElapsedMilliseconds,
                ("blockCount", document.Blocks.Count));
            var assignment = Stopwatch.StartNew();
            if (!IsCurrentPrimaryMaterialization(
                materializationGeneration,
                _primaryTab))
            {
                NoteOpenTrace.Discard(
                    noteOpenOperationId,
                    "stale-before-document-assignment");
                CrashDiagnosticJournal.Record(
                    "workspace-primary-materialization-discarded",
                    ("reason", "stale-after-conversion"),
                    ("generation", materializationGeneration));
                return;
            }
            // The FlowDocument is assigned only after the final check passes, so an outdated
            // conversion never reaches the editor.
            PrimaryEditor.Document = flowDocument;
            ApplyEditorProofing(PrimaryEditor, retag: false);
            if (targetTab is not null)
            {
                NoteOpenTrace.BoundaryForNote(
                    targetTab.NoteId,
                    "document-assignment-complete",
                    materializationGeneration);
            }
            // The note id and revision recorded here are what the notification callback compares
            // against to decide whether a reload is needed.
            _lastPrimaryDocumentNoteId = _primaryTab?.NoteId;
            _lastPrimaryDocumentRevision = _primaryTab?.Note.DocumentSession.Revision ?? -1;
            NoteOpenTrace.Mark(
                noteOpenOperationId ?? Guid.Empty,
                "document-assignment",
                assignment.ElapsedMilliseconds);
            // Without a tab, the editor is read-only.
            PrimaryEditor.IsReadOnly = _primaryTab?.IsReadOnly ?? true;
            WireChecklistCheckboxes(PrimaryEditor);
            ResetAutomaticLinkTracking(primary: true);
        }
        finally { _loadingPrimary = false; }
        // Runs after _loadingPrimary is cleared, so the derived refresh and the theme pass happen
        // as ordinary work.
        var derivedRefresh = Stopwatch.StartNew();
        _primaryTab?.RefreshDerived();
        NoteOpenTrace.Mark(
            noteOpenOperationId ?? Guid.Empty,
            "derived-refresh",
            derivedRefresh.ElapsedMilliseconds);
        var theme = Stopwatch.StartNew();
        ApplyDocumentTheme(PrimaryEditor.Document);
        NoteOpenTrace.Mark(
            noteOpenOperationId ?? Guid.Empty,
            "theme-formatting-editor-state",
            theme.ElapsedMilliseconds);
        var readyNoteId = _primaryTab?.Note.Id;
        NoteOpenTrace.Mark(
            noteOpenOperationId ?? Guid.Empty,
            "load-primary-end",
            0L);
        // Readiness is reported once the editor has rendered, the first point
        // at which the opened note is visible.
        Dispatcher.BeginInvoke(() =>
        {
            // Posted at Render priority, so readiness is reported after the newly assigned
            // document has rendered.
            if (Window.GetWindow(this)?.DataContext is HomeViewModel home)
                home.NotifyPrimaryTabVisuallyReady(readyNoteId);
            NoteOpenTrace.Complete(readyNoteId ?? Guid.Empty, noteOpenOperationId);
        }, DispatcherPriority.Render);
        // Fetches metadata that has not been loaded yet. This can trigger one more reload once
        // images can be resolved.
        LoadShownTabDetails(_primaryTab);
    }

    /// <summary>Loads a shown tab's versions, Embedded Notes and image paths once, then redraws its images.</summary>
    private async void LoadShownTabDetails(WorkspaceTabViewModel? tab)
    {
        if (_shell is null || tab is null || tab.HasLoadedMetadata)
            return;
        await _shell.EnsureHistoryLoadedAsync(tab).ConfigureAwait(true);
        if (!tab.HasLoadedMetadata || !RichTextDocumentCodec.EnumerateBlocks(tab.LoadDocument()).Any(block => block.Type == "image"))
            return;
        if (ReferenceEquals(tab, _primaryTab))
            LoadPrimaryTab();
        else if (ReferenceEquals(tab, _secondaryTab))
            LoadSecondaryTab();
    }
    
    /// <summary>
    /// Marks the editor as busy only when the window's DataContext is a HomeViewModel. Otherwise it
    /// does nothing.
    /// </summary>
    private void ReportEditorActivity()
    {
        if (Window.GetWindow(this)?.DataContext is HomeViewModel home)
            home.SetEditorBusy(true);
    }

    /// <summary>
    /// Unlike the primary load, this load has no generation check. The column widths follow the
    /// split ratio: with 0.6, the main pane gets 0.6*, the split pane 0.4* and the divider 5
    /// pixels. Without a split, the main pane gets 1* and both other columns get zero width.
    /// </summary>
    private void LoadSecondaryTab(bool flushCurrent = true)
    {
        DismissPasteOptions();
        if (flushCurrent)
        {
            ApplyPendingTextStyle();
            FlushSecondaryEditor(true);
        }
        if (_secondaryTab is not null)
        {
            _secondaryTab.Note.DocumentSession.Changed -= OnSecondarySessionChanged;
            _secondaryTab.PropertyChanged -= OnActiveTabPropertyChanged;
        }
        _secondaryTab = _shell?.SplitTab;
        // Recorded at once, so SplitTab and HasSplit notifications can tell whether the split note
        // changed.
        _lastSecondaryDocumentNoteId = _secondaryTab?.NoteId;
        if (_secondaryTab is not null)
        {
            _secondaryTab.Note.DocumentSession.Changed += OnSecondarySessionChanged;
            _secondaryTab.PropertyChanged += OnActiveTabPropertyChanged;
        }
        var hasSplit = _secondaryTab is not null;
        SplitDividerColumn.Width = hasSplit ? new GridLength(5) : new GridLength(0);
        var ratio = _shell?.SplitRatio ?? 0.5;
        MainEditorColumn.Width = hasSplit ? new GridLength(ratio, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        SplitEditorColumn.Width = hasSplit ? new GridLength(1 - ratio, GridUnitType.Star) : new GridLength(0);
        _loadingSecondary = true;
        try
        {
            // Embedded-note clicks in the split editor are resolved through the split tab.
            SecondaryEditor.Document = _secondaryTab == null
                ? new FlowDocument(new Paragraph())
                : RichTextDocumentAdapter.ToFlowDocument(_secondaryTab.LoadDocument(), _secondaryTab.ResolveAssetPath, true,
                    childId => FocusOrOpenEmbedded(_secondaryTab, childId),
                    childId => _shell?.GetEmbeddedPresentation(childId));
            SecondaryEditor.IsReadOnly = _secondaryTab?.IsReadOnly ?? true;
            WireChecklistCheckboxes(SecondaryEditor);
            ResetAutomaticLinkTracking(primary: false);
        }
        finally { _loadingSecondary = false; }
        ApplyDocumentTheme(SecondaryEditor.Document);
        FocusSplitRenameEditorIfRenaming(_secondaryTab);
        LoadShownTabDetails(_secondaryTab);
    }

    /// <summary>
    /// The rename state is checked again at Input priority, because the rename may end before the
    /// posted callback runs. The split title box is focused only while it is visible.
    /// </summary>
    private void FocusSplitRenameEditorIfRenaming(WorkspaceTabViewModel? tab)
    {
        if (tab?.Note.IsRenamingTitle != true)
            return;
        Dispatcher.BeginInvoke(() =>
        {
            var note = tab.Note;
            if (note is null || !note.IsRenamingTitle)
                return;
            var title = SplitRenameEditor;
            if (title.Visibility != Visibility.Visible)
                return;
            title.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            _lastFocusedEditor = SecondaryEditor;
            title.Focus();
            title.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Removes the handlers from both tabs and releases their document sessions. The primary
    /// session is released with this view as the key and the secondary session with
    /// SecondaryEditor.
    /// </summary>
    private void DetachTabSessions()
    {
        if (_primaryTab is not null)
        {
            _primaryTab.Note.DocumentSession.Changed -= OnPrimarySessionChanged;
            _primaryTab.PropertyChanged -= OnActiveTabPropertyChanged;
            _primaryTab.Note.DocumentSession.Release(this);
        }
        if (_secondaryTab is not null)
        {
            _secondaryTab.Note.DocumentSession.Changed -= OnSecondarySessionChanged;
            _secondaryTab.PropertyChanged -= OnActiveTabPropertyChanged;
            _secondaryTab.Note.DocumentSession.Release(SecondaryEditor);
        }
        _primaryTab = null;
        _secondaryTab = null;
    }
}
