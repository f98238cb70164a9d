/*
 * Computes the home shell's view state: whether an editable note or a browse surface fills the
 * center, which library, search, settings and recovery surfaces show, and how the left rail, right
 * rail and library preview are sized and placed. Width measurements, user toggles and resizes, and
 * restored workspace state write private fields, then call EvaluateResponsive to decide which
 * wanted rails must give way so the center keeps CenterMinWidth, then RaiseLayoutState to notify
 * bindings. UpdateLibraryPreviewPlacement moves the library preview from the right rail into the
 * center when the rails do not fit. User toggles and resizes also raise ShellLayoutChanged, while
 * restores and width measurements only notify bindings. The same class mirrors the
 * automatic-backup settings and the file-link attention list for binding.
 */
using System.Windows.Input;
using NoteRoost.Views;
using Roost.Core.Models;
using Roost.Core.Search;
using Roost.Core.FileIdentity;

namespace NoteRoost.ViewModels;

/// <summary>What kind of material currently occupies the app's central canvas.</summary>
public enum ShellCenterMode
{
    /// <summary>No editable note, or a Browse surface or a readable Open/Preview surface, occupies the center.</summary>
    Browse,

    /// <summary>A loaded, editable note occupies the center workspace.</summary>
    Note
}

/// <summary>
/// Drives the home, library, search, and browse surfaces, including Archived and Trash material.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject
{
    public ICommand GeneralNoteCommand { get; }
    public ICommand StartGeneralNoteCommand { get; }
    public ICommand ContextAwareNewNoteCommand { get; }
    public AsyncRelayCommand CreateNoteForCurrentWorkCommand { get; }
    public ICommand NoteForCurrentWorkCommand { get; }
    public ICommand AttachToCommand { get; }
    public ICommand OpenSearchResultCommand { get; }
    public ICommand ShowWorkspaceCommand { get; }
    public ICommand SetLibrarySortCommand { get; }
    public ICommand ToggleLeftPaneCommand { get; }
    public ICommand ToggleRightPaneCommand { get; }
    public ICommand OpenRecoveryQueueCommand { get; }
    public ICommand CloseRecoveryQueueCommand { get; }


    /// <summary>True when the next reliability backup cycle may run automatically.</summary>
    public bool AutomaticBackupsEnabled
    {
        // Changes go through SetProperty, so a change notification is raised only when the value
        // actually differs.
        get => _automaticBackupsEnabled;
        private set => SetProperty(ref _automaticBackupsEnabled, value);
    }

    /// <summary>Consecutive failed automatic-backup cycles.</summary>
    public int AutomaticBackupFailureCount => _automaticBackupFailureCount;

    /// <summary>
    /// True after two consecutive automatic-backup failures.
    /// </summary>
    public bool ShowAutomaticBackupWarning => _automaticBackupFailureCount >= NoteRoost.Services.AutomaticBackupSettingsPresentation.FailureWarningThreshold;

    /// <summary>Generic settings copy; detailed error text belongs in existing safe diagnostics.</summary>
    public string AutomaticBackupWarningText =>
        "Automatic backups need attention. See Diagnostics.";

    /// <summary>
    /// Connects the visible settings to the workspace-settings write path.
    /// </summary>
    public void ConfigureAutomaticBackups(
        Roost.Core.Models.WorkspaceState state,
        Func<bool, Task> setEnabled)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The delegate is stored before the first refresh, and SetAutomaticBackupsEnabledAsync
        // relies on it being set; calling that method before this one dereferences a null
        // delegate.
        _setAutomaticBackupsEnabled = setEnabled ?? throw new ArgumentNullException(nameof(setEnabled));
        RefreshAutomaticBackupState(state);
    }

    /// <summary>
    /// Keeps the settings indicator aligned with the stored workspace state.
    /// </summary>
    public void RefreshAutomaticBackupState(Roost.Core.Models.WorkspaceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The enabled flag goes through its setter, but the failure count is a field, so this
        // method raises the count and the warning flag itself.
        AutomaticBackupsEnabled = state.AutomaticBackupsEnabled;
        _automaticBackupFailureCount = state.AutomaticBackupFailureCount;
        OnPropertyChanged(nameof(AutomaticBackupFailureCount));
        OnPropertyChanged(nameof(ShowAutomaticBackupWarning));
    }

    /// <summary>
    /// Does not change AutomaticBackupsEnabled itself; the delegate writes the setting, and the
    /// displayed flag follows the stored state the next time RefreshAutomaticBackupState runs.
    /// </summary>
    public async Task SetAutomaticBackupsEnabledAsync(bool enabled)
    {
        // Asking for the value already shown is a no-op, so the write path is not invoked for a
        // redundant toggle.
        if (AutomaticBackupsEnabled == enabled)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so anything after the await stays
        // on the UI thread.
        await _setAutomaticBackupsEnabled!.Invoke(enabled)
            .ConfigureAwait(true);
    }

    /// <summary>The permanent office layout and editor host.</summary>
    public WorkspaceShellViewModel Workspace { get; }

    /// <summary>
    /// Whether the real Workspace should become visible. Opening or Previewing a Browse result
    /// may load it behind the blocking Browse surface without making it current yet.
    /// </summary>
    public bool ShowWorkspace
    {
        get => _showWorkspace;
        private set
        {
            // SetProperty returns false when the value is unchanged, so none of the side effects
            // below run on a repeated assignment.
            if (!SetProperty(ref _showWorkspace, value)) return;
            // Showing the workspace drops any pending library preview request and any center
            // preview, so returning to Browse later does not reopen a stale preview.
            if (value)
            {
                _libraryPreviewRequested = false;
                _showNarrowLibraryPreview = false;
            }
            // Hiding the workspace resets the paused and protection-pending flags, except during a
            // search presentation transition, when both are kept.
            if (!value && !_searchPresentationTransition)
            {
                _paused = false;
                _protectionPending = false;
            }
            // These notifications run after the field changes and before preview placement is
            // recomputed, because IsLibraryMode and the other mode properties read the new
            // visibility.
            OnPropertyChanged(nameof(IsWorkspaceVisible));
            OnPropertyChanged(nameof(ApplicationTitle));
            RaiseCenterModeChanged();
            UpdateLibraryPreviewPlacement();
        }
    }

    /// <summary>True when the real Workspace is genuinely filling the center canvas.</summary>
    public bool IsWorkspaceVisible => ShowWorkspace && Workspace.IsVisible;

    /// <summary>Kept for the existing tab-strip binding; its tab source is now the Workspace.</summary>
    public bool HasWorkspaceTabs => Workspace.IsVisible;

    /// <summary>Window title for the current surface; the note's title when one is loaded.</summary>
    public string ApplicationTitle => IsWorkspaceVisible
        ? Workspace.WindowTitle
        : "ClingNote";

    /// <summary>
    /// What currently occupies the center canvas.
    /// </summary>
    public ShellCenterMode CenterMode =>
        IsWorkspaceVisible ? ShellCenterMode.Note : ShellCenterMode.Browse;

    /// <summary>A note (draft or saved) currently fills the center workspace.</summary>
    public bool IsNoteMode => IsWorkspaceVisible;

    /// <summary>Any non-note surface is filling the center. Open/Preview is still Browse.</summary>
    public bool IsBrowseMode => !IsWorkspaceVisible;

    /// <summary>
    /// These page flags are all false in note mode; each combines IsBrowseMode with the selected
    /// page.
    /// </summary>
    public bool IsGeneralNotesBrowse => IsBrowseMode && SelectedPage == HomePage.GeneralNotes;
    public bool IsAttachedNotesBrowse => IsBrowseMode && SelectedPage == HomePage.AttachedNotes;
    /// <summary>
    /// Search and Recovery count as library pages here, so they take the library right-pane width
    /// and preview placement, though Search is excluded from the right pane elsewhere.
    /// </summary>
    public bool IsLibraryMode => IsBrowseMode && SelectedPage is HomePage.AllNotes or HomePage.GeneralNotes or HomePage.AttachedNotes or HomePage.PinnedToDesktop or HomePage.Archived or HomePage.Trash or HomePage.Search or HomePage.Recovery;
    /// <summary>
    /// When the narrow preview takes over the center, the General and Attached browse lists are
    /// hidden so the preview replaces them.
    /// </summary>
    public bool ShowGeneralNotesBrowse => IsGeneralNotesBrowse && !ShowNarrowLibraryPreview;
    public bool ShowAttachedNotesBrowse => IsAttachedNotesBrowse && !ShowNarrowLibraryPreview;
    public bool ShowSettingsPage => IsBrowseMode && SelectedPage == HomePage.Settings;
    public bool ShowRecoveryBrowse => IsBrowseMode && SelectedPage == HomePage.Recovery;


    /// <summary>
    /// The list is stored as given; UpdateFileLinksNeedingAttention swaps the whole reference
    /// rather than mutating it.
    /// </summary>
    public IReadOnlyList<FileLinkAttentionItem> FileLinksNeedingAttention =>
        _fileLinksNeedingAttention;

    public int FileLinksNeedingAttentionCount =>
        _fileLinksNeedingAttention.Count;

    public bool HasFileLinksNeedingAttention =>
        FileLinksNeedingAttentionCount > 0;

    /// <summary>
    /// Singular only for exactly one: a count of 1 gives "1 file", while 0 gives "0 files" and 3
    /// gives "3 files".
    /// </summary>
    public string FileLinksNeedingAttentionSummary =>
        FileLinksNeedingAttentionCount == 1
            ? "1 file"
            : $"{FileLinksNeedingAttentionCount} files";

    public void UpdateFileLinksNeedingAttention(
        IReadOnlyList<FileLinkAttentionItem> items)
    {
        // A null list is rejected; an empty list is valid and makes HasFileLinksNeedingAttention
        // false.
        ArgumentNullException.ThrowIfNull(items);
        _fileLinksNeedingAttention = items;
        // All four derived properties are raised, since each reads the replaced list.
        OnPropertyChanged(nameof(FileLinksNeedingAttention));
        OnPropertyChanged(nameof(FileLinksNeedingAttentionCount));
        OnPropertyChanged(nameof(HasFileLinksNeedingAttention));
        OnPropertyChanged(nameof(FileLinksNeedingAttentionSummary));
    }
    /// <summary>
    /// True for browse pages that have no dedicated surface of their own, for example All Notes,
    /// Pinned to Desktop, Archived and Trash.
    /// </summary>
    public bool IsLegacyBrowse => IsBrowseMode && SelectedPage is not (HomePage.GeneralNotes or HomePage.AttachedNotes or HomePage.CurrentContext or HomePage.Settings or HomePage.Search or HomePage.Recovery);

    /// <summary>True while the Search view itself is the one being shown in the main region (<see cref="SelectedPage"/> is <see cref="HomePage.Search"/>).</summary>
    public bool ShowSearchPage => IsBrowseMode && SelectedPage == HomePage.Search;

    /// <summary>True when the Search view is showing (<see cref="ShowSearchPage"/>) but no search text has been entered yet -- the "ready to search" landing state. See also <see cref="ShowSearchResultsEmpty"/> for the distinct "searched and found nothing" state.</summary>
    public bool ShowSearchLanding => ShowSearchPage && !HasSearchText;

    /// <summary>True when the search produced at least one result.</summary>
    public bool HasSearchResults => SearchResults.Count > 0;

    /// <summary>True when a finished search with text came back empty -- distinct from <see cref="ShowSearchLanding"/>'s "no terms yet" case.</summary>
    public bool ShowSearchResultsEmpty => ShowSearchPage && HasSearchText && _searchResultsReady && !HasSearchResults;

    /// <summary>
    /// The four search option setters share one pattern: the change is stored, and the search
    /// reruns only when there is search text, so with an empty box the option is simply remembered
    /// for the next search.
    /// </summary>
    public Roost.Core.Search.NoteSearchScope SearchScope
    {
        get => _searchScope;
        set
        {
            if (!SetProperty(ref _searchScope, value)) return;
            // The returned task is not awaited, so the setter returns before the rerun finishes.
            if (HasSearchText) RunDeepSearchAsync();
        }
    }

    public Roost.Core.Search.NoteSearchSortMode SearchSortMode
    {
        get => _searchSortMode;
        set
        {
            if (!SetProperty(ref _searchSortMode, value)) return;
            if (HasSearchText) RunDeepSearchAsync();
        }
    }

    public Roost.Core.Search.NoteSearchTimeFilter SearchTimeFilter
    {
        get => _searchTimeFilter;
        set
        {
            if (!SetProperty(ref _searchTimeFilter, value)) return;
            if (HasSearchText) RunDeepSearchAsync();
        }
    }

    public bool SearchIncludeArchived
    {
        get => _searchIncludeArchived;
        set
        {
            if (!SetProperty(ref _searchIncludeArchived, value)) return;
            if (HasSearchText) RunDeepSearchAsync();
        }
    }

    /// <summary>The bounded Recently Edited list shown on the Search page when nothing has been typed yet: up to eight active, non-embedded notes, most recently updated first.</summary>
    public IReadOnlyList<GeneralNoteViewModel> RecentlyEditedForSearch =>
        AllNotes
            .Where(note => IsNormalSurfaceNote(note)
                && note.IsActive
                && !note.IsEmbeddedNote)
            .OrderByDescending(note => note.Model.UpdatedUtc)
            .Take(8)
            .ToList();

    /// <summary>
    /// The no-work home shows only on the Current Context page in Browse mode when no current work
    /// has been detected.
    /// </summary>
    public bool ShowNoWorkHome => IsBrowseMode && SelectedPage == HomePage.CurrentContext && _currentWorkKind == CurrentWorkKind.NoCurrentWork;

    /// <summary>
    /// True on the no-work home, or in note mode when the workspace stands for the current work,
    /// but only while there is no current work.
    /// </summary>
    public bool IsGeneralNotesSupporting => _currentWorkKind == CurrentWorkKind.NoCurrentWork && (ShowNoWorkHome || (IsNoteMode && WorkspaceRepresentsCurrentWork));

    /// <summary>
    /// The right rail can appear in note mode, on library pages other than Search, and on the
    /// no-work home; everywhere else it takes no width.
    /// </summary>
    public bool IsRightPaneVisible => IsNoteMode || (IsLibraryMode && SelectedPage != HomePage.Search) || ShowNoWorkHome;
    public bool IsRightPreviewMode => IsLibraryMode;

    /// <summary>
    /// Does not check Browse mode; it depends only on the Recovery page being selected and having
    /// notes to show.
    /// </summary>
    public bool IsRecoveryPreviewOpen =>
        SelectedPage == HomePage.Recovery && HasRecoveryNotes;

    public string LibraryPreviewHeaderTitle =>
        IsRecoveryPreviewOpen ? "Recovery" : "Preview";

    /// <summary>
    /// General Notes keeps its own selection, so the preview follows SelectedGeneralNote there and
    /// SelectedLibraryItem on every other page.
    /// </summary>
    public LibraryNoteItemViewModel? LibraryPreviewItem =>
        SelectedPage == HomePage.GeneralNotes
            ? SelectedGeneralNote
            : SelectedLibraryItem;

    public bool HasLibraryPreviewSelection => LibraryPreviewItem != null;

    /// <summary>
    /// _showNarrowLibraryPreview is the stored decision from UpdateLibraryPreviewPlacement; this
    /// property also hides it on non-library pages and on Search.
    /// </summary>
    public bool ShowNarrowLibraryPreview =>
        IsLibraryMode && SelectedPage != HomePage.Search && _showNarrowLibraryPreview;

    /// <summary>
    /// The wide preview is the right rail itself, so it shows whenever the rail is expanded on a
    /// library page other than Search.
    /// </summary>
    public bool ShowWideLibraryPreview =>
        IsLibraryMode && SelectedPage != HomePage.Search && IsRightPaneExpanded;

    public string BackToLibraryLabel => $"Back to {PageTitle}";
    public double LeftPaneWidth => _leftPaneWidth;
    public double WorkspaceRightPaneWidth => _workspaceRightPaneWidth;
    public double LibraryRightPaneWidth => _libraryRightPaneWidth;

    /// <summary>Explicit library preview width set by the user, if any.</summary>
    public double? PersistedLibraryRightPaneWidth => _libraryRightPaneUserWidth;

    /// <summary>
    /// Library pages and the note workspace keep separate right-pane widths, so resizing one does
    /// not disturb the other.
    /// </summary>
    private bool UsesLibraryRightPaneWidth => IsLibraryMode;
    public double RightPaneWidth => UsesLibraryRightPaneWidth
        ? _libraryRightPaneWidth
        : _workspaceRightPaneWidth;
    public bool LeftPaneUserExpanded => _leftPaneUserExpanded;
    public bool RightPaneUserExpanded => _rightPaneUserExpanded;
    public bool LibraryPreviewUserExpanded => _libraryRightPaneUserExpanded;
    public bool LeftPaneResponsiveSuppressed => _leftResponsiveSuppressed;
    public bool RightPaneResponsiveSuppressed => _rightResponsiveSuppressed;

    /// <summary>
    /// The collapsed flags follow the user's effective preference and ignore responsive
    /// suppression; the expanded flags below account for it.
    /// </summary>
    public bool IsLeftPaneCollapsed => !EffectiveLeftPaneUserExpanded;
    public bool IsRightPaneCollapsed => !EffectiveRightPaneUserExpanded;
    /// <summary>
    /// Outside note mode the left rail always counts as wanted, so it can only be collapsed from
    /// the workspace. In note mode it is forced open while the stored onboarding id equals the
    /// active tab's note id.
    /// </summary>
    private bool EffectiveLeftPaneUserExpanded =>
        IsNoteMode
            ? (_transientWorkspaceOnboardingNoteId == Workspace.ActiveTab?.NoteId
                || _leftPaneUserExpanded)
            : true;
    /// <summary>
    /// Outside note mode the library preference applies, and an open recovery queue forces the
    /// right rail to count as wanted.
    /// </summary>
    private bool EffectiveRightPaneUserExpanded =>
        IsNoteMode ? _rightPaneUserExpanded : IsRecoveryPreviewOpen || _libraryRightPaneUserExpanded;

    public bool IsLeftPaneExpanded => EffectiveLeftPaneUserExpanded && !_leftResponsiveSuppressed;
    /// <summary>
    /// The left side always shows something: the full rail when expanded, otherwise the strip.
    /// </summary>
    public bool IsLeftStripVisible => !IsLeftPaneExpanded;
    /// <summary>
    /// Expanded and strip are exclusive on the right. When the rail is suppressed or the preview is
    /// placed in the center, neither shows and the right side takes no width.
    /// </summary>
    public bool IsRightPaneExpanded => IsRightPaneVisible && EffectiveRightPaneUserExpanded && !_rightResponsiveSuppressed && !LibraryUsesCenterPreviewPlacement;
    public bool IsRightStripVisible => IsRightPaneVisible && !LibraryUsesCenterPreviewPlacement
        && !_rightResponsiveSuppressed && !EffectiveRightPaneUserExpanded;
    /// <summary>
    /// The library preview moves into the center once the width is measured and either the right
    /// rail is suppressed or the left rail, the right rail, two dividers and the minimum center do
    /// not fit. The full left width is counted even when that rail is collapsed.
    /// </summary>
    private bool LibraryUsesCenterPreviewPlacement =>
        IsLibraryMode
        && _availableWidth > 0
        && (_rightResponsiveSuppressed
            || _availableWidth < _leftPaneWidth + PaneSplitterWidth
                + RightPaneWidth + PaneSplitterWidth + CenterMinWidth);

    /// <summary>
    /// Incremented each time the pane layout state is raised.
    /// </summary>
    public int PaneLayoutRevision { get; private set; }

    /// <summary>
    /// The width left between both rails and dividers after any responsive suppression.
    /// Infinity before the available width has been measured.
    /// </summary>
    public double EffectiveCenterWidth
    {
        get
        {
            // Before the first measurement there is no width to divide, so an unbounded center is
            // reported.
            if (_availableWidth <= 0) return double.PositiveInfinity;
            // A collapsed left rail still costs a strip, but a right side that is neither expanded
            // nor showing a strip costs nothing.
            double left = IsLeftPaneExpanded
                ? _leftPaneWidth + PaneSplitterWidth
                : PaneStripWidth;
            double right = !IsRightPaneVisible
                ? 0
                : IsRightPaneExpanded
                    ? RightPaneWidth + PaneSplitterWidth
                    : IsRightStripVisible ? PaneStripWidth : 0;
            // Example: with a width of 1000, a left rail plus divider of 250 and a right rail plus
            // divider of 330, the center gets 420.
            return _availableWidth - left - right;
        }
    }

    /// <summary>
    /// Raised when the user changes a pane's visibility or width.
    /// </summary>
    public event EventHandler? ShellLayoutChanged;

    private void RaiseShellLayoutChanged() =>
        ShellLayoutChanged?.Invoke(this, EventArgs.Empty);

    public void ShowTrialOnboardingNavigation(Guid noteId)
    {
        // The responsive check runs again because a forced-open left rail can push the right rail
        // out, or itself be suppressed.
        _transientWorkspaceOnboardingNoteId = noteId;
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
    }

    private void ClearTrialOnboardingNavigation()
    {
        // Returns early so clearing an already-cleared id raises nothing.
        if (_transientWorkspaceOnboardingNoteId is null)
        {
            return;
        }

        _transientWorkspaceOnboardingNoteId = null;
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
    }

    private void ToggleLeftPane()
    {
        // Outside note mode the left rail is always wanted, so a toggle there would have no
        // visible effect and is ignored.
        if (!IsNoteMode) return;
        // Inverts what is visible rather than the stored preference: a rail suppressed for width
        // counts as collapsed, so clicking it asks for it open.
        _leftPaneUserExpanded = !IsLeftPaneExpanded;
        // Opening clears suppression, so the margin rule in EvaluateResponsive cannot keep it
        // hidden; only a center below CenterMinWidth can suppress it again.
        if (_leftPaneUserExpanded) _leftResponsiveSuppressed = false;
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
        RaiseShellLayoutChanged();
    }

    private void ToggleRightPane()
    {
        // The note workspace and the library keep separate right-rail preferences, so the toggle
        // writes only the one for the current mode.
        if (IsNoteMode)
            ToggleRightPaneCore(ref _rightPaneUserExpanded);
        else
            ToggleRightPaneCore(ref _libraryRightPaneUserExpanded);
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
        RaiseShellLayoutChanged();
    }

    private void ToggleRightPaneCore(ref bool userExpanded)
    {
        // A click on the strip opens the rail and lifts suppression, so EvaluateResponsive
        // re-checks it against the hard minimum only.
        if (IsRightStripVisible)
        {
            userExpanded = true;
            _rightResponsiveSuppressed = false;
        }
        else if (IsRightPaneExpanded)
        {
            userExpanded = false;
        }
        else
        {
            // When neither the rail nor the strip shows (suppressed, or the preview is in the
            // center), the stored preference is flipped, and it takes effect once there is room.
            userExpanded = !userExpanded;
        }
    }

    public void SetLeftPaneWidth(double width)
    {
        // The width is clamped first, so a drag past either limit stops at that limit, and moves
        // under half a unit are ignored to avoid churn from tiny drag jitter.
        double clamped = Math.Clamp(width, LeftPaneMinWidth, LeftPaneMaxWidth);
        if (Math.Abs(clamped - _leftPaneWidth) < 0.5) return;
        _leftPaneWidth = clamped;
        OnPropertyChanged(nameof(LeftPaneWidth));
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
        RaiseShellLayoutChanged();
    }

    public void SetRightPaneWidth(double width)
    {
        double clamped = Math.Clamp(width, RightPaneMinWidth, RightPaneMaxWidth);
        // On library pages the width is also recorded as the user's explicit choice, so the
        // library preview stops using its default width.
        if (UsesLibraryRightPaneWidth)
        {
            // The early return also requires an explicit width to exist: a first drag that lands
            // on the default width still records it as the user's width.
            if (Math.Abs(clamped - _libraryRightPaneWidth) < 0.5 && _libraryRightPaneUserWidth != null)
            {
                return;
            }
            _libraryRightPaneWidth = clamped;
            _libraryRightPaneUserWidth = clamped;
        }
        else
        {
            if (Math.Abs(clamped - _workspaceRightPaneWidth) < 0.5) return;
            _workspaceRightPaneWidth = clamped;
        }
        // All three width properties are raised because RightPaneWidth switches between the two
        // stored widths by mode.
        OnPropertyChanged(nameof(RightPaneWidth));
        OnPropertyChanged(nameof(WorkspaceRightPaneWidth));
        OnPropertyChanged(nameof(LibraryRightPaneWidth));
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
        RaiseShellLayoutChanged();
    }

    /// <summary>
    /// Only a valid positive width is stored; NaN or non-positive values leave the last measured
    /// width in place, and EvaluateResponsive then handles an unmeasured zero.
    /// </summary>
    public void UpdateAvailableWidth(double width)
    {
        if (double.IsNaN(width) || width <= 0) return;
        _availableWidth = width;
        EvaluateResponsive(width);
        RaiseLayoutState();
    }


    /// <summary>
    /// Unlike the pane flags, this setter raises ShellLayoutChanged, so a switcher toggle is
    /// reported the same way as a pane resize.
    /// </summary>
    public bool IsNoteSwitcherVisible
    {
        get => _isNoteSwitcherVisible;
        private set
        {
            if (_isNoteSwitcherVisible == value) return;
            _isNoteSwitcherVisible = value;
            OnPropertyChanged(nameof(IsNoteSwitcherVisible));
            RaiseShellLayoutChanged();
        }
    }

    public ICommand ToggleNoteSwitcherCommand { get; }

    private void ToggleNoteSwitcher() => IsNoteSwitcherVisible = !IsNoteSwitcherVisible;

    /// <summary>
    /// Writes the backing fields directly rather than through the setters, so a restore notifies
    /// bindings but does not raise ShellLayoutChanged.
    /// </summary>
    public void RestoreShellLayout(WorkspaceState state)
    {
        // A missing stored left or workspace right width keeps the current value; stored widths
        // are clamped to the same limits as a drag.
        if (state.ShellLeftPaneWidth is { } left)
            _leftPaneWidth = Math.Clamp(left, LeftPaneMinWidth, LeftPaneMaxWidth);
        if (state.ShellRightPaneWidth is { } right)
            _workspaceRightPaneWidth = Math.Clamp(right, RightPaneMinWidth, RightPaneMaxWidth);
        // A missing library width clears the user's explicit choice, so the library preview falls
        // back to its default width.
        _libraryRightPaneUserWidth = state.ShellLibraryRightPaneWidth is { } libraryRight
            ? Math.Clamp(libraryRight, RightPaneMinWidth, RightPaneMaxWidth)
            : null;
        _libraryRightPaneWidth = _libraryRightPaneUserWidth ?? LibraryRightPaneDefaultWidth;
        _leftPaneUserExpanded = state.ShellLeftPaneVisible;
        _rightPaneUserExpanded = state.ShellRightPaneVisible;
        _libraryRightPaneUserExpanded = state.ShellLibraryPreviewVisible;
        _isNoteSwitcherVisible = state.ShellNoteSwitcherVisible;
        OnPropertyChanged(nameof(LeftPaneWidth));
        OnPropertyChanged(nameof(RightPaneWidth));
        OnPropertyChanged(nameof(WorkspaceRightPaneWidth));
        OnPropertyChanged(nameof(LibraryRightPaneWidth));
        OnPropertyChanged(nameof(LibraryPreviewUserExpanded));
        OnPropertyChanged(nameof(IsNoteSwitcherVisible));
        // Suppression is recomputed after all preferences are restored, since the preferences
        // decide which rails are wanted.
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
    }

    /// <summary>
    /// Decides which wanted rails must give way so the center keeps CenterMinWidth. The right rail
    /// is tested before the left, so it gives way first.
    /// </summary>
    private void EvaluateResponsive(double width)
    {
        // Without a measured width nothing is suppressed, so every rail shows as preferred until
        // the first measurement.
        if (width <= 0)
        {
            _leftResponsiveSuppressed = false;
            _rightResponsiveSuppressed = false;
            return;
        }
        bool leftWanted = EffectiveLeftPaneUserExpanded;
        bool rightWanted = EffectiveRightPaneUserExpanded && IsRightPaneVisible;
        // Example: at width 1000 with 250 taken by the left rail and divider and 330 by the right,
        // the center is 420. If that is under CenterMinWidth the right rail is suppressed; on a
        // library page it then takes no width, the center becomes 750, and the left rail is tested
        // against that.
        double Center(bool suppressLeft, bool suppressRight)
        {
            double left = leftWanted && !suppressLeft
                ? _leftPaneWidth + PaneSplitterWidth : PaneStripWidth;
            // Unavailable right rails, and suppressed library previews, take no width at all
            // rather than a collapsed strip.
            double right = !IsRightPaneVisible
                ? 0
                : rightWanted && !suppressRight
                    ? RightPaneWidth + PaneSplitterWidth
                    : IsLibraryMode && suppressRight ? 0 : PaneStripWidth;
            return width - left - right;
        }
        bool suppressRight = false, suppressLeft = false;
        // The left test uses the center that is left after any right suppression, so the left rail
        // is suppressed only if dropping the right rail was not enough.
        if (rightWanted && Center(suppressLeft, suppressRight) < CenterMinWidth)
            suppressRight = true;
        if (leftWanted && Center(suppressLeft, suppressRight) < CenterMinWidth)
            suppressLeft = true;
        // A rail that is already suppressed stays suppressed until the center has room for it
        // plus a margin, so rails do not flicker at the threshold.
        if (_rightResponsiveSuppressed && rightWanted && !suppressRight
            && Center(suppressLeft, suppressRight: false) < 488d)
            suppressRight = true;
        if (_leftResponsiveSuppressed && leftWanted && !suppressLeft
            && Center(suppressLeft: false, suppressRight) < 488d)
            suppressLeft = true;
        // Both flags are written together after all four checks, so every check reads the previous
        // pass's suppression state.
        _leftResponsiveSuppressed = suppressLeft;
        _rightResponsiveSuppressed = suppressRight;
        // Suppression can move the library preview between the right rail and the center, so
        // placement is recomputed last.
        UpdateLibraryPreviewPlacement();
    }

    /// <summary>
    /// Called when mode or page changes alter whether the right rail exists, since that changes how
    /// much width the rails need.
    /// </summary>
    private void OnRightRelevanceChanged()
    {
        EvaluateResponsive(_availableWidth);
        RaiseLayoutState();
    }

    /// <summary>
    /// Records the request first, so UpdateLibraryPreviewPlacement can show the preview in the
    /// center when the rail cannot fit.
    /// </summary>
    private void RequestLibraryPreview()
    {
        _libraryPreviewRequested = true;
        // When the rail fits but the user has collapsed it, the preview opens by expanding the
        // library rail. This is treated as a layout change, so ShellLayoutChanged is raised.
        if (!LibraryUsesCenterPreviewPlacement && !_libraryRightPaneUserExpanded)
        {
            _libraryRightPaneUserExpanded = true;
            EvaluateResponsive(_availableWidth);
            RaiseLayoutState();
            RaiseShellLayoutChanged();
        }
        UpdateLibraryPreviewPlacement();
        RaiseLibraryPreviewState();
    }

    private void CloseNarrowLibraryPreview()
    {
        // In the recovery queue, closing the preview leaves the Recovery page entirely rather than
        // just hiding the preview.
        if (IsRecoveryPreviewOpen)
        {
            CloseRecoveryQueue();
            return;
        }
        // The request is cleared even when no center preview is showing, so a later narrowing of
        // the window does not reopen it.
        _libraryPreviewRequested = false;
        if (!_showNarrowLibraryPreview) return;
        _showNarrowLibraryPreview = false;
        RaiseLibraryPreviewState();
    }

    private void CloseLibraryPreview()
    {
        // Notifications are raised only when there was a pending request or a shown center preview
        // to clear.
        bool hadCenterInvitation = _libraryPreviewRequested || _showNarrowLibraryPreview;
        _libraryPreviewRequested = false;
        _showNarrowLibraryPreview = false;
        if (!hadCenterInvitation) return;
        RaiseLibraryPreviewState();
    }

    /// <summary>Opens the Archived/Trash recovery queue with its preview, selecting the first note when none is selected.</summary>
    public void OpenRecoveryQueue()
    {
        // With no Archived or Trash notes there is nothing to preview, so the queue does not open.
        if (!HasRecoveryNotes) return;
        // An existing selection is kept; otherwise the first recovery note is selected, so the
        // preview has content.
        SelectedRecoveryNote ??= RecoveryNotesBrowse.FirstOrDefault();
        Navigate(HomePage.Recovery);
        // The preview request is set after navigating, and placement is then recomputed for the
        // Recovery page.
        _libraryPreviewRequested = true;
        UpdateLibraryPreviewPlacement();
        RaiseLibraryPreviewState();
    }

    private void CloseRecoveryQueue()
    {
        // Does nothing unless the Recovery page is current, so it cannot pull the user away from
        // another page.
        if (SelectedPage != HomePage.Recovery) return;
        // This deliberately leaves SelectedRecoveryNote and any Recovery search text untouched.
        Navigate(HomePage.GeneralNotes);
    }

    private void RaiseRecoveryPreviewState()
    {
        OnPropertyChanged(nameof(IsRecoveryPreviewOpen));
        OnPropertyChanged(nameof(LibraryPreviewHeaderTitle));
        OnPropertyChanged(nameof(ShowNarrowLibraryPreview));
        OnPropertyChanged(nameof(ShowWideLibraryPreview));
    }

    private void UpdateLibraryPreviewPlacement()
    {
        // All four must hold: a library page, a pending request, rails too wide for the window,
        // and something to show (a selected item or the recovery queue).
        bool show = IsLibraryMode
            && _libraryPreviewRequested
            && LibraryUsesCenterPreviewPlacement
            && (LibraryPreviewItem is not null || IsRecoveryPreviewOpen);
        // Notifications are raised only when the decision flips.
        if (_showNarrowLibraryPreview == show) return;
        _showNarrowLibraryPreview = show;
        RaiseLibraryPreviewState();
    }

    /// <summary>
    /// Raises every property that reads the preview selection or the center preview flag, including
    /// the browse lists that hide behind it.
    /// </summary>
    private void RaiseLibraryPreviewState()
    {
        OnPropertyChanged(nameof(LibraryPreviewItem));
        OnPropertyChanged(nameof(HasLibraryPreviewSelection));
        OnPropertyChanged(nameof(ShowNarrowLibraryPreview));
        OnPropertyChanged(nameof(ShowWideLibraryPreview));
        OnPropertyChanged(nameof(ShowGeneralNotesBrowse));
        OnPropertyChanged(nameof(ShowAttachedNotesBrowse));
        OnPropertyChanged(nameof(ShowLegacySurface));
        OnPropertyChanged(nameof(BackToLibraryLabel));
    }

    /// <summary>Raises the properties whose rail/strip visibility can change after width or preference changes.</summary>
    private void RaiseLayoutState()
    {
        // Raised after every width or preference change, because each of these is derived from the
        // same fields rather than stored.
        OnPropertyChanged(nameof(IsLeftPaneCollapsed));
        OnPropertyChanged(nameof(IsRightPaneCollapsed));
        OnPropertyChanged(nameof(LeftPaneUserExpanded));
        OnPropertyChanged(nameof(RightPaneUserExpanded));
        OnPropertyChanged(nameof(LeftPaneResponsiveSuppressed));
        OnPropertyChanged(nameof(RightPaneResponsiveSuppressed));
        OnPropertyChanged(nameof(IsLeftPaneExpanded));
        OnPropertyChanged(nameof(IsLeftStripVisible));
        OnPropertyChanged(nameof(IsRightPaneExpanded));
        OnPropertyChanged(nameof(IsRightStripVisible));
        OnPropertyChanged(nameof(ShowWideLibraryPreview));
        OnPropertyChanged(nameof(EffectiveCenterWidth));
        // The revision is bumped after the individual properties, so a listener on it sees the
        // other values already updated.
        PaneLayoutRevision++;
        OnPropertyChanged(nameof(PaneLayoutRevision));
    }

    // ----- General Notes / Attached Notes browse surfaces -----

    /// <summary>True when at least one attached-note group exists.</summary>
    public bool HasAttachedNotes => AttachedNoteGroups.Count > 0;

    public string AttachedNotesSummary
    {
        get
        {
            // Example: two groups with 2 and 1 notes give "3 notes across 2 files"; with no groups
            // it reads "0 notes across 0 files".
            int noteCount = AttachedNoteGroups.Sum(group => group.NoteCount);
            int groupCount = AttachedNoteGroups.Count;
            return $"{noteCount} {(noteCount == 1 ? "note" : "notes")} across {groupCount} {(groupCount == 1 ? "file" : "files")}";
        }
    }

    /// <summary>Concrete no-attachments copy for structural emptiness or non-empty filtering without matches.</summary>
    public string AttachedNotesEmptyStateTitle =>
        HasSearchText
            ? $"No attached files or notes match “{SearchText}”."
            : "No Attached Notes yet";

    public string AttachedNotesEmptyStateDetail =>
        HasSearchText
            ? "Try a different file, app, or note title."
            : "Notes attached to a file or application appear here, grouped by the work they belong to.";

    private void RaiseAttachedBrowseState()
    {
        OnPropertyChanged(nameof(HasAttachedNotes));
        OnPropertyChanged(nameof(AttachedNotesSummary));
        OnPropertyChanged(nameof(AttachedNotesEmptyStateTitle));
        OnPropertyChanged(nameof(AttachedNotesEmptyStateDetail));
    }

    /// <summary>Raises every binding that can depend on <see cref="IsWorkspaceVisible"/>.</summary>
    private void RaiseCenterModeChanged()
    {
        // The ShowWorkspace setter calls this when visibility changes; every mode-dependent flag
        // is raised, then preview state, layout, the responsive check and follow state are
        // refreshed in turn.
        OnPropertyChanged(nameof(CenterMode));
        OnPropertyChanged(nameof(IsNoteMode));
        OnPropertyChanged(nameof(IsBrowseMode));
        OnPropertyChanged(nameof(IsGeneralNotesBrowse));
        OnPropertyChanged(nameof(IsAttachedNotesBrowse));
        OnPropertyChanged(nameof(IsLibraryMode));
        OnPropertyChanged(nameof(ShowGeneralNotesBrowse));
        OnPropertyChanged(nameof(ShowAttachedNotesBrowse));
        OnPropertyChanged(nameof(ShowSettingsPage));
        OnPropertyChanged(nameof(ShowRecoveryBrowse));
        OnPropertyChanged(nameof(IsLegacyBrowse));
        OnPropertyChanged(nameof(ShowNoWorkHome));
        OnPropertyChanged(nameof(ShowSearchPage));
        OnPropertyChanged(nameof(ShowSearchLanding));
        OnPropertyChanged(nameof(ShowSearchResultsEmpty));
        OnPropertyChanged(nameof(LibraryHeaderCountLabel));
        OnPropertyChanged(nameof(IsGeneralNotesSupporting));
        OnPropertyChanged(nameof(IsRightPaneVisible));
        OnPropertyChanged(nameof(IsRightPreviewMode));
        OnPropertyChanged(nameof(RightPaneWidth));
        RaiseLibraryPreviewState();
        RaiseLayoutState();
        // The right rail's existence depends on the mode, so suppression must be re-evaluated
        // after a mode change.
        OnRightRelevanceChanged();
        RaiseFollowState();
    }

    public HomePage SelectedPage
    {
        get => _selectedPage;
        private set
        {
            // Nothing below runs when the page is unchanged.
            if (!SetProperty(ref _selectedPage, value)) return;
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(IsGeneralNotesBrowse));
            OnPropertyChanged(nameof(IsAttachedNotesBrowse));
            OnPropertyChanged(nameof(IsLibraryMode));
            OnPropertyChanged(nameof(ShowGeneralNotesBrowse));
            OnPropertyChanged(nameof(ShowAttachedNotesBrowse));
            OnPropertyChanged(nameof(ShowSettingsPage));
            OnPropertyChanged(nameof(ShowRecoveryBrowse));
            OnPropertyChanged(nameof(IsRecoveryPreviewOpen));
            OnPropertyChanged(nameof(LibraryPreviewHeaderTitle));
            OnPropertyChanged(nameof(IsLegacyBrowse));
            OnPropertyChanged(nameof(ShowSearchPage));
            OnPropertyChanged(nameof(ShowSearchLanding));
            OnPropertyChanged(nameof(ShowSearchResultsEmpty));
            OnPropertyChanged(nameof(ShowNoWorkHome));
            OnPropertyChanged(nameof(IsGeneralNotesSupporting));
            OnPropertyChanged(nameof(IsRightPaneVisible));
            OnPropertyChanged(nameof(IsRightPreviewMode));
            OnPropertyChanged(nameof(RightPaneWidth));
            OnPropertyChanged(nameof(BackToLibraryLabel));
            RaiseLibraryPreviewState();
            OnRightRelevanceChanged();
            RaiseLandingState();
            OnPropertyChanged(nameof(IsCurrentContextPage));
            OnPropertyChanged(nameof(IsLibraryPage));
            OnPropertyChanged(nameof(IsAttachedNotesPage));
            OnPropertyChanged(nameof(IsArchivedPage));
            OnPropertyChanged(nameof(IsLibraryResultPage));
            OnPropertyChanged(nameof(CanCreateFromCurrentPage));
            OnPropertyChanged(nameof(SearchPlaceholder));
            OnPropertyChanged(nameof(SearchHelpText));
            OnPropertyChanged(nameof(CanSearchLibrary));
            // Both collection views are refreshed because their filters depend on the selected
            // page.
            RefreshCollectionView(VisibleNotesView);
            RefreshCollectionView(LibraryResultsView);
            RaiseLibraryResultState();
            // Layout is raised near the end, after OnRightRelevanceChanged has recomputed
            // suppression for the new page.
            RaiseLayoutState();
            RaiseFollowState();
        }
    }

    /// <summary>
    /// Any page not listed, including Settings, falls back to the Settings title.
    /// </summary>
    public string PageTitle => SelectedPage switch
    {
        HomePage.CurrentContext => "Current Context",
        HomePage.AllNotes => "All Notes",
        HomePage.GeneralNotes => "General Notes",
        HomePage.AttachedNotes => "Attached Notes",
        HomePage.PinnedToDesktop => "Pinned to Desktop",
        HomePage.Search => "Search",
        HomePage.Recovery => "Recovery",
        HomePage.Archived => "Archived",
        HomePage.Trash => "Trash",
        _ => "Settings"
    };
}
