/*
 * Tracks the observed current work and turns it into the Home screen's labels, landing and
 * recovery flags, follow mode and library counts, alongside the library search box and its
 * debounce. UpdateCurrentWork is the entry point for every new observation: it checks licensing,
 * removes repeats by a work key, stores the work fields, raises the derived properties, and then
 * either routes the center view to the current work, latches a pending protection, or leaves the
 * view alone. The _paused hold and the _protectionPending flag are shared by UpdateCurrentWork,
 * ToggleWorkspaceHold and KeepThisView, and RaiseFollowState must follow any change to them. The
 * Replace methods refill the note collections under _collectionGate, which
 * CurrentContextActiveNoteCount also takes.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Roost.Data;
using NoteRoost.PlatformServices;
using NoteRoost.Services;
using Roost.Windows;

namespace NoteRoost.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    public bool IsCurrentContextPage => SelectedPage == HomePage.CurrentContext;
    /// <summary>
    /// Library page means any page other than Current Context and Settings, so Attached Notes
    /// counts here, while IsLibraryResultPage below also leaves Attached Notes out.
    /// </summary>
    public bool IsLibraryPage => SelectedPage != HomePage.CurrentContext && SelectedPage != HomePage.Settings;
    public bool IsAttachedNotesPage => SelectedPage == HomePage.AttachedNotes;
    public bool IsArchivedPage => SelectedPage == HomePage.Archived;
    public bool IsLibraryResultPage => SelectedPage is not HomePage.CurrentContext
        and not HomePage.AttachedNotes
        and not HomePage.Settings;
    /// <summary>
    /// Only Archived and Trash refuse creation; every other page, Settings included, reports true.
    /// </summary>
    public bool CanCreateFromCurrentPage => SelectedPage is not HomePage.Archived and not HomePage.Trash;
    public bool CanSearchLibrary => true;
    public string SearchPlaceholder => "Search notes";
    public string SearchHelpText => "Searches titles, note content, and work names across the Library.";
    /// <summary>
    /// The count depends on the page: Current Context uses its note list, Attached Notes adds up
    /// each group's NoteCount, and every other page enumerates LibraryResultsView, whose
    /// non-generic sequence needs Cast before Count.
    /// </summary>
    public int ResultCount => SelectedPage switch
    {
        HomePage.CurrentContext => CurrentContextNotes.Count,
        HomePage.AttachedNotes => AttachedNoteGroups.Sum(group => group.NoteCount),
        _ => LibraryResultsView.Cast<object>().Count()
    };

    public string LibraryHeaderCountLabel
    {
        get
        {
            // Outside the Search page the label is ResultCount followed by the word notes, for
            // example 12 notes.
            if (SelectedPage != HomePage.Search)
                return $"{ResultCount} notes";
            // On the Search page an empty box shows no count at all, not zero.
            if (!HasSearchText)
                return string.Empty;
            // Below the display cap every match shown is every match, so the noun
            // stays plain "result/s"; "results shown" appears only once the list
            // reaches the cap.
            return SearchResults.Count < SearchResultsDisplayCap
                ? $"{SearchResults.Count} result{(SearchResults.Count == 1 ? "" : "s")}"
                : $"{SearchResults.Count} results shown";
        }
    }

    /// <summary>
    /// These three counts scan AllNotes with the same standalone, non-embedded filter and differ
    /// only in the state flag they test.
    /// </summary>
    public int PinnedNoteCount => AllNotes.Count(note =>
        IsNormalSurfaceNote(note) && note.IsActive && note.IsPinnedToDesktop && !note.IsEmbeddedNote);
    public int ArchivedNoteCount => AllNotes.Count(note => IsNormalSurfaceNote(note) && note.IsArchived && !note.IsEmbeddedNote);
    public int TrashNoteCount => AllNotes.Count(note => IsNormalSurfaceNote(note) && note.IsTrashed && !note.IsEmbeddedNote);

    public bool HasLibraryResults => ResultCount > 0;
    /// <summary>
    /// Pattern combinators bind tighter than &amp;&amp;, so this reads as: the page is one of the
    /// five listed and there are no results. Current Context and Attached Notes never show this
    /// empty state.
    /// </summary>
    public bool ShowLibraryEmptyState => SelectedPage is HomePage.AllNotes
        or HomePage.PinnedToDesktop
        or HomePage.Search
        or HomePage.Archived
        or HomePage.Trash
        && !HasLibraryResults;
    /// <summary>
    /// Search separates a blank or whitespace query, which gets an invitation, from a real query
    /// that matched nothing.
    /// </summary>
    public string LibraryEmptyStateTitle => SelectedPage switch
    {
        HomePage.PinnedToDesktop => "No pinned notes",
        HomePage.Search => string.IsNullOrWhiteSpace(SearchText) ? "Search your notes" : "No notes found",
        HomePage.Archived => "No archived notes",
        HomePage.Trash => "Trash is empty",
        _ => "No notes"
    };
    public string LibraryEmptyStateDetail => SelectedPage switch
    {
        HomePage.PinnedToDesktop => "Pin a standalone note to keep it available here.",
        HomePage.Search => string.IsNullOrWhiteSpace(SearchText)
            ? "Search titles, note content, and work names."
            : "Try a different title, phrase, or work name.",
        HomePage.Archived => "Archived standalone notes will appear here.",
        HomePage.Trash => "Deleted standalone notes remain recoverable here until permanently deleted.",
        _ => "Create a note to get started."
    };

    public string CurrentContextName => _currentContextName;
    public Roost.Core.FileIdentity.CurrentWorkKind CurrentWorkKind => _currentWorkKind;
    public DetectedTargetDescriptor? DetectedTarget => _detectedTarget;
    public bool IsDetectedUnattachedWork => _currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork;
    public bool IsNoCurrentWork => _currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.NoCurrentWork;
    public bool IsRecoveryRequiredWork => _currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.RecoveryRequired;
    /// <summary>
    /// True for attached work and for detected-but-unattached work; recovery and no-work states are
    /// not meaningful here.
    /// </summary>
    public bool HasMeaningfulCurrentWork => _currentWorkKind
        is Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork
        or Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork;
    /// <summary>
    /// Each arm falls back to fixed text when its stored name, target or heading is null, and the
    /// discard arm covers NoCurrentWork.
    /// </summary>
    public string CurrentContextHeading => _currentWorkKind switch
    {
        Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork => _currentContextName ?? "Current work",
        Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork => _detectedTarget?.DisplayName ?? "Detected work",
        Roost.Core.FileIdentity.CurrentWorkKind.RecoveryRequired => _currentContextUnavailableHeading ?? "Current work needs attention",
        _ => "No Current Work"
    };
    /// <summary>
    /// Attached work joins the friendly application name with a fixed suffix; recovery uses the
    /// stored reason, and the other kinds use fixed text.
    /// </summary>
    public string CurrentContextSubtitle => _currentWorkKind switch
    {
        Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork => FriendlyApplicationName(_currentContextApplication) + " · Active now",
        Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork => "No notes attached yet",
        Roost.Core.FileIdentity.CurrentWorkKind.RecoveryRequired => _currentContextUnavailableReason ?? "This work could not be resolved automatically.",
        _ => "Open a file or app to attach a note, or create a General Note."
    };

    // Compact presentation of the current work: a primary name with the
    // application behind it, and "General" when there is no real work.
    public string CurrentWorkPrimaryLabel => _currentWorkKind switch
    {
        Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork => ConcisePrimary(CurrentContextName, _currentContextApplication),
        Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork => ConcisePrimary(_detectedTarget?.DisplayName, _detectedTarget?.Application),
        Roost.Core.FileIdentity.CurrentWorkKind.RecoveryRequired => _currentContextUnavailableHeading ?? "Needs review",
        _ => "General"
    };
    public string CurrentWorkSecondaryLabel => _currentWorkKind switch
    {
        Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork => FriendlyApplicationName(_currentContextApplication),
        Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork => FriendlyApplicationName(_detectedTarget?.Application),
        Roost.Core.FileIdentity.CurrentWorkKind.RecoveryRequired => _currentContextUnavailableReason ?? "This work could not be resolved automatically.",
        _ => "Notes not tied to a file"
    };
    /// <summary>
    /// A tooltip is built only for attached or detected work; every other kind returns null, so no
    /// tooltip is shown.
    /// </summary>
    public string? CurrentWorkTooltip => _currentWorkKind switch
    {
        Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork => WithRecognitionQualifier(CurrentContextName, _currentContextIsFileBacked),
        Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork => WithRecognitionQualifier(_detectedTarget?.DisplayName, _detectedTarget?.TargetType == DetectedTargetType.File),
        _ => null
    };

    /// <summary>
    /// A null or empty name passes through unchanged; a file-backed name is returned alone, and any
    /// other name gets a second line saying it came from the window title.
    /// </summary>
    private static string? WithRecognitionQualifier(string? name, bool isFileBacked)
    {
        if (string.IsNullOrEmpty(name)) return name;
        return isFileBacked ? name : name + "\nRecognized by window title, not a verified file or folder";
    }

    // Reduce a full work descriptor to its plain, document-facing name: strip a
    // trailing application/session segment only when it really is one.
    private string ConcisePrimary(string? display, string? application)
    {
        // Example: if the application resolves to Editor and display is "Plan - Draft - Editor",
        // the last " - " splits off head "Plan - Draft" and tail "Editor", the tail matches, and
        // "Plan - Draft" is returned.
        var app = FriendlyApplicationName(application);
        // A blank display falls back to the application name alone.
        if (string.IsNullOrWhiteSpace(display)) return app;
        var text = display.Trim();
        // A display that is only the raw or the friendly application name returns the friendly
        // name, so the label does not show the app twice.
        if (text.Equals(application, StringComparison.CurrentCultureIgnoreCase)
            || text.Equals(app, StringComparison.CurrentCultureIgnoreCase))
            return app;
        // Separators are tried in this order: em dash, en dash, hyphen, then pipe. The first one
        // whose trailing segment names the app wins, even when a later separator sits further
        // right.
        foreach (var separator in new[] { " — ", " – ", " - ", " | " })
        {
            var index = text.LastIndexOf(separator, StringComparison.Ordinal);
            // A result of -1 means the separator is absent, and 0 would leave an empty head; both
            // are skipped.
            if (index <= 0) continue;
            var head = text[..index].Trim();
            var tail = text[(index + separator.Length)..].Trim();
            // Contains also accepts a tail with extra words around the app name, for example
            // "Editor Beta" when the app is Editor.
            if (head.Length > 0 && (tail.Equals(app, StringComparison.CurrentCultureIgnoreCase)
                || tail.Contains(app, StringComparison.CurrentCultureIgnoreCase)))
                return head;
        }
        // When no separator has a tail naming the app, the trimmed display is returned whole.
        return text;
    }
    public bool HasCurrentContext => _currentContextId is not null;
    /// <summary>
    /// True only for attached work whose id equals the editor's active context id; a null current
    /// id never matches.
    /// </summary>
    public bool CurrentWorkMatchesEditorContext =>
        _currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork
        && _currentContextId is not null
        && Workspace.ActiveContext?.ContextId == _currentContextId;

    public int CurrentContextActiveNoteCount
    {
        get
        {
            // With no current context the count is zero, and the collection is not read.
            if (_currentContextId is not { } contextId)
                return 0;
            // Counted under _collectionGate, the lock the Replace methods hold while they clear
            // and refill AllNotes, so the count never sees a half-filled list.
            lock (_collectionGate)
            {
                return AllNotes.Count(note =>
                    note.IsActive && note.ContextId == contextId && !note.IsEmbeddedNote);
            }
        }
    }

    /// <summary>
    /// The detected arm reads the landing latch set in UpdateCurrentWork, not the live kind, so an
    /// update with suppressLandingDisplay keeps whatever landing was already showing; attached work
    /// lands only when it has no active notes.
    /// </summary>
    public bool ShowCurrentWorkLanding => IsBrowseMode
        && SelectedPage is HomePage.CurrentContext
        && (_landingShowsDetectedUnattached || (_currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork && CurrentContextActiveNoteCount == 0));

    /// <summary>
    /// The legacy surface gives way to both the landing and the narrow library preview.
    /// </summary>
    public bool ShowLegacySurface => IsLegacyBrowse && !ShowCurrentWorkLanding && !ShowNarrowLibraryPreview;

    public bool ShowCurrentWorkRecovery => IsBrowseMode
        && SelectedPage is HomePage.CurrentContext
        && _currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.RecoveryRequired;

    /// <summary>
    /// The title follows the same latch: the latched target's name, otherwise the attached
    /// context's name, and "this work" when that name is null.
    /// </summary>
    public string CurrentWorkLandingTitle => _landingShowsDetectedUnattached
        ? _landingDetectedTarget?.DisplayName ?? "this work"
        : _currentContextName ?? "this work";
    public string CurrentWorkLandingExplanation => _landingShowsDetectedUnattached
        ? CurrentWorkLandingTitle + " is open, but nothing has been attached to it."
        : CurrentWorkLandingTitle + " has no notes yet.";

    /// <summary>
    /// Raises every property derived from the current work, its note count and the landing latch,
    /// then re-evaluates the create command. Call it after any of those inputs change.
    /// </summary>
    private void RaiseLandingState()
    {
        OnPropertyChanged(nameof(CurrentContextActiveNoteCount));
        OnPropertyChanged(nameof(ShowCurrentWorkLanding));
        OnPropertyChanged(nameof(ShowLegacySurface));
        OnPropertyChanged(nameof(ShowNoWorkHome));
        OnPropertyChanged(nameof(ShowCurrentWorkRecovery));
        OnPropertyChanged(nameof(IsGeneralNotesSupporting));
        OnPropertyChanged(nameof(CurrentWorkLandingTitle));
        OnPropertyChanged(nameof(CurrentWorkLandingExplanation));
        OnPropertyChanged(nameof(HasMeaningfulCurrentWork));
        CreateNoteForCurrentWorkCommand.RaiseCanExecuteChanged();
    }

    public bool CanResolveCurrentWork => _canResolveCurrentWork;
    public bool CanClearRememberedChoice => _canClearRememberedChoice;
    public bool CanUndoRememberedChoice => _canUndoRememberedChoice;

    public bool IsViewingCurrentWork
    {
        get
        {
            // Outside note mode, viewing current work only means the Current Context page is
            // selected; in note mode it depends on what the workspace editor shows.
            if (!IsNoteMode)
            {
                return SelectedPage == HomePage.CurrentContext;
            }
            return WorkspaceRepresentsCurrentWork;
        }
    }

    private bool WorkspaceRepresentsCurrentWork
    {
        get
        {
            // No current work is matched by a General blank or an active non-embedded General
            // note. Attached work is matched by the editor's context or by an attached blank for
            // the same context. Detected work is matched only by a detected blank. Recovery and
            // any other kind never match.
            switch (_currentWorkKind)
            {
                case Roost.Core.FileIdentity.CurrentWorkKind.NoCurrentWork:
                    return Workspace.WritableBlankKind is WorkspaceWritableBlankKind.General
                        || Workspace.ActiveTab?.Note is { IsGeneral: true, IsEmbeddedNote: false };
                case Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork:
                    return CurrentWorkMatchesEditorContext
                        || (Workspace.WritableBlankKind is WorkspaceWritableBlankKind.AttachedWork
                            && Workspace.ActiveContext?.ContextId == _currentContextId);
                case Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork:
                    return Workspace.WritableBlankKind is WorkspaceWritableBlankKind.DetectedWork;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// The hold wins over everything: paused while on the Current Context page still reads
    /// KeepThisView. Without a hold, IsViewingCurrentWork picks Following or Browsing.
    /// </summary>
    public FollowMode FollowMode => _paused
        ? FollowMode.KeepThisView
        : (IsViewingCurrentWork ? FollowMode.Following : FollowMode.Browsing);
    public bool IsFollowing => FollowMode == FollowMode.Following;
    public bool IsBrowsing => FollowMode == FollowMode.Browsing;
    public bool IsKeepingThisView => FollowMode == FollowMode.KeepThisView;
    public bool ShowReturnToCurrentWork => FollowMode != FollowMode.Following;
    /// <summary>
    /// The notice shows only while a protection is pending and the view is not held.
    /// </summary>
    public bool ShowMismatchNotice => _protectionPending && !_paused;

    public string MismatchNoticeSwitchLabel => _currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.NoCurrentWork
        ? "Go to General" : "Switch";

    /// <summary>
    /// With no current work the notice names the desktop; otherwise it reuses
    /// CurrentContextHeading, so detected work named Plan reads "Plan is now active".
    /// </summary>
    public string MismatchNoticeText => _currentWorkKind == Roost.Core.FileIdentity.CurrentWorkKind.NoCurrentWork
        ? "The desktop is active"
        : CurrentContextHeading + " is now active";

    public bool IsWorkspaceHeld => _paused;

    /// <summary>
    /// None of these follow properties notify on their own, so this must run after any change to
    /// _paused, _protectionPending or what the workspace shows.
    /// </summary>
    private void RaiseFollowState()
    {
        OnPropertyChanged(nameof(FollowMode));
        OnPropertyChanged(nameof(IsFollowing));
        OnPropertyChanged(nameof(IsBrowsing));
        OnPropertyChanged(nameof(IsKeepingThisView));
        OnPropertyChanged(nameof(IsWorkspaceHeld));
        OnPropertyChanged(nameof(IsViewingCurrentWork));
        OnPropertyChanged(nameof(ShowReturnToCurrentWork));
        OnPropertyChanged(nameof(ShowMismatchNotice));
        OnPropertyChanged(nameof(MismatchNoticeSwitchLabel));
        OnPropertyChanged(nameof(MismatchNoticeText));
    }

    private void ToggleWorkspaceHold()
    {
        // Releasing the hold routes back to the current work only if the view is elsewhere, and
        // does so before the follow properties are raised, so they reflect the new route.
        if (_paused)
        {
            _paused = false;
            if (!IsViewingCurrentWork)
                RouteCenterToCurrentWork();
            RaiseFollowState();
        }
        else
        {
            // Holding the view: dismiss the pending mismatch notice.
            _protectionPending = false;
            _paused = true;
            RaiseFollowState();
        }
    }

    // "Keep this view" from the notice: suppress automatic switching until the
    // user returns.
    private void KeepThisView()
    {
        // The notice is cleared even when the view is already held; the early return then skips a
        // redundant notification.
        _protectionPending = false;
        if (_paused) return;
        _paused = true;
        RaiseFollowState();
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as empty, and an unchanged value neither raises HasSearchText nor
            // restarts the debounce.
            var newValue = value ?? string.Empty;
            if (!SetProperty(ref _searchText, newValue))
                return;
            OnPropertyChanged(nameof(HasSearchText));
            ScheduleLibrarySearchUpdate();
        }
    }

    private void ScheduleLibrarySearchUpdate()
    {
        // Stop then Start restarts the interval, so a burst of keystrokes yields one settle after
        // the last keystroke.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        // Stopping on the first tick makes each Start fire once, so a settled search is not
        // repeated.
        _searchDebounceTimer.Stop();
        SettleLibrarySearch();
    }

    private void ClearLibrarySearchImmediately()
    {
        // Clearing skips the debounce and settles at once; if the text was already empty, nothing
        // is raised or settled.
        _searchDebounceTimer.Stop();
        if (!SetProperty(ref _searchText, string.Empty))
            return;
        OnPropertyChanged(nameof(HasSearchText));
        SettleLibrarySearch();
    }

    internal void SettleLibrarySearch()
    {
        // Only non-blank text switches to the Search page and starts a search; whitespace-only
        // text counts as blank.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            EnterSearchPage();
            // Refresh the header count at once; the results list and its own
            // count follow when the search completes.
            OnPropertyChanged(nameof(ShowSearchLanding));
            OnPropertyChanged(nameof(ShowSearchResultsEmpty));
            OnPropertyChanged(nameof(LibraryHeaderCountLabel));
            RunDeepSearchAsync();
        }
        else if (SelectedPage == HomePage.Search)
        {
            // A blank query cancels any running search, advances the request version and forgets
            // the last applied request before emptying results. Blank text on any other page
            // changes nothing and causes no page switch.
            _searchCancellation?.Cancel();
            _searchRequestVersion++;
            SearchResults.Clear();
            _searchResultsReady = false;
            _lastAppliedSearchRequest = null;
            OnPropertyChanged(nameof(HasSearchResults));
            OnPropertyChanged(nameof(ShowSearchResultsEmpty));
            OnPropertyChanged(nameof(ShowSearchLanding));
            OnPropertyChanged(nameof(LibraryHeaderCountLabel));
        }
    }

    public LibraryNoteItemViewModel? SelectedLibraryItem
    {
        get => _selectedLibraryItem;
        // Assigning through the property always passes remember: true.
        set => SetSelectedLibraryItem(value, remember: true);
    }
    public bool HasLibrarySelection => SelectedLibraryItem is not null;
    public LibrarySortMode LibrarySortMode => _librarySortMode;

    public string SortMenuLabel => _librarySortMode switch
    {
        LibrarySortMode.ModifiedNewest => "Sort: Modified — newest",
        LibrarySortMode.ModifiedOldest => "Sort: Modified — oldest",
        LibrarySortMode.CreatedNewest => "Sort: Created — newest",
        LibrarySortMode.CreatedOldest => "Sort: Created — oldest",
        LibrarySortMode.TitleAscending => "Sort: Title — A to Z",
        _ => "Sort: Title — Z to A"
    };
    internal void ReplaceScreenPinnedNotes(IEnumerable<GeneralNoteViewModel> notes)
    {
        lock (_collectionGate)
        {
            // The refill holds _collectionGate and keeps only standalone, non-embedded notes in
            // Order's sequence; PinnedNoteCount is raised after the lock is released.
            ScreenPinnedNotes.Clear();
            foreach (var note in Order(notes.Where(note => IsNormalSurfaceNote(note) && !note.IsEmbeddedNote)))
                ScreenPinnedNotes.Add(note);
        }
        OnPropertyChanged(nameof(PinnedNoteCount));
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    internal void ReplaceNotes(IEnumerable<GeneralNoteViewModel> notes)
    {
        lock (_collectionGate)
        {
            GeneralNotes.Clear();
            foreach (var note in Order(notes.Where(note => IsNormalSurfaceNote(note) && !note.IsEmbeddedNote))) GeneralNotes.Add(note);
        }
    }

    internal void ReplaceAttachedContexts(IEnumerable<AttachedContextViewModel> contexts)
    {
        lock (_collectionGate)
        {
            AttachedContexts.Clear();
            // Attached contexts are sorted by DisplayName with the default comparer rather than by
            // Order.
            foreach (var item in contexts.OrderBy(item => item.DisplayName))
                AttachedContexts.Add(item);
        }
    }

    /// <summary>
    /// Everything derived from AllNotes is rebuilt inside the lock in a fixed order: relationships,
    /// recent-use pruning, current groups, library models, then archived notes. Workspace notes,
    /// the General Notes browse list and notifications run after the lock is released.
    /// </summary>
    public void ReplaceLibrary(IEnumerable<GeneralNoteViewModel> notes)
    {
        lock (_collectionGate)
        {
            AllNotes.Clear();
            foreach (var note in Order(notes)) AllNotes.Add(note);
            RebuildLibraryRelationships();
            // Drop recent-use entries for notes that are no longer active
            // standalone (deleted or trashed): with retained entries the
            // comparator's unknown-id fallback would rank a note that no longer
            // exists above every known note.
            var activeStandalone = AllNotes
                .Where(note => IsNormalSurfaceNote(note) && note.IsActive && !note.IsEmbeddedNote)
                .Select(note => note.Id).ToHashSet();
            // ToArray takes a snapshot of the stale ids before any of them is removed.
            foreach (var id in _recentUseOrder.Keys.Where(id => !activeStandalone.Contains(id)).ToArray())
                _recentUseOrder.Remove(id);
            RefreshCurrentGroups();
            // Only tree library pages are passed through as the page to rebuild for; any other
            // selected page passes null.
            RebuildLibraryModels(rebuildFlatResults: true,
                IsTreeLibraryPage(SelectedPage) ? SelectedPage : null);
            RebuildArchivedNotes();
        }
        RebuildWorkspaceContextNotes();
        RebuildGeneralNotesBrowse();
        RaiseLandingState();
        RaiseLibraryCounts();
    }

    public void UpdateCurrentContext(Guid? id, string? name, string? application, string? unavailableReason = null, string? unavailableHeading = null, bool isFileBacked = false)
    {
        // A null id maps to NoCurrentWork and any id maps to AttachedWork; no detected target is
        // passed, and the landing is never suppressed from here.
        UpdateCurrentWork(id is null ? Roost.Core.FileIdentity.CurrentWorkKind.NoCurrentWork : Roost.Core.FileIdentity.CurrentWorkKind.AttachedWork,
            id, name, application, null, unavailableReason, unavailableHeading, isFileBacked);
    }

    public void UpdateCurrentWork(Roost.Core.FileIdentity.CurrentWorkKind kind, Guid? id, string? name, string? application, DetectedTargetDescriptor? detectedTarget, string? unavailableReason = null, string? unavailableHeading = null, bool isFileBacked = false, bool suppressLandingDisplay = false)
    {
        // Refreshing the license presentation first reports whether registration changed, which
        // arms a one-time activation below.
        var registrationChanged = RefreshLicensePresentation();
        var contextFollowingEnabled = IsContextFollowingEnabled;

        // The single Following gate: context following is entitlement-gated and
        // is suspended while the settings page is shown.
        var contextFollowingAllowed = contextFollowingEnabled && !ShowSettingsPage;
        // A registration change arms a pending activation that forces one follow as if the work
        // had changed. It is used up only when following is allowed and is dropped when the
        // entitlement is gone.
        if (registrationChanged) _contextFollowingActivationPending = true;
        if (!contextFollowingEnabled) _contextFollowingActivationPending = false;
        var activation = _contextFollowingActivationPending && contextFollowingAllowed;
        if (activation) _contextFollowingActivationPending = false;

        // Observed-value change dedupe: identity is the work key built from kind,
        // id and detected target; a pending activation also counts as a change.
        var workKey = WorkKey(kind, id, detectedTarget);
        // Example: two updates with the same kind, id and target give equal keys, so the second is
        // not a change unless an activation is pending.
        var workChanged = workKey != _lastAppliedWorkKey || activation;
        _lastAppliedWorkKey = workKey;

        // Automatic following needs following allowed, a real change, no hold, no pending
        // protection and no open editing window.
        var autoFollow = contextFollowingAllowed && workChanged && !_paused && !_protectionPending
            && !IsEditingActivityWindowOpen();
        CrashDiagnosticJournal.Record("current-work-updated",
            ("kind", kind.ToString()), ("contextId", id), ("workChanged", workChanged),
            ("paused", _paused), ("protectionPending", _protectionPending),
            ("editingWindowOpen", IsEditingActivityWindowOpen()), ("autoFollow", autoFollow));

        // The workspace gets the name it settles on; routing is decided below.
        var reusingTab = autoFollow
            && Workspace.Contexts.Any(context => context.ContextId == id);
        Workspace.UpdateActiveExternalContext(id, name, select: reusingTab);
        RememberActiveLibrarySelection();

        // These fields must be written before the notifications and routing below, because every
        // derived property reads them.
        _currentContextId = id;
        _currentContextName = name;
        _currentContextApplication = application;
        _currentContextUnavailableReason = unavailableReason;
        _currentContextUnavailableHeading = unavailableHeading;
        _currentWorkKind = kind;
        _detectedTarget = detectedTarget;
        _currentContextIsFileBacked = isFileBacked;
        // Latch the Current Work landing for detected-unattached work; it clears
        // when the current work is of any other kind.
        if (kind == Roost.Core.FileIdentity.CurrentWorkKind.DetectedUnattachedWork)
        {
            // A suppressed detected update leaves the latch as it was, set or clear.
            if (!suppressLandingDisplay)
            {
                _landingShowsDetectedUnattached = true;
                _landingDetectedTarget = detectedTarget;
            }
        }
        else
        {
            _landingShowsDetectedUnattached = false;
            _landingDetectedTarget = null;
        }
        OnPropertyChanged(nameof(CurrentContextName));
        OnPropertyChanged(nameof(CurrentContextHeading));
        OnPropertyChanged(nameof(CurrentContextSubtitle));
        OnPropertyChanged(nameof(CurrentWorkPrimaryLabel));
        OnPropertyChanged(nameof(CurrentWorkSecondaryLabel));
        OnPropertyChanged(nameof(CurrentWorkTooltip));
        OnPropertyChanged(nameof(HasCurrentContext));
        OnPropertyChanged(nameof(CurrentWorkKind));
        OnPropertyChanged(nameof(DetectedTarget));
        OnPropertyChanged(nameof(IsDetectedUnattachedWork));
        OnPropertyChanged(nameof(IsNoCurrentWork));
        OnPropertyChanged(nameof(IsRecoveryRequiredWork));
        OnPropertyChanged(nameof(CurrentWorkMatchesEditorContext));
        RaiseLandingState();
        OnPropertyChanged(nameof(SearchPlaceholder));
        OnPropertyChanged(nameof(SearchHelpText));
        OnPropertyChanged(nameof(CanSearchLibrary));
        OnPropertyChanged(nameof(PageTitle));
        RefreshCurrentGroups();
        // Library models for the Current Context page are rebuilt only while that page is shown.
        if (SelectedPage == HomePage.CurrentContext) RebuildLibraryModels(false, HomePage.CurrentContext);

        // The first update after startup takes this branch once and skips the protection and
        // change branches. It routes automatically unless following is off, the profile is fresh
        // or the view is held.
        if (_pendingStartupRoute)
        {
            _pendingStartupRoute = false;
            if (contextFollowingAllowed && !IsGenuinelyFreshProfile && !_paused)
                RouteCenterToCurrentWork(automatic: true);
        }
        else if (contextFollowingAllowed && _protectionPending)
        {
            // A pending protection clears itself if the view already reached the current work.
            // Otherwise it expires on the first update with no editing window open and routes even
            // when the work key did not change.
            if (IsViewingCurrentWork)
            {
                _protectionPending = false;
            }
            else if (!IsEditingActivityWindowOpen())
            {
                CrashDiagnosticJournal.Record("current-work-protection-expired",
                    ("kind", kind.ToString()), ("contextId", id));
                _protectionPending = false;
                RouteCenterToCurrentWork(automatic: true);
            }
        }
        else if (contextFollowingAllowed && workChanged && !_paused)
        {
            // A change while an editing window is open and the view is elsewhere latches
            // protection instead of routing; with no editing window open it routes at once. An
            // open window that already shows the current work leads to nothing.
            if (IsEditingActivityWindowOpen() && !IsViewingCurrentWork)
            {
                _protectionPending = true;
                CrashDiagnosticJournal.Record("current-work-protection-latched",
                    ("kind", kind.ToString()), ("contextId", id));
            }
            else if (!IsEditingActivityWindowOpen())
            {
                RouteCenterToCurrentWork(automatic: true);
            }
        }
        else if (!contextFollowingAllowed)
        {
            // With following disallowed, any pending protection is discarded.
            _protectionPending = false;
        }
        // Follow properties are raised last, after any routing or protection change above.
        RaiseFollowState();
    }

    /// <summary>The Following entitlement, consulted at the enforcement point.
    /// Every Following control routes through this one truth.</summary>
    public bool IsContextFollowingEnabled
        => _licenseStateProvider.Current.HasEntitlement(NoteRoost.Services.LicenseEntitlement.ContextFollowing);
}
