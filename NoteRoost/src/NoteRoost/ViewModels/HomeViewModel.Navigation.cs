/*
 * Builds the home screen's navigation, license, recovery-queue and workspace-list state that the
 * view binds to. Each rebuild method clears a bound collection under `_collectionGate`, refills it
 * from `AllNotes` through shared filters, then raises change notifications so bindings and command
 * availability refresh. Notes queued in `_pendingRecoveryNoteIds` are left out of every normal
 * surface until they are resolved, and any change to that queue triggers a full rebuild of those
 * surfaces. Page changes pass through `Navigate`, which records the last library page and picks
 * how much of the library models to rebuild.
 */
using System.ComponentModel;
using NoteRoost.Services;
using Roost.Core.FileIdentity;
using Roost.Data;

namespace NoteRoost.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Pro and Trial get their own headline; every other mode, Expired included, falls through to
    /// the default text.
    /// </summary>
    public string LicenseHeadline => _licenseStateProvider.Current.Mode switch
    {
        LicenseMode.Trial => "ClingNote Trial",
        LicenseMode.Pro => "ClingNote Pro",
        _ => "ClingNote Free"
    };
    public bool HasLicenseSubheadline => _licenseStateProvider.Current.Mode == LicenseMode.Trial;
    /// <summary>
    /// Pluralises on the remaining day count: 1 gives "1 day remaining" and 3 gives "3 days
    /// remaining". A null count gives an empty string.
    /// </summary>
    public string LicenseSubheadline =>
        _licenseStateProvider.Current.TrialDaysRemaining is int days
            ? $"{days} day{(days == 1 ? string.Empty : "s")} remaining"
            : string.Empty;
    public string LicenseBodyText => _licenseStateProvider.Current.Mode switch
    {
        LicenseMode.Pro or LicenseMode.Trial => "Context Following enabled.",
        LicenseMode.Expired => "Your notes are still here. Context Following requires Pro.",
        _ => "Context Following requires Pro."
    };
    /// <summary>
    /// Only a Free profile that has never started a trial can start one, so Expired and earlier
    /// trial users are excluded.
    /// </summary>
    public bool CanStartTrial => _licenseStateProvider.Current.Mode == LicenseMode.Free &&
                                 !_licenseStateProvider.Current.HasEverStartedTrial;
    public bool ShowUpgradeToPro => _licenseStateProvider.Current.Mode != LicenseMode.Pro;
    public bool ShowManageSubscription => _licenseStateProvider.Current.Mode == LicenseMode.Pro;
    public bool ShowDeactivateDevice => _licenseStateProvider.Current.Mode == LicenseMode.Pro;
    public bool CanDeactivateDevice => true;
    public bool ShowActivateLicense => _licenseStateProvider.Current.Mode != LicenseMode.Pro;

    /// <summary>
    /// Re-raises every license-bound property and command only when the mode differs from the last
    /// presented one. It returns true only when the change newly grants ContextFollowing, so a
    /// caller can act once on that upgrade.
    /// </summary>
    private bool RefreshLicensePresentation()
    {
        var mode = _licenseStateProvider.Current.Mode;
        // An unchanged mode returns false straight away, so repeated calls with the same mode
        // raise no notifications.
        if (_presentedLicenseMode == mode)
        {
            return false;
        }

        // Both entitlement checks use states built from the mode alone, so before and after are
        // compared on mode alone.
        var previous = new LicenseState(_presentedLicenseMode, null, null)
            .HasEntitlement(LicenseEntitlement.ContextFollowing);
        var current = new LicenseState(mode, null, null).HasEntitlement(LicenseEntitlement.ContextFollowing);
        _presentedLicenseMode = mode;

        OnPropertyChanged(nameof(IsContextFollowingEnabled));
        OnPropertyChanged(nameof(LicenseHeadline));
        OnPropertyChanged(nameof(HasLicenseSubheadline));
        OnPropertyChanged(nameof(LicenseSubheadline));
        OnPropertyChanged(nameof(LicenseBodyText));
        OnPropertyChanged(nameof(CanStartTrial));
        OnPropertyChanged(nameof(ShowUpgradeToPro));
        OnPropertyChanged(nameof(ShowManageSubscription));
        OnPropertyChanged(nameof(ShowDeactivateDevice));
        OnPropertyChanged(nameof(ShowActivateLicense));
        StartTrialCommand.RaiseCanExecuteChanged();
        UpgradeToProCommand.RaiseCanExecuteChanged();
        ManageSubscriptionCommand.RaiseCanExecuteChanged();
        DeactivateDeviceCommand.RaiseCanExecuteChanged();
        ActivateLicenseCommand.RaiseCanExecuteChanged();
        // Free→Pro returns true (assuming HasEntitlement grants ContextFollowing for Pro and not
        // for Free), while Pro→Trial returns false because the entitlement was already held.
        return !previous && current;
    }

    /// <summary>
    /// Joins the kind, id and three target fields with pipes, so a null id and a null target give
    /// the kind followed by four pipes.
    /// </summary>
    private static string WorkKey(CurrentWorkKind kind, Guid? id, DetectedTargetDescriptor? target) =>
        $"{kind}|{id}|{target?.DisplayName}|{target?.Application}|{target?.Qualifier}";

    /// <summary>Records where routing the center to the current work led, for the crash/trace journal.</summary>
    private void RecordStartupRoute(string route, Guid? noteId = null)
        => CrashDiagnosticJournal.Record(
            "home-center-route",
            ("route", route),
            ("noteId", noteId),
            ("workKind", _currentWorkKind),
            ("page", SelectedPage));

    /// <summary>
    /// Marks startup routing as pending. A fresh profile goes straight to the general notes page
    /// because there is no current work to route to.
    /// </summary>
    public void BeginStartupRouting()
    {
        _pendingStartupRoute = true;
        if (IsGenuinelyFreshProfile)
        {
            Navigate(HomePage.GeneralNotes);
        }
    }

    // Embedded notes must not make an otherwise pristine profile look established, so routing
    // first asks whether any live primary note exists at all.
    private bool IsGenuinelyFreshProfile =>
        !AllNotes.Any(static note => note.IsActive && !note.IsEmbeddedNote);

    /// <summary>
    /// Starts a short editor-activity grace period, or clears it when the editor is no longer busy.
    /// </summary>
    public void SetEditorBusy(bool busy) => _lastEditorActivityAt = busy ? Environment.TickCount64 : 0;

    /// <summary>
    /// A launch intent can arrive before the keyed note-tab collection contains the requested
    /// contextual or general row. Await the tab's visual-ready signal so launch handling never
    /// races an empty tab.
    /// </summary>
    internal event Action<Guid>? VisualReadinessAwaited;
    /// <summary>
    /// Only one readiness wait is held at a time: a new call replaces the stored note id and
    /// completion source. The event fires after they are stored, so a handler that signals
    /// readiness synchronously still completes this wait.
    /// </summary>
    internal Task WaitForNoteVisuallyReadyAsync(Guid noteId)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside
        // `NotifyPrimaryTabVisuallyReady` when it calls SetResult.
        var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingVisualReadyNoteId = noteId;
        _pendingVisualReadySignal = source;
        VisualReadinessAwaited?.Invoke(noteId);
        return source.Task;
    }

    /// <summary>
    /// Completes the pending wait only when the ready tab's note id matches the awaited id. A
    /// signal for any other note, or one arriving with nothing pending, is ignored.
    /// </summary>
    internal void NotifyPrimaryTabVisuallyReady(Guid? noteId)
    {
        var signal = _pendingVisualReadySignal;
        if (signal is null || _pendingVisualReadyNoteId != noteId)
        {
            return;
        }

        // The fields are cleared before SetResult so the pending slot is already empty when the
        // completed wait is observed.
        _pendingVisualReadySignal = null;
        _pendingVisualReadyNoteId = null;
        signal.SetResult(true);
    }

    /// <summary>
    /// A zero timestamp means the editor was marked idle. Otherwise the window stays open while
    /// elapsed ticks are below the grace constant: marked busy at 10,000 ms and checked at 10,400
    /// ms gives 400 ms elapsed.
    /// </summary>
    private bool IsEditingActivityWindowOpen() =>
        _lastEditorActivityAt != 0 &&
        Environment.TickCount64 - _lastEditorActivityAt < EditorActivityGraceMilliseconds;

    /// <summary>
    /// Receives only the three precomputed context-action state bits from the app shell. The
    /// view-model exposes them to XAML without retaining recovery identities in ambient presentation
    /// state; the shell remains the sole owner of their truth.
    /// </summary>
    public void UpdateContextRecoveryActions(bool canResolve, bool canClearRemembered, bool canUndo)
    {
        // Each bit raises its property and command notification only when its value actually
        // changes.
        if (_canResolveCurrentWork != canResolve)
        {
            _canResolveCurrentWork = canResolve;
            OnPropertyChanged(nameof(CanResolveCurrentWork));
            ResolveCurrentWorkCommand.RaiseCanExecuteChanged();
        }

        if (_canClearRememberedChoice != canClearRemembered)
        {
            _canClearRememberedChoice = canClearRemembered;
            OnPropertyChanged(nameof(CanClearRememberedChoice));
            ClearRememberedChoiceCommand.RaiseCanExecuteChanged();
        }

        if (_canUndoRememberedChoice != canUndo)
        {
            _canUndoRememberedChoice = canUndo;
            OnPropertyChanged(nameof(CanUndoRememberedChoice));
            UndoRememberedChoiceCommand.RaiseCanExecuteChanged();
        }
    }

    private void ResumeFollowing() => ReturnToCurrentWork();

    /// <summary>
    /// Splits the current context's notes into archived, active and hidden lists, filling them in
    /// the order `Order` returns.
    /// </summary>
    private void RefreshCurrentGroups()
    {
        lock (_collectionGate)
        {
            CurrentActiveNotes.Clear();
            CurrentHiddenNotes.Clear();
            CurrentArchivedNotes.Clear();
            // The lists are cleared before this check, so having no current context leaves all
            // three empty rather than stale.
            if (_currentContextId is null)
            {
                return;
            }

            var matches = AllNotes.Where(note =>
                IsNormalSurfaceNote(note) && note.ContextId == _currentContextId && !note.IsEmbeddedNote);
            foreach (var note in Order(matches))
            {
                // Archived wins over every other flag, so an archived note never also appears as
                // active or hidden.
                if (note.IsArchived)
                {
                    CurrentArchivedNotes.Add(note);
                    continue;
                }

                // An active note counts as visible if it was open or is pinned to the desktop;
                // other active notes are hidden, and inactive unarchived notes appear in no list.
                if (note.IsActive && (note.WasOpen || note.IsPinnedToDesktop))
                {
                    CurrentActiveNotes.Add(note);
                }
                else if (note.IsActive)
                {
                    CurrentHiddenNotes.Add(note);
                }
            }
        }
    }

    private static bool IsVisibleLibrarySection(HomePage page) =>
        page is HomePage.GeneralNotes or HomePage.AllNotes or HomePage.Search
            or HomePage.AttachedNotes or HomePage.Archived;

    /// <summary>
    /// Exposes the remembered page as its enum name so it can be saved and later passed to
    /// `RestoreLastVisibleLibraryPage`.
    /// </summary>
    public string LastVisibleLibraryPageName => _lastVisibleLibraryPage.ToString();

    public void RestoreLastVisibleLibraryPage(string savedPageName)
    {
        // Names that fail to parse, or parse to a non-library page, are ignored and the current
        // remembered page is kept. Enum.TryParse also accepts numeric text, which the section
        // check then filters.
        if (Enum.TryParse<HomePage>(savedPageName, out var page) && IsVisibleLibrarySection(page))
        {
            _lastVisibleLibraryPage = page;
        }
    }

    /// <summary>
    /// If a library section is already selected, only the workspace is hidden. Otherwise the
    /// remembered library page is navigated to, and that also hides the workspace.
    /// </summary>
    private void ReturnToLibrary()
    {
        if (IsVisibleLibrarySection(SelectedPage))
        {
            ShowWorkspace = false;
        }
        else
        {
            Navigate(_lastVisibleLibraryPage);
        }
    }

    /// <summary>
    /// Handles page picks made by the user. Unparseable parameters and Search are ignored here,
    /// without clearing pause or protection state.
    /// </summary>
    private void NavigateByUser(object? parameter)
    {
        if (!Enum.TryParse<HomePage>(parameter?.ToString(), out var page))
        {
            return;
        }

        if (page == HomePage.Search)
        {
            return;
        }

        // Any running search is cancelled and the preview closed before the page changes. The
        // pause and protection flags are then cleared, so a user pick always resumes following.
        CancelSearchForNavigation();
        CloseLibraryPreview();
        _protectionPending = false;
        _paused = false;

        // The current-context page is reached by routing to current work rather than by a plain
        // page switch.
        if (page is HomePage.CurrentContext)
        {
            RouteCenterToCurrentWork();
        }
        else
        {
            Navigate(page);
        }
        RaiseFollowState();
    }

    /// <summary>
    /// The preview is closed and the active library selection remembered before `SelectedPage`
    /// changes, so both act on the page being left.
    /// </summary>
    private void Navigate(HomePage page)
    {
        CloseLibraryPreview();
        RememberActiveLibrarySelection();
        var previousPage = SelectedPage;
        SelectedPage = page;
        if (IsVisibleLibrarySection(page))
        {
            _lastVisibleLibraryPage = page;
        }

        // Entering or leaving Search rebuilds the flat results, tree pages rebuild their tree, and
        // any other page only reorders the existing flat rows.
        if (page == HomePage.Search || previousPage == HomePage.Search)
        {
            RebuildLibraryModels(rebuildFlatResults: true);
        }
        else if (IsTreeLibraryPage(page))
        {
            RebuildLibraryModels(treePage: page);
        }
        else
        {
            ReorderFlatLibraryRows();
        }

        ShowWorkspace = false;
    }

    public bool HasRecoveryNotes => RecoveryNotesBrowse.Count > 0;
    public int RecoveryNotesBrowseCount => RecoveryNotesBrowse.Count;
    public string RecoveryNotesBrowseLabel => RecoveryNotesBrowseCount == 1
        ? "Recovery — 1 item waiting"
        : $"Recovery — {RecoveryNotesBrowseCount} items waiting";
    public string RecoveryStripLabel => RecoveryNotesBrowseCount == 1
        ? "Recovery · 1 item waiting"
        : $"Recovery · {RecoveryNotesBrowseCount} items waiting";

    public RecoveryNoteItemViewModel? SelectedRecoveryNote
    {
        get => _selectedRecoveryNote;
        set
        {
            // SetProperty returns false for the same value, so reselecting a row raises no extra
            // notifications or command updates.
            if (!SetProperty(ref _selectedRecoveryNote, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelectedRecoveryNote));
            RecoverSelectedRecoveryCommand.RaiseCanExecuteChanged();
            DiscardSelectedRecoveryCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasSelectedRecoveryNote => SelectedRecoveryNote is not null;

    public LibraryNoteItemViewModel? SelectedGeneralNote
    {
        get => _selectedGeneralNote;
        set => SetSelectedGeneralNote(value, recordActivity: true);
    }

    public bool HasGeneralNoteSelection => _selectedGeneralNote is not null;
    public bool HasGeneralNotes => GeneralNotesBrowse.Count > 0;
    public int GeneralNotesBrowseCount => GeneralNotesBrowse.Count;
    public string GeneralNotesBrowseCountLabel => GeneralNotesBrowseCount == 1
        ? "1 note"
        : $"{GeneralNotesBrowseCount} notes";

    /// <summary>
    /// Rebuilds the general-notes list of active, context-free, non-embedded notes, then restores
    /// the earlier selection by note id.
    /// </summary>
    private void RebuildGeneralNotesBrowse()
    {
        // Captured before clearing, because rebuilt rows are new objects and the old row would no
        // longer be in the list.
        var previous = SelectedGeneralNote;
        lock (_collectionGate)
        {
            GeneralNotesBrowse.Clear();

            var matches = AllNotes.Where(note =>
                IsNormalSurfaceNote(note) && note.IsActive && note.ContextId is null && !note.IsEmbeddedNote);
            foreach (var note in OrderLibrary(matches))
            {
                GeneralNotesBrowse.Add(CreateStandaloneRow(
                    note,
                    LibraryMetadata(note),
                    selected => SetSelectedGeneralNote(selected, recordActivity: true)));
            }
        }

        // Reselects by NoteId without recording activity, so a rebuild neither counts as use nor
        // requests a preview. If the note is gone, the selection becomes null.
        SetSelectedGeneralNote(
            previous is null ? null : GeneralNotesBrowse.FirstOrDefault(row => row.NoteId == previous.NoteId),
            recordActivity: false);

        OnPropertyChanged(nameof(HasGeneralNotes));
        OnPropertyChanged(nameof(GeneralNotesBrowseCount));
        OnPropertyChanged(nameof(GeneralNotesBrowseCountLabel));
    }

    /// <summary>
    /// Notes waiting in the recovery queue are kept off every normal surface until they are
    /// resolved.
    /// </summary>
    private bool IsNormalSurfaceNote(GeneralNoteViewModel note) =>
        !_pendingRecoveryNoteIds.Contains(note.Id);

    /// <summary>
    /// Rebuilds only surfaces that may legitimately contain a primary general note. The Recovery
    /// page is intentionally not refreshed here: `SetPendingRecoveryItems` owns that view and must
    /// update it immediately when startup restores a crash-recovery note.
    /// </summary>
    private void RefreshNormalSurfacesAfterRecoveryQueueChanged()
    {
        RefreshCurrentGroups();
        // The tree is rebuilt only when the current page is a tree page; otherwise null is passed
        // and just the flat results are rebuilt.
        RebuildLibraryModels(
            rebuildFlatResults: true,
            treePage: IsTreeLibraryPage(SelectedPage) ? SelectedPage : null);
        RebuildArchivedNotes();
        RebuildWorkspaceContextNotes();
        RebuildGeneralNotesBrowse();
        RefreshCollectionView(GeneralNotesView);
        RefreshCollectionView(ScreenPinnedNotesView);
        RefreshCollectionView(VisibleNotesView);
        RefreshCollectionView(LibraryResultsView);
        // Deep search is started without being awaited, and only while search text is present.
        if (HasSearchText)
        {
            _ = RunDeepSearchAsync();
        }
        RaiseLibraryCounts();
        OnPropertyChanged(nameof(RecentlyEditedForSearch));
    }

    /// <summary>
    /// A null handler throws at once instead of being stored.
    /// </summary>
    public void SetRecoveryActionHandler(Func<Guid, RecoveryChoice, Task> handler) =>
        _resolveRecoveryAction = handler ?? throw new ArgumentNullException(nameof(handler));

    public void SetRecoveryDecisionHandler(Func<Guid, Task> handler) =>
        _openRecoveryDecision = handler ?? throw new ArgumentNullException(nameof(handler));

    /// <summary>
    /// Wraps each id and title into a recovery row with a fixed "General" label, empty details and
    /// the current UTC time.
    /// </summary>
    public void SetPendingRecoveryNotes(IEnumerable<(Guid NoteId, string Title)> recoveries)
    {
        SetPendingRecoveryItems(recoveries.Select(item =>
            new RecoveryNoteItemViewModel(item.NoteId, item.Title, "General", string.Empty, DateTimeOffset.UtcNow, string.Empty)));
    }

    /// <summary>
    /// Replaces the whole recovery queue. Duplicate and empty ids are dropped, the first row is
    /// selected, and all normal surfaces are rebuilt because queued notes are hidden from them.
    /// </summary>
    public void SetPendingRecoveryItems(IEnumerable<RecoveryNoteItemViewModel> recoveries)
    {
        ArgumentNullException.ThrowIfNull(recoveries);
        // Empty ids are dropped, and for a repeated id the first occurrence wins while first-seen
        // order is kept: ids A, B, A give rows A, B.
        var ordered = recoveries
            .Where(item => item.NoteId != Guid.Empty)
            .GroupBy(item => item.NoteId)
            .Select(group => group.First())
            .ToArray();

        // The id set and the row list are cleared and refilled together so they always hold the
        // same notes.
        _pendingRecoveryNoteIds.Clear();
        RecoveryNotesBrowse.Clear();
        foreach (var item in ordered)
        {
            _pendingRecoveryNoteIds.Add(item.NoteId);
            RecoveryNotesBrowse.Add(item);
        }

        // Startup may restore several queued recoveries in one pass. Select the first row so the
        // dedicated recovery page always has an obvious primary action.
        SelectedRecoveryNote = RecoveryNotesBrowse.FirstOrDefault();

        OnPropertyChanged(nameof(HasRecoveryNotes));
        OnPropertyChanged(nameof(RecoveryNotesBrowseCount));
        OnPropertyChanged(nameof(RecoveryNotesBrowseLabel));
        OnPropertyChanged(nameof(RecoveryStripLabel));
        OnPropertyChanged(nameof(HasSelectedRecoveryNote));
        RefreshNormalSurfacesAfterRecoveryQueueChanged();
    }

    /// <summary>
    /// Removes one note from the queue and returns it to the normal surfaces. An id not in the
    /// queue returns early with no notifications.
    /// </summary>
    public void ResolvePendingRecoveryNote(Guid noteId)
    {
        if (!_pendingRecoveryNoteIds.Remove(noteId))
        {
            return;
        }

        var row = RecoveryNotesBrowse.FirstOrDefault(item => item.NoteId == noteId);
        if (row is not null)
        {
            RecoveryNotesBrowse.Remove(row);
        }

        // The selection moves to the first remaining row only when the removed row was the
        // selected one; an empty queue makes it null.
        if (SelectedRecoveryNote == row)
        {
            SelectedRecoveryNote = RecoveryNotesBrowse.FirstOrDefault();
        }

        OnPropertyChanged(nameof(HasRecoveryNotes));
        OnPropertyChanged(nameof(RecoveryNotesBrowseCount));
        OnPropertyChanged(nameof(RecoveryNotesBrowseLabel));
        OnPropertyChanged(nameof(RecoveryStripLabel));
        // Recovering or discarding the last queued entry must not leave users stranded on the now
        // empty recovery page.
        if (!HasRecoveryNotes && SelectedPage == HomePage.Recovery)
        {
            CloseRecoveryQueue();
        }
        RefreshNormalSurfacesAfterRecoveryQueueChanged();
    }

    /// <summary>
    /// Sets the selected general note and marks every row in both note lists by reference identity.
    /// Activity is recorded only on an actual change, and a preview is requested only for
    /// user-driven selections.
    /// </summary>
    private void SetSelectedGeneralNote(LibraryNoteItemViewModel? value, bool recordActivity)
    {
        var changed = SetProperty(ref _selectedGeneralNote, value, nameof(SelectedGeneralNote));

        // Runs even when the value is unchanged, so the row flags are corrected after a rebuild
        // replaces the row objects.
        foreach (var row in GeneralNotesBrowse.Concat(WorkspaceContextNotes))
        {
            row.IsSelected = ReferenceEquals(row, value);
        }

        if (changed)
        {
            OnPropertyChanged(nameof(HasGeneralNoteSelection));
        }

        // Activity is recorded only when the selection changed, so clicking the selected row again
        // is not counted twice.
        if (changed && recordActivity && value is not null)
        {
            RecordNoteActivity(value.Note);
        }

        OnPropertyChanged(nameof(LibraryPreviewItem));
        OnPropertyChanged(nameof(HasLibraryPreviewSelection));

        // The preview is requested whenever a user picks a note, even the note already selected.
        if (recordActivity && value is not null)
        {
            RequestLibraryPreview();
        }
    }

    public bool HasWorkspaceContextSelection => Workspace.ActiveContext is not null;
    public int WorkspaceContextNoteCount => WorkspaceContextNotes.Count;
    public string WorkspaceContextNotesCountLabel => WorkspaceContextNoteCount == 1
        ? "1 note"
        : $"{WorkspaceContextNoteCount} notes";
    public bool HasSelectedWorkspaceNote => Workspace.ActiveTab?.Note is not null;
    /// <summary>
    /// Both labels fall back to an empty string when there is no active tab or the tab has no note.
    /// </summary>
    public string SelectedWorkspaceNoteModifiedLabel =>
        Workspace.ActiveTab?.Note is { } note ? "Modified " + note.UpdatedShortDate : string.Empty;
    public string SelectedWorkspaceNoteModifiedShortLabel =>
        Workspace.ActiveTab?.Note is { } note ? note.UpdatedShortDate : string.Empty;

    /// <summary>
    /// A missing context maps to `NoWorkspaceContextKey`, so "no context" is compared like any
    /// other key.
    /// </summary>
    private static string WorkspaceContextKeyOf(WorkspaceContextSessionViewModel? context) =>
        context?.ContextKey ?? NoWorkspaceContextKey;

    /// <summary>
    /// Tells a switch of workspace context apart from a tab change within the same context by
    /// comparing context keys.
    /// </summary>
    private void OnWorkspaceSelectionChanged()
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var contextKey = WorkspaceContextKeyOf(Workspace.ActiveContext);
        if (contextKey != _workspaceContextKey)
        {
            // Moving to a different context ends any pause or pending protection, and the follow
            // state is re-raised so the view updates.
            if (_paused || _protectionPending)
            {
                _paused = false;
                _protectionPending = false;
                RaiseFollowState();
            }

            _workspaceContextKey = contextKey;
            RebuildWorkspaceContextNotes();
        }
        else
        {
            // In the same context only the selection flags change, which avoids rebuilding the
            // rows.
            RefreshWorkspaceContextActiveNote();
        }

        // Guid.Empty stands in when no note-open operation id exists, so the timing mark is still
        // recorded.
        NoteOpenTrace.Mark(LastNoteOpenOperationId ?? Guid.Empty, "workspace-context-selection", stopwatch.ElapsedMilliseconds,
            ("contextKey", contextKey), ("contextId", Workspace.ActiveContext?.ContextId),
            ("isGeneral", Workspace.ActiveContext?.ContextId is null));
    }

    /// <summary>
    /// Lists the active, non-embedded notes whose context matches the active workspace context. A
    /// null context id matches context-free notes.
    /// </summary>
    private void RebuildWorkspaceContextNotes()
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var activeContextId = Workspace.ActiveContext?.ContextId;

        int totalNotes = 0;
        int matchedCount = 0;
        lock (_collectionGate)
        {
            // Old rows are deselected before they are cleared.
            foreach (var item in WorkspaceContextNotes)
            {
                item.IsSelected = false;
            }

            WorkspaceContextNotes.Clear();
            // With no active context the list stays empty and both trace counts stay zero.
            if (Workspace.ActiveContext is not null)
            {
                var selectedNoteId = Workspace.ActiveTab?.NoteId;
                var matches = Order(AllNotes.Where(note =>
                    IsNormalSurfaceNote(note) && note.IsActive && note.ContextId == activeContextId && !note.IsEmbeddedNote)).ToArray();
                totalNotes = AllNotes.Count;
                matchedCount = matches.Length;
                foreach (var note in matches)
                {
                    // Clicking a row opens that note in the workspace as explicit use, not just a
                    // selection.
                    var row = CreateStandaloneRow(note, string.Empty, selected => OpenWorkspace(selected.Note, explicitUse: true));
                    row.IsSelected = note.Id == selectedNoteId;
                    WorkspaceContextNotes.Add(row);
                }
            }
        }

        NoteOpenTrace.Mark(LastNoteOpenOperationId ?? Guid.Empty, "general-context-list-rebuild", stopwatch.ElapsedMilliseconds,
            ("contextId", activeContextId), ("allNotesCount", totalNotes),
            ("matchedCount", matchedCount),
            ("realizedRowCount", WorkspaceContextNotes.Count));

        OnPropertyChanged(nameof(HasWorkspaceContextSelection));
        OnPropertyChanged(nameof(WorkspaceContextNoteCount));
        OnPropertyChanged(nameof(WorkspaceContextNotesCountLabel));
        RaiseWorkspaceContextSelectedNote();
    }

    private void RefreshWorkspaceContextActiveNote()
    {
        var selectedNoteId = Workspace.ActiveTab?.NoteId;
        lock (_collectionGate)
        {
            foreach (var item in WorkspaceContextNotes)
            {
                item.IsSelected = item.NoteId == selectedNoteId;
            }
        }

        RaiseWorkspaceContextSelectedNote();
    }

    private void RaiseWorkspaceContextSelectedNote()
    {
        OnPropertyChanged(nameof(HasSelectedWorkspaceNote));
        OnPropertyChanged(nameof(SelectedWorkspaceNoteModifiedLabel));
        OnPropertyChanged(nameof(SelectedWorkspaceNoteModifiedShortLabel));
    }

    /// <summary>
    /// Same resume path as picking the current-context page, without cancelling search or closing
    /// the preview first.
    /// </summary>
    private void ReturnToCurrentWork()
    {
        _protectionPending = false;
        _paused = false;
        RouteCenterToCurrentWork();
        RaiseFollowState();
    }
}
