/*
 * Holds the state of a tabbed note workspace window and exposes it to a WPF view through bindable
 * properties and commands. Notes are grouped into context sessions. Each session has its own tab
 * list, an active primary tab and an optional split tab, which must be an embedded child of that
 * primary note; the shell's ActiveTab, SplitTab and layout properties read and write whichever
 * session is active. Saving, note creation, imports and reference removal are handed to functions
 * passed to the constructor. An empty session can show a writable blank, which
 * MaterializeWritableBlankAsync turns into a real note. Restore and Snapshot convert sessions to
 * and from WorkspaceState, and most mutations end by raising navigation property changes and
 * StateChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using NoteRoost.Services;
using System.Windows.Data;
using System.Windows.Input;
using System.Linq;
using Roost.Core.Models;

namespace NoteRoost.ViewModels;

/// <summary>
/// Setters in this class treat a false result from the base SetProperty as "no change" and then
/// skip their dependent notifications and the StateChanged event.
/// </summary>
public sealed class WorkspaceShellViewModel : ObservableObject
{
    /// <summary>
    /// Opens a note in the compact presentation; OpenCompactCommand passes it the active tab's
    /// note, materializing a writable blank first when there is no tab.
    /// </summary>
    private readonly Func<GeneralNoteViewModel, Task> _openCompact;
    /// <summary>
    /// Persists a tab's note. It is awaited before a tab, a context or the whole workspace closes,
    /// and it also backs SaveNowCommand and CommitTitleAsync.
    /// </summary>
    private readonly Func<WorkspaceTabViewModel, Task> _flush;
    /// <summary>
    /// Receives the tab, a block index and a character offset, and creates a child note at that
    /// position; CreateSubnoteCommand and CreateEmbeddedNoteAsync both route through it.
    /// </summary>
    private readonly Func<WorkspaceTabViewModel, int, int, Task> _createSubnote;
    private readonly Func<WorkspaceTabViewModel, Task> _createVersion;
    private readonly Func<WorkspaceTabViewModel, Task> _refreshMetadata;
    /// <summary>
    /// Produces a document block from an image file path at the given position, or null; the
    /// default returns null.
    /// </summary>
    private readonly Func<WorkspaceTabViewModel, string, int, int, Task<RichTextBlock?>> _importImage;
    private readonly Func<WorkspaceTabViewModel, ClipboardAssetContent, int, Task<WorkspaceImportedAsset?>> _importPastedAsset;
    private readonly Func<WorkspaceTabViewModel, string, bool, Task> _createSubnoteFromHeading;
    private readonly Func<WorkspaceTabViewModel, string, Task> _removeAssetReference;
    private readonly Func<WorkspaceTabViewModel, string, Guid, Task> _removeEmbeddedReference;
    /// <summary>
    /// Writes an edited document into a tab; the default applies it straight to the tab with
    /// history preserved, so edits still land when no handler is supplied.
    /// </summary>
    private readonly Func<WorkspaceTabViewModel, RichTextDocument, Task> _applyDocumentEdit;
    /// <summary>
    /// Opens an embedded note in the split pane; both OpenEmbeddedNoteInSplitAsync and
    /// FocusOrOpenEmbeddedAsync call it with the note id.
    /// </summary>
    private readonly Func<Guid, Task> _openWorkspaceSplit;
    /// <summary>
    /// Creates the note that EnsureFallbackAsync opens when a context, or the whole workspace,
    /// would otherwise be empty; without a factory it returns a faulted task, which reaches the
    /// awaiting caller.
    /// </summary>
    private readonly Func<Guid?, Task<GeneralNoteViewModel>> _createWorkspaceFallback;
    private readonly Func<Guid?, Task<GeneralNoteViewModel>> _createWorkspaceNote;
    /// <summary>
    /// Reports whether a note is open in compact form; GetEmbeddedPresentation reads it to label
    /// where an embedded note is shown.
    /// </summary>
    private readonly Func<Guid, bool> _isCompactOpen;
    /// <summary>
    /// Turns the writable blank into a real note tab given the typed text and the allow-empty flag;
    /// a null result means nothing was created.
    /// </summary>
    private readonly Func<string, bool, Task<WorkspaceTabViewModel?>> _materializeWritableBlank;
    /// <summary>
    /// Set while EnsureFallbackAsync awaits the fallback factory, so a second call arriving during
    /// that await returns at once instead of creating another note.
    /// </summary>
    private bool _ensuringFallback;
    /// <summary>
    /// True while the window shows a blank instead of a note; it feeds HasWritableBlank, IsVisible
    /// and the title.
    /// </summary>
    private bool _emptyContextSelected;
    /// <summary>
    /// Tracks which pane has focus, the active tab or the split tab. FocusedTab falls back to
    /// ActiveTab when this is null, and the setters and event handlers reset it whenever the tab it
    /// points at stops being shown.
    /// </summary>
    private WorkspaceTabViewModel? _focusedPaneTab;
    private string _panelMode = "outline";
    private double _zoomPercent = 100;
    private bool _wordWrap = true;
    private WorkspaceTheme _theme;
    /// <summary>
    /// Returned by Tabs when no session is active, so bindings see an empty collection rather than
    /// null.
    /// </summary>
    private readonly ObservableCollection<WorkspaceTabViewModel> _emptyTabs = [];
    /// <summary>
    /// The context reported as active outside the workspace; it is pushed into every tab and used
    /// to flag sessions as IsExternalActive, including sessions created later.
    /// </summary>
    private Guid? _activeExternalContextId;
    private WorkspaceContextSessionViewModel? _activeContext;
    /// <summary>
    /// Which kind of blank is on offer; None means no writable blank even when EmptyContextSelected
    /// is true.
    /// </summary>
    private WorkspaceWritableBlankKind _writableBlankKind;
    private string _writableBlankDisplayName = "General";
    private string _writableBlankPlaceholder = "Click to start a note…";
    /// <summary>
    /// Guards MaterializeWritableBlankAsync across its await, so fast repeated typing cannot create
    /// two notes from one blank.
    /// </summary>
    private bool _materializingWritableBlank;
    private bool _isContextSwitcherPopupOpen;
    private string _contextSwitcherSearchText = string.Empty;

    /// <summary>
    /// Every session, hidden ones included. Hidden attached sessions keep their tabs here and are
    /// filtered out of VisibleContexts and SwitcherContexts.
    /// </summary>
    public ObservableCollection<WorkspaceContextSessionViewModel> Contexts { get; } = [];
    /// <summary>
    /// A rebuilt copy of the visible sessions, most recently activated first, for the context
    /// switcher popup.
    /// </summary>
    public ObservableCollection<WorkspaceContextSessionViewModel> SwitcherContexts { get; } = [];

    /// <summary>
    /// Only openCompact and flush are required. Each omitted delegate gets a default that does
    /// nothing or returns null, except the fallback factory, which fails, and the note factory,
    /// which reuses the fallback factory.
    /// </summary>
    public WorkspaceShellViewModel(
        Func<GeneralNoteViewModel, Task> openCompact,
        Func<WorkspaceTabViewModel, Task> flush,
        Func<WorkspaceTabViewModel, int, int, Task>? createSubnote = null,
        Func<WorkspaceTabViewModel, Task>? createVersion = null,
        Func<WorkspaceTabViewModel, Task>? refreshMetadata = null,
        Func<WorkspaceTabViewModel, string, int, int, Task<RichTextBlock?>>? importImage = null,
        Func<WorkspaceTabViewModel, string, bool, Task>? createSubnoteFromHeading = null,
        Func<WorkspaceTabViewModel, string, Task>? removeAssetReference = null,
        Func<WorkspaceTabViewModel, string, Guid, Task>? removeEmbeddedReference = null,
        Func<Guid, Task>? openWorkspaceSplit = null,
        Func<Guid?, Task<GeneralNoteViewModel>>? createWorkspaceFallback = null,
        Func<Guid, bool>? isCompactOpen = null,
        Func<WorkspaceTabViewModel, RichTextDocument, Task>? applyDocumentEdit = null,
        Func<string, bool, Task<WorkspaceTabViewModel?>>? materializeWritableBlank = null,
        Func<Guid?, Task<GeneralNoteViewModel>>? createWorkspaceNote = null,
        Func<Task>? smartNewNote = null,
        Func<WorkspaceTabViewModel, ClipboardAssetContent, int, Task<WorkspaceImportedAsset?>>? importPastedAsset = null)
    {
        _openCompact = openCompact; _flush = flush;
        _createSubnote = createSubnote ?? ((_, _, _) => Task.CompletedTask);
        _createVersion = createVersion ?? (_ => Task.CompletedTask);
        _refreshMetadata = refreshMetadata ?? (_ => Task.CompletedTask);
        _importImage = importImage ?? ((_, _, _, _) => Task.FromResult<RichTextBlock?>(null));
        _importPastedAsset = importPastedAsset ?? ((_, _, _) => Task.FromResult<WorkspaceImportedAsset?>(null));
        _createSubnoteFromHeading = createSubnoteFromHeading ?? ((_, _, _) => Task.CompletedTask);
        _removeAssetReference = removeAssetReference ?? ((_, _) => Task.CompletedTask);
        _removeEmbeddedReference = removeEmbeddedReference ?? ((_, _, _) => Task.CompletedTask);
        // The default edit handler updates the tab's document directly, passing the tab itself as
        // the second argument and preserving text history.
        _applyDocumentEdit = applyDocumentEdit ?? ((tab, document) => { tab.UpdateDocument(document, tab, NoteTextHistoryUpdate.Preserve); return Task.CompletedTask; });
        _openWorkspaceSplit = openWorkspaceSplit ?? (_ => Task.CompletedTask);
        _createWorkspaceFallback = createWorkspaceFallback ?? (_ => Task.FromException<GeneralNoteViewModel>(new InvalidOperationException("No Workspace fallback-note factory is configured.")));
        // With neither factory supplied, CreateNoteInContextAsync and EnsureFallbackAsync receive
        // the faulted task from the fallback default.
        _createWorkspaceNote = createWorkspaceNote ?? _createWorkspaceFallback;
        _isCompactOpen = isCompactOpen ?? (_ => false);
        _materializeWritableBlank = materializeWritableBlank ?? ((_, _) => Task.FromResult<WorkspaceTabViewModel?>(null));
        // A view over Contexts that hides sessions with IsHidden set. A WPF collection view does
        // not re-filter when an item's property changes, so every path that flips IsHidden follows
        // it with VisibleContexts.Refresh.
        VisibleContexts = new ListCollectionView(Contexts); VisibleContexts.Filter = item => item is WorkspaceContextSessionViewModel c && !c.IsHidden;
        RefreshSwitcherContexts();
        // Parameters that are not tabs become null, which CloseTabAsync ignores.
        CloseTabCommand = new AsyncParameterCommand(parameter => CloseTabAsync(parameter is WorkspaceTabViewModel tab ? tab : null));
        // The target session's split is cleared before it is activated, so a session picked from
        // the list opens with a single pane.
        ActivateContextCommand = new RelayCommand(parameter => { if (parameter is WorkspaceContextSessionViewModel context) { context.SplitTab = null; ActiveContext = context; } });

        // General is the session whose ContextId is null. When no such session exists,
        // SelectEmptyContext creates it and shows the General writable blank.
        SwitchToGeneralCommand = new RelayCommand(_ =>
        {
            var general = Contexts.FirstOrDefault(context => context.ContextId is null);
            if (general is not null)
            {
                general.SplitTab = null;
                ActiveContext = general;
                return;
            }
            SelectEmptyContext(null, "General");
        });
        ClearContextSwitcherSearchCommand = new RelayCommand(_ => ContextSwitcherSearchText = string.Empty);
        CloseContextCommand = new AsyncParameterCommand(parameter => CloseContextAsync(parameter as WorkspaceContextSessionViewModel));
        ActivateTabCommand = new RelayCommand(parameter => { if (parameter is WorkspaceTabViewModel tab) ActiveTab = tab; });
        // With no active tab but a writable blank showing, an empty note is materialized first
        // (allowEmpty true), so there is a note to open in compact form; if materialization yields
        // null, nothing opens.
        OpenCompactCommand = new AsyncRelayCommand(async () => { var tab = ActiveTab; if (tab is null && HasWritableBlank) tab = await MaterializeWritableBlankAsync(string.Empty, true).ConfigureAwait(true); if (tab is not null) await _openCompact(tab.Note).ConfigureAwait(true); });
        // Saves the focused pane's tab, which is the split tab when the split has focus.
        SaveNowCommand = new AsyncRelayCommand(() => FocusedTab is null ? Task.CompletedTask : _flush(FocusedTab));
        CloseWorkspaceCommand = new AsyncRelayCommand(CloseAllAsync);
        NextTabCommand = new RelayCommand(_ => SelectRelative(1));
        PreviousTabCommand = new RelayCommand(_ => SelectRelative(-1));
        NextContextCommand = new RelayCommand(_ => SelectRelativeContext(1));
        PreviousContextCommand = new RelayCommand(_ => SelectRelativeContext(-1));
        ToggleOutlineCommand = new RelayCommand(_ => OutlineVisible = !OutlineVisible);
        CloseSplitCommand = new RelayCommand(_ => SplitTab = null);
        SwapPanesCommand = new RelayCommand(_ => { }, _ => false);
        // Zoom moves in steps of 10 and the ZoomPercent setter clamps it to 50–200: at 195,
        // zooming in stores 200, and another zoom in leaves 200 unchanged.
        ZoomInCommand = new RelayCommand(_ => ZoomPercent += 10);
        ZoomOutCommand = new RelayCommand(_ => ZoomPercent -= 10);
        ResetZoomCommand = new RelayCommand(_ => ZoomPercent = 100);
        ToggleWordWrapCommand = new RelayCommand(_ => WordWrap = !WordWrap);
        SetThemeCommand = new RelayCommand(SetTheme);
        // A null parameter resets the panel to "outline"; any other value is stored as its string
        // form without checking.
        SetPanelModeCommand = new RelayCommand(parameter => PanelMode = parameter?.ToString() ?? "outline");
        // Targets the end of the document: five blocks give block index 4 with offset
        // int.MaxValue, and an empty document gives index 0 because of Math.Max.
        CreateSubnoteCommand = new AsyncRelayCommand(() => FocusedTab is null ? Task.CompletedTask : _createSubnote(FocusedTab, Math.Max(0, FocusedTab.LoadDocument().Blocks.Count - 1), int.MaxValue));
        CreateVersionCommand = new AsyncRelayCommand(() => FocusedTab is null ? Task.CompletedTask : _createVersion(FocusedTab));
        RefreshMetadataCommand = new AsyncRelayCommand(() => FocusedTab is null ? Task.CompletedTask : _refreshMetadata(FocusedTab));
        // A supplied smart-new-note handler replaces the default, which creates a note in the
        // active session's context and starts renaming it.
        NewNoteCommand = new AsyncRelayCommand(smartNewNote ?? CreateNoteForActiveContextAsync);
    }
    /// <summary>
    /// Raised after changes to sessions, tabs, split, layout, zoom, word wrap or theme; handlers
    /// are not told what changed.
    /// </summary>
    public event EventHandler? StateChanged;
    public ICollectionView VisibleContexts { get; }

    /// <summary>
    /// Clears and refills SwitcherContexts rather than sorting it in place; it runs after
    /// visibility changes and after each activation so the order follows LastActivated.
    /// </summary>
    private void RefreshSwitcherContexts()
    {
        var ordered = Contexts.Where(context => !context.IsHidden)
            .OrderByDescending(context => context.LastActivated).ToList();
        SwitcherContexts.Clear();
        foreach (var context in ordered) SwitcherContexts.Add(context);
    }

    /// <summary>
    /// Returns the most recently activated visible session that matches the search, or the first in
    /// the list when the search is blank, or null when nothing matches.
    /// </summary>
    public WorkspaceContextSessionViewModel? FirstSwitcherSearchMatch()
        => SwitcherContexts.FirstOrDefault(MatchesSwitcherSearch);

    public bool IsContextSwitcherPopupOpen
    {
        get => _isContextSwitcherPopupOpen;
        // Opening the popup always starts with an empty search; closing it leaves the text as it
        // is.
        set { if (!SetProperty(ref _isContextSwitcherPopupOpen, value)) return; if (value) ContextSwitcherSearchText = string.Empty; }
    }

    public string ContextSwitcherSearchText
    {
        get => _contextSwitcherSearchText;
        // HasContextSwitcherSearchText is computed, so it is raised here whenever the text
        // changes.
        set { if (!SetProperty(ref _contextSwitcherSearchText, value)) return; OnPropertyChanged(nameof(HasContextSwitcherSearchText)); }
    }

    public bool HasContextSwitcherSearchText => !string.IsNullOrEmpty(_contextSwitcherSearchText);
    public bool IsGeneralActive => ActiveContext?.ContextId is null;
    public string GeneralSwitcherLabel => IsGeneralActive ? "● General" : "○ General";

    /// <summary>
    /// Whitespace-only text matches every session. Otherwise the trimmed text must appear, ignoring
    /// case, in the display name or the application name: " mail " matches an application named
    /// "Mail client".
    /// </summary>
    private bool MatchesSwitcherSearch(WorkspaceContextSessionViewModel context)
    {
        if (string.IsNullOrWhiteSpace(_contextSwitcherSearchText)) return true;
        var search = _contextSwitcherSearchText.Trim();
        return context.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || context.ApplicationDisplayName.Contains(search, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Always the active session's live collection, so NotifyNavigationState raises Tabs whenever
    /// the active session may have changed.
    /// </summary>
    public ObservableCollection<WorkspaceTabViewModel> Tabs => ActiveContext?.Tabs ?? _emptyTabs;
    public bool EmptyContextSelected
    {
        get => _emptyContextSelected;
        // Several computed properties depend on this flag, so each real change raises them all and
        // StateChanged.
        private set { if (!SetProperty(ref _emptyContextSelected, value)) return; OnPropertyChanged(nameof(IsVisible)); OnPropertyChanged(nameof(HasWritableBlank)); OnPropertyChanged(nameof(WindowTitle)); OnPropertyChanged(nameof(ContextSwitcherLabel)); StateChanged?.Invoke(this, EventArgs.Empty); }
    }
    public WorkspaceWritableBlankKind WritableBlankKind
    {
        get => _writableBlankKind;
        // A change of kind can switch HasWritableBlank on or off, which in turn changes the title
        // and the switcher label.
        private set { if (!SetProperty(ref _writableBlankKind, value)) return; OnPropertyChanged(nameof(HasWritableBlank)); OnPropertyChanged(nameof(WindowTitle)); OnPropertyChanged(nameof(ContextSwitcherLabel)); }
    }
    public bool HasWritableBlank => EmptyContextSelected && WritableBlankKind != WorkspaceWritableBlankKind.None;
    public string WritableBlankDisplayName
    {
        get => _writableBlankDisplayName;
        private set { if (!SetProperty(ref _writableBlankDisplayName, value)) return; OnPropertyChanged(nameof(WindowTitle)); OnPropertyChanged(nameof(ContextSwitcherLabel)); }
    }
    public string WritableBlankPlaceholder { get => _writableBlankPlaceholder; private set => SetProperty(ref _writableBlankPlaceholder, value); }
    /// <summary>
    /// True when a blank is selected or any visible session has a tab or a split; a hidden session
    /// with tabs does not count.
    /// </summary>
    public bool IsVisible => EmptyContextSelected || Contexts.Any(context => !context.IsHidden && (context.Tabs.Count > 0 || context.SplitTab is not null));

    /// <summary>
    /// Shows a context and sets up its writable blank, with a null id meaning General.
    /// EmptyContextSelected becomes true only when that session has no active tab, so a session
    /// that already holds notes shows them, although WritableBlankKind and the placeholder are
    /// still set.
    /// </summary>
    public void SelectEmptyContext(Guid? contextId, string displayName)
    {
        var context = GetOrCreateContext(contextId, displayName); context.IsHidden = false; ActiveContext = context;
        WritableBlankKind = contextId is null ? WorkspaceWritableBlankKind.General : WorkspaceWritableBlankKind.AttachedWork;
        WritableBlankDisplayName = displayName;
        WritableBlankPlaceholder = contextId is null ? "Click to start a note…" : $"Click to start a note for {displayName}…";
        EmptyContextSelected = ActiveTab is null; NotifyNavigationState();
    }

    /// <summary>
    /// Shows a blank for detected work without creating a session: clearing the active context
    /// makes Tabs return the empty collection, while the title and switcher label use displayName.
    /// </summary>
    public void SelectDetectedWorkBlank(string displayName)
    {
        SplitTab = null;
        ActiveContext = null;
        WritableBlankKind = WorkspaceWritableBlankKind.DetectedWork;
        WritableBlankDisplayName = displayName;
        WritableBlankPlaceholder = $"Click to start a note for {displayName}…";
        EmptyContextSelected = true;
        NotifyNavigationState();
    }

    /// <summary>
    /// Returns the current ActiveTab unchanged when no blank is shown, a materialization is already
    /// running, or the text is empty and allowEmpty is false. Typing "a" calls the delegate with
    /// "a"; a call with "" and allowEmpty false just returns ActiveTab. The blank state is cleared
    /// only when the delegate returns a tab, so a null result leaves the blank in place.
    /// </summary>
    public async Task<WorkspaceTabViewModel?> MaterializeWritableBlankAsync(string initialText, bool allowEmpty = false)
    {
        if (!HasWritableBlank || _materializingWritableBlank || (!allowEmpty && string.IsNullOrEmpty(initialText))) return ActiveTab;
        _materializingWritableBlank = true;
        try { var tab = await _materializeWritableBlank(initialText, allowEmpty).ConfigureAwait(true); if (tab is not null) { WritableBlankKind = WorkspaceWritableBlankKind.None; EmptyContextSelected = false; } return tab; }
        finally { _materializingWritableBlank = false; }
    }

    /// <summary>
    /// The blank's name takes precedence over the session name, and "General" is used when neither
    /// applies.
    /// </summary>
    public string WindowTitle => "ClingNote — " + (HasWritableBlank ? WritableBlankDisplayName : ActiveContext?.DisplayName ?? "General");
    public int VisibleContextCount => Contexts.Count(context => !context.IsHidden);
    /// <summary>
    /// Visible sessions other than the current one, never below zero: three visible sessions give
    /// 2, and none gives 0.
    /// </summary>
    public int OtherContextCount => Math.Max(0, VisibleContextCount - 1);
    public bool HasMultipleOpenNotes => Tabs.Count >= 2;
    public bool ShowsSingleNoteInBreadcrumb => Tabs.Count == 1 && ActiveTab is not null;
    public string ActiveApplicationName => ActiveContext?.ApplicationDisplayName ?? "ClingNote";
    /// <summary>
    /// Built from the active name, a dropdown marker when more than one session is visible, and a
    /// count of the others: active "Project" with three visible sessions gives "Project ▾   +2",
    /// and a single session gives just "Project".
    /// </summary>
    public string ContextSwitcherLabel
    {
        get
        {
            var active = HasWritableBlank
                ? NoteTitleSanitizer.CollapseForDisplay(WritableBlankDisplayName)
                : ActiveContext?.ClampedDisplayName ?? "General";
            var suffix = VisibleContextCount > 1 ? " ▾" : string.Empty;
            var other = OtherContextCount > 0 ? $"   +{OtherContextCount}" : string.Empty;
            return active + suffix + other;
        }
    }
    public bool HasActiveTab => ActiveTab is not null;
    public bool HasSplit => SplitTab is not null;
    /// <summary>
    /// The tab that commands such as save, subnote and version act on.
    /// </summary>
    public WorkspaceTabViewModel? FocusedTab => _focusedPaneTab ?? ActiveTab;
    /// <summary>
    /// Switching sessions first repairs the incoming session: an embedded note cannot stay its
    /// active tab, and a split is dropped unless it is an embedded child of the resulting active
    /// tab. Then the old session is deselected, and the new one is un-hidden, selected and marked
    /// activated. Focus returns to the primary pane, and every dependent property and both context
    /// lists are refreshed.
    /// </summary>
    public WorkspaceContextSessionViewModel? ActiveContext
    {
        get => _activeContext;
        set
        {
            if (ReferenceEquals(_activeContext, value)) return;
            if (_activeContext is not null) _activeContext.IsSelected = false;
            if (value is not null)
            {
                // The first non-embedded tab takes over, or none when every tab is embedded.
                if (value.ActiveTab?.IsEmbeddedNote == true)
                    value.ActiveTab = value.Tabs.FirstOrDefault(tab => !tab.IsEmbeddedNote);
                var split = value.SplitTab;
                // This check runs after the active tab repair, so a split whose parent was just
                // replaced is dropped too.
                if (split is not null && (!split.IsEmbeddedNote || value.ActiveTab is null || split.Note.LibraryParentNoteId != value.ActiveTab.NoteId))
                    value.SplitTab = null;
            }
            _activeContext = value;
            if (_activeContext is not null)
            {
                _activeContext.IsHidden = false;
                _activeContext.IsSelected = true;
                _activeContext.MarkActivated();
            }
            // A session switch always puts focus on the primary pane; it is null when the session
            // has no active tab.
            _focusedPaneTab = _activeContext?.ActiveTab;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Tabs));
            OnPropertyChanged(nameof(ActiveTab));
            OnPropertyChanged(nameof(SplitTab));
            OnPropertyChanged(nameof(HasActiveTab)); OnPropertyChanged(nameof(HasSplit)); OnPropertyChanged(nameof(FocusedTab));
            OnPropertyChanged(nameof(OutlineVisible)); OnPropertyChanged(nameof(SplitRatio)); OnPropertyChanged(nameof(SidebarWidth)); OnPropertyChanged(nameof(WindowTitle)); OnPropertyChanged(nameof(IsGeneralActive)); OnPropertyChanged(nameof(GeneralSwitcherLabel));
            NotifyNavigationState();
            VisibleContexts.Refresh();
            RefreshSwitcherContexts();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Writes through to the active session and is ignored when no session is active. An embedded
    /// note throws. A split that is not a child of the new tab is closed, while a split whose
    /// parent is the new tab stays. Focus moves to the new tab, and trace boundaries for the note
    /// bracket the assignment.
    /// </summary>
    public WorkspaceTabViewModel? ActiveTab
    {
        get => ActiveContext?.ActiveTab;
        set
        {
            if (ActiveContext is null || ReferenceEquals(ActiveContext.ActiveTab, value)) return;
            if (value?.IsEmbeddedNote == true) throw new InvalidOperationException("An Embedded Note cannot become the primary Workspace note.");
            var split = ActiveContext.SplitTab;
            if (split is not null && split.Note.LibraryParentNoteId != value?.NoteId)
                ActiveContext.SplitTab = null;
            if (value is not null) NoteOpenTrace.BoundaryForNote(value.NoteId, "active-tab-setter-begin");
            ActiveContext.ActiveTab = value; _focusedPaneTab = value;
            if (value is not null) NoteOpenTrace.BoundaryForNote(value.NoteId, "active-tab-setter-end");
            OnPropertyChanged(); OnPropertyChanged(nameof(SplitTab)); OnPropertyChanged(nameof(HasSplit)); OnPropertyChanged(nameof(HasActiveTab)); OnPropertyChanged(nameof(FocusedTab)); NotifyNavigationState(); StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Only an embedded note whose LibraryParentNoteId equals the active tab's NoteId may become
    /// the split; anything else throws. The replaced split is detached after the session stops
    /// referencing it, and when focus was on that split and the split is closed, focus moves back
    /// to the active tab.
    /// </summary>
    public WorkspaceTabViewModel? SplitTab
    {
        get => ActiveContext?.SplitTab;
        set
        {
            if (ActiveContext is null || ReferenceEquals(ActiveContext.SplitTab, value)) return;
            if (value is not null && (!value.IsEmbeddedNote || ActiveTab is null || value.Note.LibraryParentNoteId != ActiveTab.NoteId))
                throw new InvalidOperationException("The secondary Workspace note must be owned by the primary standalone note.");
            var previous = ActiveContext.SplitTab;
            ActiveContext.SplitTab = value;
            previous?.Detach();
            if (value is null && ReferenceEquals(_focusedPaneTab, previous)) { _focusedPaneTab = ActiveTab; OnPropertyChanged(nameof(FocusedTab)); }
            OnPropertyChanged(); OnPropertyChanged(nameof(HasSplit)); StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// The outline's visibility is stored per session; it reads true and ignores writes while no
    /// session is active.
    /// </summary>
    public bool OutlineVisible
    {
        get => ActiveContext?.SidebarVisible ?? true;
        set { if (ActiveContext is null || ActiveContext.SidebarVisible == value) return; ActiveContext.SidebarVisible = value; OnPropertyChanged(); StateChanged?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// Unlike SplitRatio, SidebarWidth and OutlineVisible, which belong to each session, panel
    /// mode, zoom, word wrap and theme are shared by the whole workspace.
    /// </summary>
    public string PanelMode { get => _panelMode; set { if (SetProperty(ref _panelMode, value)) StateChanged?.Invoke(this, EventArgs.Empty); } }
    /// <summary>
    /// The value is clamped before comparison, so 250 stores 200, and setting 200 again raises
    /// nothing.
    /// </summary>
    public double ZoomPercent { get => _zoomPercent; set { var clamped = Math.Clamp(value, 50, 200); if (SetProperty(ref _zoomPercent, clamped)) StateChanged?.Invoke(this, EventArgs.Empty); } }
    public bool WordWrap { get => _wordWrap; set { if (SetProperty(ref _wordWrap, value)) StateChanged?.Invoke(this, EventArgs.Empty); } }
    public WorkspaceTheme Theme { get => _theme; set { if (!SetProperty(ref _theme, value)) return; OnPropertyChanged(nameof(CurrentTheme)); StateChanged?.Invoke(this, EventArgs.Empty); } }
    /// <summary>
    /// Clamped to 0.2–0.8 and stored on the active session: 0.95 becomes 0.8. Changes smaller than
    /// 0.001 are ignored, which stops tiny splitter movements from raising StateChanged.
    /// </summary>
    public double SplitRatio
    {
        get => ActiveContext?.SplitRatio ?? 0.5;
        set { var clamped = Math.Clamp(value, 0.2, 0.8); if (ActiveContext is null || Math.Abs(ActiveContext.SplitRatio - clamped) < 0.001) return; ActiveContext.SplitRatio = clamped; OnPropertyChanged(); StateChanged?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// Clamped to 210–360 pixels and stored on the active session: 500 becomes 360. The value reads
    /// 250 while no session is active.
    /// </summary>
    public double SidebarWidth
    {
        get => ActiveContext?.SidebarWidth ?? 250;
        set { var clamped = Math.Clamp(value, 210, 360); if (ActiveContext is null || Math.Abs(ActiveContext.SidebarWidth - clamped) < 0.001) return; ActiveContext.SidebarWidth = clamped; OnPropertyChanged(); StateChanged?.Invoke(this, EventArgs.Empty); }
    }
    public ICommand CloseTabCommand { get; }
    public ICommand ActivateContextCommand { get; }
    public ICommand SwitchToGeneralCommand { get; }
    public ICommand ClearContextSwitcherSearchCommand { get; }
    public ICommand CloseContextCommand { get; }
    public ICommand ActivateTabCommand { get; }
    public ICommand OpenCompactCommand { get; }
    public ICommand SaveNowCommand { get; }
    public ICommand CloseWorkspaceCommand { get; }
    public ICommand NextTabCommand { get; }
    public ICommand PreviousTabCommand { get; }
    public ICommand NextContextCommand { get; }
    public ICommand PreviousContextCommand { get; }
    public ICommand ToggleOutlineCommand { get; }
    public ICommand CloseSplitCommand { get; }
    public ICommand SwapPanesCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ResetZoomCommand { get; }
    public ICommand ToggleWordWrapCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ICommand SetPanelModeCommand { get; }
    public ICommand CreateSubnoteCommand { get; }
    public ICommand CreateVersionCommand { get; }
    public ICommand RefreshMetadataCommand { get; }
    public ICommand NewNoteCommand { get; }

    /// <summary>The status line's transient message shown while a title is being renamed.</summary>
    public const string RenamePromptMessage = "Type a new title and press Enter.";
    /// <summary>The status line's message once the rename editor has taken over.</summary>
    public const string RenameMadeMessage = "Renaming note…";
    /// <summary>
    /// View-facing state for find, history, menus, status and page layout; Snapshot writes none of
    /// these fields.
    /// </summary>
    private bool _isFindVisible;
    private bool _isHistoryVisible;
    private bool _isWorkspaceMenuVisible = true;
    private bool _isAppMenuVisible;
    private string _findQuery = string.Empty;
    private bool _findMatchCase;
    private string _status = string.Empty;
    private string? _requestShellMessage;
    private GeneralNoteViewModel? _requestRenameFocus;
    private WorkspaceVersionPreviewRequest? _requestVersionPreview;
    private double _editorLeftInsetPixels;
    private double _editorTopInsetPixels;
    private string _pageOrientation = "Portrait";

    /// <summary>The theme the view paints with (the same value as <see cref="Theme"/>).</summary>
    public WorkspaceTheme CurrentTheme => Theme;
    public bool IsFindVisible { get => _isFindVisible; set => SetProperty(ref _isFindVisible, value); }
    public bool IsHistoryVisible { get => _isHistoryVisible; set => SetProperty(ref _isHistoryVisible, value); }
    public bool IsWorkspaceMenuVisible { get => _isWorkspaceMenuVisible; set => SetProperty(ref _isWorkspaceMenuVisible, value); }
    public bool IsAppMenuVisible { get => _isAppMenuVisible; set => SetProperty(ref _isAppMenuVisible, value); }
    /// <summary>The Find panel's text; the view highlights and steps through its matches.</summary>
    public string FindQuery { get => _findQuery; set => SetProperty(ref _findQuery, value ?? string.Empty); }
    public bool FindMatchCase { get => _findMatchCase; set => SetProperty(ref _findMatchCase, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value ?? string.Empty); }
    /// <summary>A message the view shows once in a message box.</summary>
    public string? RequestShellMessage { get => _requestShellMessage; set => SetProperty(ref _requestShellMessage, value); }
    /// <summary>The note whose title editor the view should focus; the view clears it once handled.</summary>
    public GeneralNoteViewModel? RequestRenameFocus { get => _requestRenameFocus; set => SetProperty(ref _requestRenameFocus, value); }
    /// <summary>A version the view should show read-only in the Browse context; the view clears it once handled.</summary>
    public WorkspaceVersionPreviewRequest? RequestVersionPreview { get => _requestVersionPreview; set => SetProperty(ref _requestVersionPreview, value); }
    /// <summary>
    /// Insets are floored at zero, so negative measurements from the view are stored as 0.
    /// </summary>
    public double EditorLeftInsetPixels { get => _editorLeftInsetPixels; set => SetProperty(ref _editorLeftInsetPixels, Math.Max(0, value)); }
    public double EditorTopInsetPixels { get => _editorTopInsetPixels; set => SetProperty(ref _editorTopInsetPixels, Math.Max(0, value)); }
    public string PageOrientation { get => _pageOrientation; set => SetProperty(ref _pageOrientation, value); }

    /// <summary>The open note whose title is being edited, if any (the focused pane's first).</summary>
    public GeneralNoteViewModel? ActiveTitleRenameNote =>
        FocusedTab?.Note is { IsRenamingTitle: true } focused ? focused
        : Contexts.SelectMany(context => context.Tabs.Append(context.SplitTab)).OfType<WorkspaceTabViewModel>()
            .Select(tab => tab.Note).FirstOrDefault(note => note.IsRenamingTitle);

    /// <summary>Persists the tab's note, its title included, before its title editor takes focus.</summary>
    public Task CommitTitleAsync(WorkspaceTabViewModel? tab) => tab is null ? Task.CompletedTask : _flush(tab);

    /// <summary>Loads the tab's versions and other details once, when the history panel is shown.</summary>
    public Task EnsureHistoryLoadedAsync(WorkspaceTabViewModel? tab) =>
        tab is null || tab.HasLoadedMetadata ? Task.CompletedTask : _refreshMetadata(tab);

    /// <summary>
    /// Shows <paramref name="tab"/> in the context it names (created when needed) and makes it the active tab;
    /// with <paramref name="replace"/>, it takes the place of that context's active tab.
    /// </summary>
    public void NavigateToTab(WorkspaceTabViewModel tab, bool replace = false)
    {
        // Browse tabs go into a session named "Version preview"; other tabs use their note's
        // context name.
        var context = GetOrCreateContext(tab.ContextId, tab.ContextId == NoteContexts.Browse ? "Version preview" : ContextDisplayName(tab.Note));
        var current = context.ActiveTab;
        // With replace, the active tab's slot is overwritten in place and the order is kept: [A,
        // B, C] with B active becomes [A, T, C]. Otherwise the tab is appended unless it is
        // already listed.
        if (replace && current is not null && !ReferenceEquals(current, tab)) context.Tabs[context.Tabs.IndexOf(current)] = tab;
        else if (!context.Tabs.Contains(tab)) context.Tabs.Add(tab);
        tab.UpdateActiveExternalContext(_activeExternalContextId);
        EmptyContextSelected = false;
        context.SplitTab = null;
        context.ActiveTab = tab;
        _focusedPaneTab = tab;
        // The ActiveContext setter returns early for the same session, so when the target is
        // already active the dependent notifications are raised here instead.
        if (ReferenceEquals(ActiveContext, context)) { OnPropertyChanged(nameof(ActiveTab)); OnPropertyChanged(nameof(FocusedTab)); NotifyNavigationState(); }
        else ActiveContext = context;
        OnPropertyChanged(nameof(IsVisible));
    }

    public Task OpenEmbeddedNoteInSplitAsync(Guid noteId) => _openWorkspaceSplit(noteId);

    /// <summary>
    /// "Split" wins when any session, hidden or not, shows the note as its split; otherwise the
    /// result is "Compact" when the compact check reports it open, and null when it is shown in
    /// neither form.
    /// </summary>
    public string? GetEmbeddedPresentation(Guid noteId) =>
        Contexts.Any(context => context.SplitTab?.NoteId == noteId) ? "Split" :
        _isCompactOpen(noteId) ? "Compact" : null;

    public Task FocusOrOpenEmbeddedAsync(GeneralNoteViewModel note) => _openWorkspaceSplit(note.Id);

    /// <summary>
    /// Steps run in this order: leave the blank state, activate or create the note's session, close
    /// its split, purge embedded notes from every session's tab list, then reuse the note's
    /// existing tab or append a new one and make it active. Embedded notes throw, because they open
    /// only as a split through OpenEmbedded.
    /// </summary>
    public WorkspaceTabViewModel OpenOrFocus(GeneralNoteViewModel note)
    {
        if (note.IsEmbeddedNote) throw new InvalidOperationException("An Embedded Note must open through its owning parent.");
        EmptyContextSelected = false;
        WritableBlankKind = WorkspaceWritableBlankKind.None;
        ActiveContext = GetOrCreateContext(note.ContextId, ContextDisplayName(note));
        SplitTab = null;
        RemoveEmbeddedPrimaryPresentations();
        var tab = Tabs.FirstOrDefault(item => item.NoteId == note.Id);
        if (tab is null) { tab = new(note); tab.UpdateActiveExternalContext(_activeExternalContextId); Tabs.Add(tab); OnPropertyChanged(nameof(IsVisible)); }
        ActiveTab = tab; NotifyNavigationState(); return tab;
    }

    /// <summary>
    /// Checks that child is an embedded note of this standalone parent, opens the parent as the
    /// primary tab, and shows the child in the split with focus. OpenOrFocus has already closed any
    /// split, so the child always gets a new tab object.
    /// </summary>
    public WorkspaceTabViewModel OpenEmbedded(GeneralNoteViewModel parent, GeneralNoteViewModel child)
    {
        if (parent.IsEmbeddedNote || !child.IsEmbeddedNote || child.LibraryParentNoteId != parent.Id) throw new InvalidOperationException("The Embedded Note does not belong to the requested standalone parent.");
        OpenOrFocus(parent);
        var tab = new WorkspaceTabViewModel(child); tab.UpdateActiveExternalContext(_activeExternalContextId); SplitTab = tab; SetFocusedPane(tab); return tab;
    }

    /// <summary>
    /// Moves an open note's tab after its ContextId changed. The first session holding it loses the
    /// tab, and the session for the new context gains it. A split stays a split only if the
    /// destination has none; otherwise it joins the destination's tab list. Focus follows the note
    /// only when the source session was active and the note was its active or focused tab.
    /// </summary>
    public void RelocateOpenNote(GeneralNoteViewModel note)
    {
        var source = Contexts.FirstOrDefault(context =>
            context.Tabs.Any(tab => tab.NoteId == note.Id) || context.SplitTab?.NoteId == note.Id);
        // Nothing to do when the note is not open or already sits in the session for its context.
        if (source is null || source.ContextId == note.ContextId) return;
        var tab = source.Tabs.FirstOrDefault(tab => tab.NoteId == note.Id)
            ?? (source.SplitTab?.NoteId == note.Id ? source.SplitTab : null);
        if (tab is null) return;
        bool fromSplit = ReferenceEquals(source.SplitTab, tab), wasFocused = ReferenceEquals(ActiveContext, source) && (ReferenceEquals(source.ActiveTab, tab) || ReferenceEquals(_focusedPaneTab, tab));
        // Removing the source's active tab promotes the source's first remaining tab.
        if (fromSplit) source.SplitTab = null; else { source.Tabs.Remove(tab); if (ReferenceEquals(source.ActiveTab, tab)) source.ActiveTab = source.Tabs.FirstOrDefault(); }
        var destination = GetOrCreateContext(note.ContextId, ContextDisplayName(note)); tab.UpdateActiveExternalContext(_activeExternalContextId);
        // The duplicate check keeps a note from appearing twice when the destination already shows
        // it as a tab or as its split.
        if (fromSplit && destination.SplitTab is null) destination.SplitTab = tab; else if (destination.Tabs.All(item => item.NoteId != note.Id) && destination.SplitTab?.NoteId != note.Id) destination.Tabs.Add(tab);
        if (wasFocused) { ActiveContext = destination; if (ReferenceEquals(destination.SplitTab, tab)) SetFocusedPane(tab); else { destination.ActiveTab = tab; SetFocusedPane(tab); } }
        // A source session left with no tab and no split is unsubscribed before removal, so its
        // later events no longer reach the shell.
        if (source.Tabs.Count == 0 && source.SplitTab is null) { source.Tabs.CollectionChanged -= OnContextTabsChanged; source.PropertyChanged -= OnContextPropertyChanged; Contexts.Remove(source); }
        OnPropertyChanged(nameof(IsVisible)); NotifyNavigationState(); StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Acts on the active session only, and unknown ids are ignored. The target is clamped into
    /// range: with four tabs, newIndex 9 moves the tab to 3 and −2 moves it to 0.
    /// </summary>
    public void Reorder(Guid noteId, int newIndex)
    {
        var tab = Tabs.FirstOrDefault(item => item.NoteId == noteId); if (tab is null) return;
        var oldIndex = Tabs.IndexOf(tab); var targetIndex = Math.Clamp(newIndex, 0, Tabs.Count - 1);
        if (oldIndex != targetIndex) Tabs.Move(oldIndex, targetIndex);
        NotifyNavigationState(); StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds every session from saved state, replacing the current ones. A tab is restored only
    /// when its note exists, is active, is not embedded and still belongs to the saved context;
    /// duplicate ids are dropped. The split is restored only for an active embedded child of the
    /// restored active tab in the same context. Sessions left with no tab and no split are skipped.
    /// </summary>
    public void Restore(IEnumerable<GeneralNoteViewModel> notes, WorkspaceState state)
    {
        var lookup = notes.ToDictionary(note => note.Id);
        Contexts.Clear();
        // States saved before sessions existed have an empty ContextSessions list, so they are
        // rebuilt from the top-level fields.
        var sessions = state.ContextSessions.Count > 0 ? state.ContextSessions : BuildLegacySessions(state, lookup);
        foreach (var saved in sessions)
        {
            var session = new WorkspaceContextSessionViewModel(saved.ContextId, saved.DisplayName)
            {
                SplitRatio = saved.SplitRatio,
                SidebarVisible = saved.SidebarVisible,
                SidebarWidth = saved.SidebarWidth
            };
            foreach (var id in saved.OpenTabIds.Distinct())
                if (lookup.TryGetValue(id, out var note) && note.IsActive && !note.IsEmbeddedNote && note.ContextId == saved.ContextId)
                { var tab = new WorkspaceTabViewModel(note); tab.UpdateActiveExternalContext(_activeExternalContextId); session.Tabs.Add(tab); }
            // A saved active id that was filtered out falls back to the session's first tab, or
            // null for an empty session.
            session.ActiveTab = session.Tabs.FirstOrDefault(tab => tab.NoteId == saved.ActiveTabId) ?? session.Tabs.FirstOrDefault();
            if (saved.SplitNoteId is { } splitId && lookup.TryGetValue(splitId, out var split) && split.IsActive && split.IsEmbeddedNote && split.ContextId == saved.ContextId && session.ActiveTab is not null && split.LibraryParentNoteId == session.ActiveTab.NoteId) { session.SplitTab = new WorkspaceTabViewModel(split); session.SplitTab.UpdateActiveExternalContext(_activeExternalContextId); }
            if (session.Tabs.Count > 0 || session.SplitTab is not null) AddContext(session);
        }
        // The saved active key selects the session; when it is missing or was skipped, the first
        // restored session becomes active.
        ActiveContext = Contexts.FirstOrDefault(context => context.ContextKey == state.ActiveContextKey) ?? Contexts.FirstOrDefault();
        PanelMode = state.PanelMode; ZoomPercent = state.ZoomPercent; WordWrap = state.WordWrap; Theme = state.Theme; OnPropertyChanged(nameof(IsVisible)); NotifyNavigationState();
    }

    /// <summary>
    /// The top-level OpenTabIds, ActiveTabId, SplitNoteId, SplitRatio, OutlineVisible and
    /// SidebarWidth describe only the active session, in the shape BuildLegacySessions reads.
    /// ContextSessions holds every visible session except Browse, so hidden sessions and version
    /// previews are not saved.
    /// </summary>
    public WorkspaceState Snapshot() => new()
    {
        OpenTabIds = Tabs.Select(tab => tab.NoteId).ToList(), ActiveTabId = ActiveTab?.NoteId, SplitNoteId = SplitTab?.NoteId,
        SplitRatio = SplitRatio, OutlineVisible = OutlineVisible, SidebarWidth = SidebarWidth, ActiveContextKey = ActiveContext?.ContextKey,
        ContextSessions = Contexts.Where(context => !context.IsHidden && context.ContextId != NoteContexts.Browse).Select(context => new WorkspaceContextSessionState
        {
            ContextKey = context.ContextKey, ContextId = context.ContextId, DisplayName = context.DisplayName,
            OpenTabIds = context.Tabs.Select(tab => tab.NoteId).ToList(), ActiveTabId = context.ActiveTab?.NoteId, SplitNoteId = context.SplitTab?.NoteId,
            SplitRatio = context.SplitRatio, SidebarVisible = context.SidebarVisible, SidebarWidth = context.SidebarWidth
        }).ToList(),
        PanelMode = PanelMode, ZoomPercent = ZoomPercent, WordWrap = WordWrap, Theme = Theme, UpdatedUtc = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// These pass-throughs let the view reach the injected handlers; with the defaults, image and
    /// pasted-asset imports return null, and subnote creation and reference removal do nothing.
    /// </summary>
    public Task<RichTextBlock?> ImportImageAsync(WorkspaceTabViewModel tab, string path, int blockIndex, int characterOffset)
        => _importImage(tab, path, blockIndex, characterOffset);

    public Task<WorkspaceImportedAsset?> ImportPastedAssetAsync(WorkspaceTabViewModel tab, ClipboardAssetContent content, int sortOrder)
        => _importPastedAsset(tab, content, sortOrder);

    /// <summary>
    /// Uses the same handler as CreateSubnoteCommand, but with the caller's block index and
    /// character offset instead of the document's end.
    /// </summary>
    public Task CreateEmbeddedNoteAsync(WorkspaceTabViewModel tab, int blockIndex, int characterOffset)
        => _createSubnote(tab, blockIndex, characterOffset);

    public Task CreateSubnoteFromHeadingAsync(WorkspaceTabViewModel tab, string blockId, bool move)
        => _createSubnoteFromHeading(tab, blockId, move);
    public Task RemoveAssetReferenceAsync(WorkspaceTabViewModel tab, string blockId) => _removeAssetReference(tab, blockId);
    public Task RemoveEmbeddedReferenceAsync(WorkspaceTabViewModel tab, string blockId, Guid childNoteId) => _removeEmbeddedReference(tab, blockId, childNoteId);

    public Task ApplyDocumentEditAsync(WorkspaceTabViewModel tab, RichTextDocument document)
        => _applyDocumentEdit(tab, document);

    /// <summary>
    /// Accepts only the current active tab or split tab; null or any other tab is ignored, and no
    /// notification is raised when focus already sits there.
    /// </summary>
    public void SetFocusedPane(WorkspaceTabViewModel? tab)
    {
        if (tab is null || (!ReferenceEquals(tab, ActiveTab) && !ReferenceEquals(tab, SplitTab))) return;
        if (ReferenceEquals(_focusedPaneTab, tab)) return;
        _focusedPaneTab = tab;
        OnPropertyChanged(nameof(FocusedTab));
    }

    /// <summary>
    /// Records the externally active context and pushes it to every session, tab and split, hidden
    /// ones included; a null id clears every IsExternalActive flag. With select and a non-null id,
    /// it also shows that context's session, creating it with the given name or "Current Context",
    /// and requests a fallback note when the session is empty.
    /// </summary>
    public void UpdateActiveExternalContext(Guid? contextId, string? displayName = null, bool select = false)
    {
        _activeExternalContextId = contextId;
        foreach (var context in Contexts)
        {
            context.IsExternalActive = contextId is not null && context.ContextId == contextId;
            foreach (var tab in context.Tabs) tab.UpdateActiveExternalContext(contextId);
            context.SplitTab?.UpdateActiveExternalContext(contextId);
        }
        if (select && contextId is not null)
        {
            var session = GetOrCreateContext(contextId, displayName ?? "Current Context");
            // An existing session takes the new name here as well as inside GetOrCreateContext,
            // which receives "Current Context" when displayName is null.
            session.UpdateDisplayName(displayName);
            session.IsHidden = false;
            VisibleContexts.Refresh();
            RefreshSwitcherContexts();
            ActiveContext = session;
            OnPropertyChanged(nameof(WindowTitle));
            NotifyNavigationState();
            if (session.Tabs.Count == 0 && session.SplitTab is null) EnsureFallbackAsync(session.ContextId);
        }
    }

    /// <summary>
    /// Flushes the tab first, then closes it only if it is in the active session's list. The next
    /// active tab is whichever slid into the closed index, or else the new last one: closing C at
    /// index 2 of [A, B, C] selects B, and closing A at index 0 selects B.
    /// </summary>
    private async Task CloseTabAsync(WorkspaceTabViewModel? tab)
    {
        if (tab is null) return;
        await _flush(tab).ConfigureAwait(true);
        // The context id is captured before any removal, because the active session may change or
        // disappear below.
        var fallbackContextId = ActiveContext?.ContextId;
        var index = Tabs.IndexOf(tab);
        if (index < 0) return;
        // The split belongs to the primary note, so closing the primary tab closes its split
        // first.
        if (ReferenceEquals(ActiveTab, tab)) SplitTab = null;
        Tabs.RemoveAt(index);
        tab.Detach();
        if (ReferenceEquals(SplitTab, tab)) SplitTab = null;
        if (ReferenceEquals(ActiveTab, tab)) ActiveTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
        // An emptied attached session gets a fallback note so it stays populated. An emptied
        // General session is removed, and the next visible session after its position, or else the
        // nearest one before it, becomes active.
        if (ActiveContext is { Tabs.Count: 0, SplitTab: null } emptyContext)
        {
            if (emptyContext.ContextId is not null)
                await EnsureFallbackAsync(emptyContext.ContextId).ConfigureAwait(true);
            else
            {
                var contextIndex = Contexts.IndexOf(emptyContext);
                Contexts.Remove(emptyContext);
                ActiveContext = Contexts.Skip(contextIndex).FirstOrDefault(item => !item.IsHidden)
                    ?? Contexts.Take(contextIndex).LastOrDefault(item => !item.IsHidden);
            }
        }
        // If no visible session remains at all, a fallback note is created in the context the
        // closed tab came from.
        if (!Contexts.Any(item => !item.IsHidden)) await EnsureFallbackAsync(fallbackContextId).ConfigureAwait(true);
        OnPropertyChanged(nameof(IsVisible)); NotifyNavigationState(); StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Flushes every distinct note once, hidden sessions included, and only after all flushes
    /// finish detaches every tab and split and clears the sessions.
    /// </summary>
    private async Task CloseAllAsync()
    {
        foreach (var tab in Contexts.SelectMany(context => context.Tabs.Append(context.SplitTab)).OfType<WorkspaceTabViewModel>().DistinctBy(tab => tab.NoteId).ToArray()) await _flush(tab).ConfigureAwait(true);
        foreach (var tab in Contexts.SelectMany(context => context.Tabs.Append(context.SplitTab)).OfType<WorkspaceTabViewModel>()) tab.Detach();
        Contexts.Clear(); ActiveContext = null; OnPropertyChanged(nameof(IsVisible)); NotifyNavigationState(); StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Wraps around: with three tabs, next from index 2 gives 0, and previous from 0 gives (0 − 1 +
    /// 3) % 3 = 2. No active tab counts as index 0.
    /// </summary>
    private void SelectRelative(int offset)
    {
        if (Tabs.Count == 0) return;
        var current = ActiveTab is null ? 0 : Tabs.IndexOf(ActiveTab);
        ActiveTab = Tabs[(current + offset + Tabs.Count) % Tabs.Count];
    }
    private Task CreateNoteForActiveContextAsync() => CreateNoteInContextAsync(ActiveContext?.ContextId);

    /// <summary>
    /// Creates a note through the note factory, opens it as the active tab of its session, and
    /// starts renaming its title.
    /// </summary>
    public async Task<WorkspaceTabViewModel> CreateNoteInContextAsync(Guid? contextId)
    {
        var note = await _createWorkspaceNote(contextId).ConfigureAwait(true);
        var tab = OpenOrFocus(note);
        tab.Note.BeginRename();
        return tab;
    }

    /// <summary>
    /// Creates a note without opening it or starting a rename, and fills it with initialText as
    /// plain text recorded in the note's text history.
    /// </summary>
    public async Task<GeneralNoteViewModel> CreateNoteWithoutRenameAsync(Guid? contextId, string initialText)
    {
        var note = await _createWorkspaceNote(contextId).ConfigureAwait(true);
        note.UpdateEditorDocument(RichTextDocumentCodec.FromPlainText(initialText), false, this, NoteTextHistoryUpdate.Record);
        return note;
    }

    /// <summary>
    /// Needs at least two visible sessions and wraps like SelectRelative: with three sessions, next
    /// from the last gives the first. The target's split is cleared before activation.
    /// </summary>
    private void SelectRelativeContext(int offset)
    {
        var contexts = Contexts.Where(context => !context.IsHidden).ToArray();
        if (contexts.Length < 2) return;
        var current = ActiveContext is null ? 0 : Array.IndexOf(contexts, ActiveContext);
        var next = contexts[(current + offset + contexts.Length) % contexts.Length];
        next.SplitTab = null;
        ActiveContext = next;
    }
    /// <summary>
    /// Matches theme names ignoring case; values that do not parse leave the theme unchanged.
    /// </summary>
    private void SetTheme(object? parameter) { if (Enum.TryParse<WorkspaceTheme>(parameter?.ToString(), true, out var theme)) Theme = theme; }

    /// <summary>
    /// Returns the first tab or split showing the note across all sessions, hidden ones included,
    /// or null.
    /// </summary>
    public WorkspaceTabViewModel? FindOpenTab(Guid noteId)
        => Contexts.SelectMany(context => context.Tabs.Append(context.SplitTab)).OfType<WorkspaceTabViewModel>().FirstOrDefault(tab => tab.NoteId == noteId);

    /// <summary>
    /// Removes the note from every session, as a tab or as a split. When it is a session's active
    /// tab, that session's split is closed and the first other tab becomes active before removal.
    /// Sessions left empty are dropped, attached ones included, and if the active session went away
    /// the first remaining session becomes active.
    /// </summary>
    public async Task CloseNoteEverywhereAsync(Guid noteId)
    {
        // Contexts and Tabs are copied with ToArray because both are modified inside the loops.
        foreach (var context in Contexts.ToArray())
        {
            foreach (var tab in context.Tabs.Where(tab => tab.NoteId == noteId).ToArray())
            {
                if (ReferenceEquals(context.ActiveTab, tab)) { context.SplitTab?.Detach(); context.SplitTab = null; context.ActiveTab = context.Tabs.FirstOrDefault(item => item.NoteId != noteId); }
                context.Tabs.Remove(tab);
                tab.Detach();
            }
            if (context.SplitTab?.NoteId == noteId) { context.SplitTab.Detach(); context.SplitTab = null; }
            if (context.Tabs.Count == 0 && context.SplitTab is null) Contexts.Remove(context);
        }
        if (ActiveContext is null || !Contexts.Contains(ActiveContext)) ActiveContext = Contexts.FirstOrDefault();
        else { OnPropertyChanged(nameof(Tabs)); OnPropertyChanged(nameof(ActiveTab)); OnPropertyChanged(nameof(SplitTab)); }
        OnPropertyChanged(nameof(IsVisible)); NotifyNavigationState(); StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Flushes each distinct note. If a flush leaves a note's save state at "Error", closing stops
    /// and the context stays open. An attached context is only hidden, keeping its tabs; General is
    /// removed and its tabs detached. The most recently activated visible session takes over, or
    /// else the session now at the closed position, which the ActiveContext setter un-hides.
    /// </summary>
    private async Task CloseContextAsync(WorkspaceContextSessionViewModel? context)
    {
        if (context is null || !Contexts.Contains(context)) return;
        foreach (var tab in context.Tabs.Append(context.SplitTab).OfType<WorkspaceTabViewModel>().DistinctBy(tab => tab.NoteId).ToArray())
        {
            await _flush(tab).ConfigureAwait(true);
            if (tab.Note.DocumentSession.SaveState == "Error") return;
        }
        if (context.ContextId is { } contextId)
        {
            context.IsHidden = true;
            VisibleContexts.Refresh();
            RefreshSwitcherContexts();
            // Hiding a session that is not the active one leaves the active session as it is.
            if (ReferenceEquals(ActiveContext, context))
                ActiveContext = Contexts.Where(item => !item.IsHidden).OrderByDescending(item => item.LastActivated).FirstOrDefault();
        }
        else
        {
            var index = Contexts.IndexOf(context);
            Contexts.Remove(context);
            foreach (var tab in context.Tabs.Append(context.SplitTab).OfType<WorkspaceTabViewModel>()) tab.Detach();
            ActiveContext = Contexts.Where(item => !item.IsHidden).OrderByDescending(item => item.LastActivated).FirstOrDefault()
                ?? Contexts.ElementAtOrDefault(Math.Min(index, Math.Max(0, Contexts.Count - 1)));
        }
        // When every session is hidden or gone, a General fallback note is created so the window
        // has content.
        if (!Contexts.Any(item => !item.IsHidden))
            await EnsureFallbackAsync(null).ConfigureAwait(true);
        OnPropertyChanged(nameof(IsVisible)); NotifyNavigationState(); StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing when the preferred context is visible and has content, or when there is no
    /// visible preferred session but some visible session has content. Otherwise it opens the
    /// factory's note through OpenOrFocus, which creates the note's session. Closing the last tab
    /// of attached context X while General has tabs still creates a fallback in X.
    /// </summary>
    private async Task EnsureFallbackAsync(Guid? preferredContextId = null)
    {
        if (_ensuringFallback) return;
        var preferred = preferredContextId is null ? null : Contexts.FirstOrDefault(context => context.ContextId == preferredContextId && !context.IsHidden);
        if (preferred is not null && (preferred.Tabs.Count > 0 || preferred.SplitTab is not null)) return;
        if (preferred is null && Contexts.Any(context => !context.IsHidden && (context.Tabs.Count > 0 || context.SplitTab is not null))) return;
        _ensuringFallback = true;
        try { OpenOrFocus(await _createWorkspaceFallback(preferredContextId).ConfigureAwait(true)); }
        finally { _ensuringFallback = false; }
    }

    private WorkspaceContextSessionViewModel GetOrCreateContext(Guid? contextId, string displayName)
    {
        // Sessions are keyed by the id as 32 hex digits without hyphens, or "general" for null;
        // the same format is used by BuildLegacySessions and matched by Restore.
        var key = contextId?.ToString("N") ?? "general";
        var existing = Contexts.FirstOrDefault(item => item.ContextKey == key);
        // Finding an existing session also renames it, un-hides it and refreshes both lists, so
        // callers can re-show a hidden session through this method.
        if (existing is not null) { existing.UpdateDisplayName(displayName); existing.IsHidden = false; VisibleContexts.Refresh(); RefreshSwitcherContexts(); return existing; }
        // A new session is flagged as externally active at once when its id matches the recorded
        // external context.
        var context = new WorkspaceContextSessionViewModel(contextId, displayName) { IsExternalActive = contextId is not null && contextId == _activeExternalContextId }; AddContext(context); OnPropertyChanged(nameof(IsVisible)); NotifyNavigationState(); return context;
    }

    /// <summary>
    /// Removes every embedded note from every session's primary tab list. When the removed note was
    /// the active tab, the first remaining non-embedded tab takes over, or none.
    /// </summary>
    private void RemoveEmbeddedPrimaryPresentations()
    {
        foreach (var context in Contexts)
        {
            foreach (var tab in context.Tabs.Where(tab => tab.IsEmbeddedNote).ToArray())
            {
                if (ReferenceEquals(context.ActiveTab, tab))
                    context.ActiveTab = context.Tabs.FirstOrDefault(candidate => !candidate.IsEmbeddedNote && !ReferenceEquals(candidate, tab));
                context.Tabs.Remove(tab);
            }
        }
    }

    /// <summary>
    /// The subscriptions keep navigation state current as tabs and properties change inside any
    /// session; RelocateOpenNote removes them when it drops a session.
    /// </summary>
    private void AddContext(WorkspaceContextSessionViewModel context)
    {
        context.Tabs.CollectionChanged += OnContextTabsChanged;
        context.PropertyChanged += OnContextPropertyChanged;
        Contexts.Add(context); NotifyNavigationState();
    }

    private void OnContextTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => NotifyNavigationState();
    /// <summary>
    /// Only the active session's ActiveTab and SplitTab changes are mirrored to the shell's
    /// bindings. A new active tab pulls focus to itself, and a new split moves focus back to the
    /// primary pane when focus sat on a tab no longer shown. Name, visibility, selection,
    /// external-active and pane changes from any session refresh navigation state.
    /// </summary>
    private void OnContextPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ReferenceEquals(sender, ActiveContext) && e.PropertyName == nameof(WorkspaceContextSessionViewModel.ActiveTab))
        {
            _focusedPaneTab = ActiveContext?.ActiveTab;
            OnPropertyChanged(nameof(ActiveTab));
            OnPropertyChanged(nameof(HasActiveTab));
            OnPropertyChanged(nameof(FocusedTab));
        }
        else if (ReferenceEquals(sender, ActiveContext) && e.PropertyName == nameof(WorkspaceContextSessionViewModel.SplitTab))
        {
            if (_focusedPaneTab is not null && !ReferenceEquals(_focusedPaneTab, ActiveTab) && !ReferenceEquals(_focusedPaneTab, SplitTab))
            {
                _focusedPaneTab = ActiveTab;
                OnPropertyChanged(nameof(FocusedTab));
            }
            OnPropertyChanged(nameof(SplitTab));
            OnPropertyChanged(nameof(HasSplit));
        }
        if (e.PropertyName is nameof(WorkspaceContextSessionViewModel.DisplayName) or nameof(WorkspaceContextSessionViewModel.IsHidden) or nameof(WorkspaceContextSessionViewModel.IsSelected)
            or nameof(WorkspaceContextSessionViewModel.IsExternalActive) or nameof(WorkspaceContextSessionViewModel.ActiveTab) or nameof(WorkspaceContextSessionViewModel.SplitTab)) NotifyNavigationState();
    }

    /// <summary>
    /// Raises every derived navigation property and refreshes VisibleContexts; it does not raise
    /// StateChanged, which callers raise themselves.
    /// </summary>
    private void NotifyNavigationState()
    {
        OnPropertyChanged(nameof(Tabs));
        OnPropertyChanged(nameof(VisibleContextCount));
        OnPropertyChanged(nameof(OtherContextCount));
        OnPropertyChanged(nameof(HasMultipleOpenNotes));
        OnPropertyChanged(nameof(ShowsSingleNoteInBreadcrumb));
        OnPropertyChanged("HasAttachedActiveContext");
        OnPropertyChanged(nameof(ActiveApplicationName));
        OnPropertyChanged(nameof(ContextSwitcherLabel));
        OnPropertyChanged(nameof(WindowTitle));
        VisibleContexts.Refresh();
    }
    /// <summary>
    /// General notes are labelled "General", and attached notes without a context name fall back to
    /// "Attached Context".
    /// </summary>
    private static string ContextDisplayName(GeneralNoteViewModel note)
        => note.ContextId is null ? "General" : note.ContextName ?? "Attached Context";

    /// <summary>
    /// Turns the legacy single-session fields into one session per context. Saved tab ids whose
    /// notes still exist are grouped by their note's current ContextId, in order of first
    /// appearance: tabs [A(General), B(X), C(General)] with B active give a General session [A, C]
    /// with A active and an X session [B] with B active. The saved split goes to the group whose
    /// context matches the split note's, and every session copies the shared layout values.
    /// </summary>
    private static IEnumerable<WorkspaceContextSessionState> BuildLegacySessions(WorkspaceState state, IReadOnlyDictionary<Guid, GeneralNoteViewModel> lookup)
    {
        foreach (var group in state.OpenTabIds.Where(lookup.ContainsKey).GroupBy(id => lookup[id].ContextId))
        {
            var firstNote = lookup[group.First()];
            yield return new WorkspaceContextSessionState
            {
                ContextId = firstNote.ContextId,
                ContextKey = firstNote.ContextId?.ToString("N") ?? "general",
                DisplayName = ContextDisplayName(firstNote),
                OpenTabIds = group.ToList(), ActiveTabId = group.Contains(state.ActiveTabId ?? Guid.Empty) ? state.ActiveTabId : group.First(),
                SplitNoteId = state.SplitNoteId is { } splitId && lookup.TryGetValue(splitId, out var split) && split.ContextId == firstNote.ContextId ? state.SplitNoteId : null,
                SplitRatio = state.SplitRatio, SidebarVisible = state.OutlineVisible, SidebarWidth = state.SidebarWidth
            };
        }
    }
}
