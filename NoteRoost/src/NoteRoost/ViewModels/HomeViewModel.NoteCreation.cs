/*
 * Decides what the workspace centre shows for the current work, creates notes with suppression of
 * repeated and overlapping requests, and keeps the last-used note preferences in memory and in the
 * persistence delegates. It also filters the library rows and rebuilds the parent/child note maps.
 * Creation requests go through RunNoteCreationOnceAsync into the *CoreAsync methods. Those methods
 * either materialize the workspace's writable blank or create a standalone note, then end in
 * FinishNewNotePresentation. Reads of AllNotes inside RouteCenterToCurrentWork are taken under
 * _collectionGate, and OpenWorkspace is called only after the lock is released.
 */
using System.Collections;
using System.Timers;
using Microsoft.Win32;
using NoteRoost.Services;
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Timer=System.Timers.Timer;

namespace NoteRoost.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Picks a note to show from _currentWorkKind. With no current work it uses the last-used
    /// general note, then the first ordered general note, then a blank General context. For
    /// attached work it tries the stored context preference, then the session's active tab, then
    /// the first ordered note in the context, then a blank context. Notes are opened with
    /// explicitUse false, so routing never rewrites the stored preferences.
    /// </summary>
    private void RouteCenterToCurrentWork(bool automatic = false)
    {
        // Automatic routing leaves a recovery-required state untouched; an explicit call falls
        // through and ends on the current-context page.
        if (automatic && _currentWorkKind == CurrentWorkKind.RecoveryRequired)
        {
            RecordStartupRoute("recovery-required-center-preserved");
            return;
        }
        // The general-notes page is swapped for the current-context page before any note opens.
        if (SelectedPage == HomePage.GeneralNotes)
        {
            Navigate(HomePage.CurrentContext);
        }
        if (_currentWorkKind == CurrentWorkKind.NoCurrentWork)
        {
            GeneralNoteViewModel? lastUsed;
            lock (_collectionGate)
            {
                // The remembered id counts only if that note is still active, general and not
                // embedded; otherwise the ordered list supplies the fallback.
                lastUsed = _lastUsedGeneralNoteId.HasValue
                    ? AllNotes.FirstOrDefault(note => note.Id == _lastUsedGeneralNoteId
                        && note.IsActive && note.IsGeneral && !note.IsEmbeddedNote)
                    : null;
                lastUsed ??= Order(AllNotes.Where(note => note.IsActive && note.IsGeneral && !note.IsEmbeddedNote))
                    .FirstOrDefault();
            }
            if (lastUsed is not null)
            {
                // alreadyOpen only changes the recorded route label; OpenWorkspace is still called
                // so that tracing and activity recording run.
                var alreadyOpen = Workspace.ActiveTab?.NoteId == lastUsed.Id;
                RecordStartupRoute(alreadyOpen ? "already-open" : "opened-general", lastUsed.Id);
                OpenWorkspace(lastUsed, false);
            }
            else
            {
                RecordStartupRoute("blank-general");
                Workspace.SelectEmptyContext(null, "General");
                ShowWorkspace = true;
                OnPropertyChanged(nameof(IsWorkspaceVisible));
                OnPropertyChanged(nameof(HasWorkspaceTabs));
            }
            return;
        }
        // Any kind other than AttachedWork yields null here. So does AttachedWork with no context
        // id, which then reaches the final else branch and is recorded as recovery-required.
        var contextId = _currentWorkKind == CurrentWorkKind.AttachedWork ? _currentContextId : null;
        if (contextId is Guid attachedContextId)
        {
            // A preference is stale when its note is inactive, embedded or in another context; it
            // is removed so that later routing goes straight to the session or ordered fallbacks.
            if (_contextNotePreference.TryGetValue(attachedContextId, out var preferredId))
            {
                GeneralNoteViewModel? preferred;
                lock (_collectionGate)
                {
                    preferred = AllNotes.FirstOrDefault(note => note.Id == preferredId
                        && note.IsActive && note.ContextId == attachedContextId && !note.IsEmbeddedNote);
                }
                if (preferred is not null)
                {
                    var alreadyOpen = Workspace.ActiveTab?.NoteId == preferred.Id;
                    RecordStartupRoute(alreadyOpen ? "already-open" : "opened-preferred", preferred.Id);
                    OpenWorkspace(preferred, false);
                    return;
                }
                _contextNotePreference.Remove(attachedContextId);
            }
            // An existing workspace session for this context keeps whichever tab it last had
            // active.
            var session = Workspace.Contexts.FirstOrDefault(item => item.ContextId == attachedContextId);
            if (session is not null)
            {
                var alreadyOpen = Workspace.ActiveTab?.NoteId == session.ActiveTab.NoteId;
                RecordStartupRoute(alreadyOpen ? "already-open" : "opened-session", session.ActiveTab.NoteId);
                OpenWorkspace(session.ActiveTab.Note, false);
                return;
            }
            GeneralNoteViewModel? contextNote;
            lock (_collectionGate)
            {
                contextNote = Order(AllNotes.Where(note =>
                    note.IsActive && note.ContextId == attachedContextId && !note.IsEmbeddedNote)).FirstOrDefault();
            }
            if (contextNote is not null)
            {
                var alreadyOpen = Workspace.ActiveTab?.NoteId == contextNote.Id;
                RecordStartupRoute(alreadyOpen ? "already-open" : "opened-context-note", contextNote.Id);
                OpenWorkspace(contextNote, false);
                return;
            }
            RecordStartupRoute("blank-context-no-eligible-note");
            Workspace.SelectEmptyContext(attachedContextId, _currentContextName ?? "Current work");
            ShowWorkspace = true;
            OnPropertyChanged(nameof(IsWorkspaceVisible));
            OnPropertyChanged(nameof(HasWorkspaceTabs));
            return;
        }
        // Detected but unattached work gets a blank labelled with the detected target, then the
        // context name, then a generic label.
        if (_currentWorkKind == CurrentWorkKind.DetectedUnattachedWork)
        {
            RecordStartupRoute("blank-detected-unattached");
            Workspace.SelectDetectedWorkBlank(_detectedTarget?.DisplayName ?? _currentContextName ?? "this work");
            ShowWorkspace = true;
            OnPropertyChanged(nameof(IsWorkspaceVisible));
            OnPropertyChanged(nameof(HasWorkspaceTabs));
        }
        else
        {
            RecordStartupRoute("recovery-required");
            Navigate(HomePage.CurrentContext);
        }
    }

    /// <summary>
    /// Attached work with context G gives "note|context|G". Anything else gives "note|detected|"
    /// plus the last applied work key, or a freshly computed WorkKey when none was applied.
    /// </summary>
    private string CurrentWorkCreationKey() => _currentWorkKind == CurrentWorkKind.AttachedWork && _currentContextId is not null
        ? $"note|context|{_currentContextId}"
        : "note|detected|" + (_lastAppliedWorkKey ?? WorkKey(_currentWorkKind, _currentContextId, _detectedTarget));
    /// <summary>
    /// Builds the suppression key from the same checks SmartNewNoteCoreAsync makes, so a repeated
    /// smart-create request for the same target produces the same key.
    /// </summary>
    private string SmartCreationKey()
    {
        if (Workspace.WritableBlankKind == WorkspaceWritableBlankKind.General) return "note|general";
        if (IsNoteMode && !IsViewingCurrentWork)
        {
            return Workspace.ActiveContext?.ContextId is Guid contextId
                ? $"note|context|{contextId}"
                : "note|general";
        }
        return HasMeaningfulCurrentWork ? CurrentWorkCreationKey() : "note|general";
    }

    /// <summary>
    /// Drops a request in two cases: its key equals the last completed key within
    /// RepeatedCreationSuppressionMilliseconds, or another creation is still running.
    /// Environment.TickCount64 is a monotonic millisecond count, so the subtraction does not wrap.
    /// For example, two presses with key "note|general" inside the window create one note.
    /// </summary>
    private async Task RunNoteCreationOnceAsync(Func<string> keyProvider, Func<Task> action)
    {
        var key = keyProvider();
        var now = Environment.TickCount64;
        if (string.Equals(_lastNoteCreationKey, key, StringComparison.Ordinal) &&
            now - Volatile.Read(ref _lastNoteCreationCompletedAt) < RepeatedCreationSuppressionMilliseconds) return;
        // The flag moves from 0 to 1 for one caller only; a concurrent caller returns without
        // recording anything.
        if (Interlocked.CompareExchange(ref _noteCreationInProgress, 1, 0) != 0) return;
        try
        {
            await action().ConfigureAwait(true);
        }
        finally
        {
            // The key is read again after the action because creation can change the active
            // context or work kind. It is recorded in finally, so a failed attempt also starts the
            // suppression window.
            RecordNoteCreation(keyProvider());
            Volatile.Write(ref _noteCreationInProgress, 0);
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);
    /// <summary>
    /// Also called directly by MaterializeCurrentWorkspaceBlankAsync; when that runs inside
    /// RunNoteCreationOnceAsync, the finally block overwrites this key.
    /// </summary>
    private void RecordNoteCreation(string key)
    {
        _lastNoteCreationKey = key;
        Volatile.Write(ref _lastNoteCreationCompletedAt, Environment.TickCount64);
    }

    /// <summary>
    /// Precedence: a writable blank is consumed first, then a new note is made in the context of a
    /// reviewed non-embedded tab, then a note for meaningful current work, then a general note.
    /// </summary>
    private async Task SmartNewNoteCoreAsync()
    {
        if (Workspace.HasWritableBlank)
        {
            if (Workspace.WritableBlankKind == WorkspaceWritableBlankKind.General)
                await CreateGeneralNoteCoreAsync().ConfigureAwait(true);
            else await CreateNoteForCurrentWorkCoreAsync().ConfigureAwait(true);
            return;
        }
        // A reviewed general note has a null ContextId, so the new note is also general.
        if (IsNoteMode && !IsViewingCurrentWork && Workspace.ActiveTab is { IsEmbeddedNote: false } review)
        {
            await CreateStandaloneNoteAsync(review.Note.ContextId).ConfigureAwait(true);
            return;
        }
        if (HasMeaningfulCurrentWork) await CreateNoteForCurrentWorkCoreAsync().ConfigureAwait(true);
        else await CreateGeneralNoteCoreAsync().ConfigureAwait(true);
    }

    private async Task CreateGeneralNoteCoreAsync()
    {
        WorkspaceTabViewModel? tab;
        // An existing general blank becomes the note with empty text, instead of a second note
        // being added beside it.
        if (Workspace.HasWritableBlank && Workspace.WritableBlankKind == WorkspaceWritableBlankKind.General)
        {
            tab = await Workspace.MaterializeWritableBlankAsync(string.Empty).ConfigureAwait(true);
        }
        else
        {
            tab = await CreateStandaloneNoteAsync(null).ConfigureAwait(true);
        }
        if (tab is not null) FinishNewNotePresentation(tab);
    }

    private async Task CreateNoteForCurrentWorkCoreAsync()
    {
        // Nothing is created; the status message is the only result.
        if (!HasMeaningfulCurrentWork)
        {
            StatusMessage = "No current work detected. Use Attach to…";
            return;
        }

        WorkspaceTabViewModel? tab;
        if (_currentWorkKind == CurrentWorkKind.AttachedWork && _currentContextId is Guid contextId)
        {
            // A writable blank is reused only if it is an attached-work blank for this same
            // context; otherwise a new note is created in that context.
            if (Workspace.HasWritableBlank
                && Workspace.WritableBlankKind == WorkspaceWritableBlankKind.AttachedWork
                && Workspace.ActiveContext?.ContextId == contextId)
            {
                tab = await Workspace.MaterializeWritableBlankAsync(string.Empty).ConfigureAwait(true);
            }
            else
            {
                tab = await CreateStandaloneNoteAsync(contextId).ConfigureAwait(true);
            }
        }
        else if (Workspace.HasWritableBlank && Workspace.WritableBlankKind == WorkspaceWritableBlankKind.DetectedWork)
        {
            tab = await Workspace.MaterializeWritableBlankAsync(string.Empty).ConfigureAwait(true);
        }
        else
        {
            // The delegate may return null, which ends the method without presentation. If the
            // created note is already the active tab, that tab is reused instead of being opened
            // again.
            var created = await _materializeDetectedWork(string.Empty).ConfigureAwait(true);
            tab = created is null ? null
                : Workspace.ActiveTab?.NoteId == created.Id ? Workspace.ActiveTab
                : OpenWorkspace(created);
        }
        if (tab is not null) FinishNewNotePresentation(tab);
    }

    private async Task<WorkspaceTabViewModel?> CreateStandaloneNoteAsync(Guid? contextId)
    {
        // The context is captured before creation, so pause is cleared only when the new note
        // lands in a different context.
        var previousContextId = Workspace.ActiveContext?.ContextId;
        var tab = await Workspace.CreateNoteInContextAsync(contextId).ConfigureAwait(true);
        // Creating a note clears pending protection whether or not a tab came back.
        _protectionPending = false;
        if (_paused && previousContextId != contextId) _paused = false;
        return tab;
    }

    private void FinishNewNotePresentation(WorkspaceTabViewModel tab)
    {
        // These steps are shared by every creation path. The last-used general id is updated only
        // for general notes, and the workspace is forced visible.
        _protectionPending = false;
        if (tab.Note.IsGeneral) _lastUsedGeneralNoteId = tab.NoteId;
        PersistExplicitStandaloneUse(tab.Note);
        ShowWorkspace = true;
        OnPropertyChanged(nameof(IsWorkspaceVisible));
        OnPropertyChanged(nameof(HasWorkspaceTabs));
        RaiseFollowState();
    }

    /// <summary>
    /// Empty and text-carrying starts use different keys. A start with typed text right after an
    /// empty start is therefore not suppressed, while two empty starts in a row are.
    /// </summary>
    public Task StartGeneralNoteAsync(string? initialText = null)
        => RunNoteCreationOnceAsync(
            () => string.IsNullOrEmpty(initialText) ? "note|general" : "note|general|input",
            () => StartGeneralNoteCoreAsync(initialText));

    private async Task StartGeneralNoteCoreAsync(string? initialText)
    {
        // Passing allowEmpty as true only when no text was given lets a bare start still produce
        // an empty note.
        Workspace.SelectEmptyContext(null, "General");
        var created = await MaterializeCurrentWorkspaceBlankAsync(
            initialText ?? string.Empty, string.IsNullOrEmpty(initialText)).ConfigureAwait(true);
        if (created is not null) FinishNewNotePresentation(created);
    }

    private async Task<WorkspaceTabViewModel?> MaterializeCurrentWorkspaceBlankAsync(
        string initialText, bool allowEmpty)
    {
        // With allowEmpty false and no text, no note is created and null is returned.
        if (!allowEmpty && string.IsNullOrEmpty(initialText)) return null;
        // Detected-work blanks go through the detection delegate, with the same reuse-active-tab
        // rule as CreateNoteForCurrentWorkCoreAsync.
        if (Workspace.WritableBlankKind == WorkspaceWritableBlankKind.DetectedWork)
        {
            var created = await _materializeDetectedWork(initialText).ConfigureAwait(true);
            if (created is null) return null;
            return Workspace.ActiveTab?.NoteId == created.Id ? Workspace.ActiveTab : OpenWorkspace(created);
        }
        // Only an attached-work blank takes the current context id; every other non-detected kind
        // creates a general note with a null context.
        var contextId = Workspace.WritableBlankKind == WorkspaceWritableBlankKind.AttachedWork ? _currentContextId : null;
        var note = await Workspace.CreateNoteWithoutRenameAsync(contextId, initialText).ConfigureAwait(true);
        var tab = Workspace.OpenOrFocus(note);
        if (note.IsGeneral) _lastUsedGeneralNoteId = note.Id;
        PersistExplicitStandaloneUse(note);
        // Recording here means a repeated request for the same target inside the suppression
        // window is ignored.
        RecordNoteCreation(note.IsGeneral ? "note|general" : CurrentWorkCreationKey());
        return tab;
    }

    internal Guid? LastNoteOpenOperationId { get; private set; }

    /// <summary>
    /// Clears onboarding navigation when a different note opens, starts an open trace, and unpauses
    /// when switching context. It also updates the last-used general id, persists the preference
    /// only when explicitUse is true, records activity, and then focuses or opens the tab.
    /// </summary>
    public WorkspaceTabViewModel OpenWorkspace(GeneralNoteViewModel note, bool explicitUse = true)
    {
        if (_transientWorkspaceOnboardingNoteId is { } onboardingNoteId && onboardingNoteId != note.Id)
            ClearTrialOnboardingNavigation();
        _protectionPending = false;
        // Counts newline characters plus one: "a\nb" gives 2, and empty text gives 1.
        var lineCount = note.Text.Count(ch => ch == '\n') + 1;
        LastNoteOpenOperationId = NoteOpenTrace.Begin(note.Id, note.IsAttached, note.Text.Length, lineCount);
        if (_paused && note.ContextId != Workspace.ActiveContext?.ContextId) _paused = false;
        if (note.IsGeneral && !note.IsEmbeddedNote) _lastUsedGeneralNoteId = note.Id;
        if (explicitUse) PersistExplicitStandaloneUse(note);
        RecordNoteActivity(note);
        var tab = Workspace.OpenOrFocus(note);
        NoteOpenTrace.Mark(LastNoteOpenOperationId ?? Guid.Empty, "navigation-dispatch", 0L);
        CloseLibraryPreview();
        ShowWorkspace = true;
        OnPropertyChanged(nameof(IsWorkspaceVisible));
        OnPropertyChanged(nameof(HasWorkspaceTabs));
        return tab;
    }

    /// <summary>
    /// Replaces both context maps and the persisted general id with the supplied entries. A later
    /// entry for the same context overwrites an earlier one, and the last general entry wins.
    /// _lastUsedGeneralNoteId is not cleared, so it keeps its value when no general entry is
    /// supplied.
    /// </summary>
    public void SeedLastUsedPreferences(IEnumerable<LastUsedStandaloneNote> preferences)
    {
        _contextNotePreference.Clear();
        _persistedContextNoteId.Clear();
        _persistedGeneralNoteId = null;
        foreach (var preference in preferences)
        {
            if (preference.ContextId is Guid contextId)
            {
                _contextNotePreference[contextId] = preference.NoteId;
                _persistedContextNoteId[contextId] = preference.NoteId;
            }
            else
            {
                _lastUsedGeneralNoteId = preference.NoteId;
                _persistedGeneralNoteId = preference.NoteId;
            }
        }
    }

    public void RecordExplicitNoteEdit(GeneralNoteViewModel note)
        => PersistExplicitStandaloneUse(note);

    /// <summary>
    /// Embedded notes are redirected to their non-embedded library parent; a missing parent id or
    /// parent ends the call. The persistence delegate is called only when the stored id changes, so
    /// reopening the same note writes nothing.
    /// </summary>
    private void PersistExplicitStandaloneUse(GeneralNoteViewModel note)
    {
        if (note.IsEmbeddedNote)
        {
            if (note.LibraryParentNoteId is not Guid parentId) return;
            var parent = AllNotes.FirstOrDefault(item => item.Id == parentId && !item.IsEmbeddedNote);
            if (parent is null) return;
            note = parent;
        }
        // Inactive notes never become a stored preference.
        if (note.IsEmbeddedNote || !note.IsActive) return;
        var contextId = note.ContextId;
        if (contextId is Guid attachedContextId)
        {
            // The note is already persisted, so only the in-memory preference is restored; routing
            // may have removed it as stale.
            if (_persistedContextNoteId.TryGetValue(attachedContextId, out var persistedId) && persistedId == note.Id)
            {
                _contextNotePreference[attachedContextId] = note.Id;
                return;
            }
            _contextNotePreference[attachedContextId] = note.Id;
            _persistedContextNoteId[attachedContextId] = note.Id;
        }
        else
        {
            if (_persistedGeneralNoteId == note.Id) return;
            _persistedGeneralNoteId = note.Id;
        }
        _persistLastUsedNote(contextId, note.Id);
    }

    /// <summary>
    /// Removes only the entries that point at this note and calls the clear delegate once, if any
    /// entry was removed. For example, if only the persisted general id matched, that id is nulled
    /// and the clear delegate runs with a null context.
    /// </summary>
    public void InvalidateLastUsedNote(GeneralNoteViewModel note)
    {
        if (note.IsEmbeddedNote) return;
        var contextId = note.ContextId;
        var changed = false;
        if (contextId is Guid attachedContextId)
        {
            if (_contextNotePreference.TryGetValue(attachedContextId, out var preferred)
                && preferred == note.Id)
            {
                _contextNotePreference.Remove(attachedContextId);
                changed = true;
            }
            if (_persistedContextNoteId.TryGetValue(attachedContextId, out var persisted) && persisted == note.Id)
            {
                _persistedContextNoteId.Remove(attachedContextId);
                changed = true;
            }
        }
        else
        {
            if (_lastUsedGeneralNoteId == note.Id)
            {
                _lastUsedGeneralNoteId = null;
                changed = true;
            }
            if (_persistedGeneralNoteId == note.Id)
            {
                _persistedGeneralNoteId = null;
                changed = true;
            }
        }
        if (changed) _clearLastUsedNote(contextId);
    }

    /// <summary>
    /// Routing runs with automatic false, so a recovery-required state navigates to the
    /// current-context page instead of being preserved.
    /// </summary>
    public void RerouteAfterActiveNoteRemoved()
    {
        _protectionPending = false;
        RouteCenterToCurrentWork();
        RaiseFollowState();
    }

    public void RecordGeneralNoteUsed(GeneralNoteViewModel note)
    {
        // The last-used general id is set only for active non-embedded general notes, but
        // preference persistence and activity recording run for any note.
        if (note.IsGeneral && !note.IsEmbeddedNote && note.IsActive) _lastUsedGeneralNoteId = note.Id;
        PersistExplicitStandaloneUse(note);
        RecordNoteActivity(note);
    }

    /// <summary>
    /// Activity is recorded against the parent; unlike OpenWorkspace, this sets no last-used id and
    /// persists no preference.
    /// </summary>
    public WorkspaceTabViewModel OpenEmbeddedWorkspace(GeneralNoteViewModel parent, GeneralNoteViewModel child)
    {
        _protectionPending = false;
        if (_paused && parent.ContextId != Workspace.ActiveContext?.ContextId) _paused = false;
        RecordNoteActivity(parent);
        var tab = Workspace.OpenEmbedded(parent, child);
        CloseLibraryPreview();
        ShowWorkspace = true;
        OnPropertyChanged(nameof(IsWorkspaceVisible));
        OnPropertyChanged(nameof(HasWorkspaceTabs));
        return tab;
    }

    /// <summary>
    /// Embedded notes count as use of their non-embedded parent; inactive notes and missing parents
    /// are ignored.
    /// </summary>
    public void RecordNoteActivity(GeneralNoteViewModel note)
    {
        if (note.IsEmbeddedNote)
        {
            if (note.LibraryParentNoteId is null) return;
            var parent = AllNotes.FirstOrDefault(item => item.Id == note.LibraryParentNoteId.Value && !item.IsEmbeddedNote);
            if (parent is null) return;
            note = parent;
        }
        if (!note.IsActive) return;
        // Stamps the note with the next value of a counter that only grows: if the sequence is 5,
        // the note gets 6 and the counter becomes 6.
        _recentUseOrder[note.Id] = ++_recentUseSequence;
        RaiseLibraryCounts();
    }

    internal void RefreshEditedNotePresentation(GeneralNoteViewModel note)
    {
        if (Workspace.ActiveTab?.NoteId == note.Id) RaiseWorkspaceContextSelectedNote();
        OnPropertyChanged(nameof(LibraryPreviewItem));
    }

    public void RestoreWorkspaceSession(IEnumerable<GeneralNoteViewModel> notes, WorkspaceState state)
    {
        Workspace.Restore(notes, state);
        // Workspace visibility follows the restored workspace rather than the previous
        // ShowWorkspace value.
        ShowWorkspace = Workspace.IsVisible;
        OnPropertyChanged(nameof(IsWorkspaceVisible));
        OnPropertyChanged(nameof(HasWorkspaceTabs));
    }

    /// <summary>
    /// Filters raw note objects: embedded and non-surface notes are excluded, page membership is
    /// checked, and then the search text is applied.
    /// </summary>
    private bool FilterLibraryNote(object item)
    {
        if (item is not GeneralNoteViewModel note || note.IsEmbeddedNote) return false;
        if (!IsNormalSurfaceNote(note)) return false;
        var belongs = SelectedPage switch
        {
            HomePage.AllNotes => note.IsActive,
            HomePage.GeneralNotes => note.IsActive && note.IsGeneral,
            HomePage.AttachedNotes => note.IsActive && note.IsAttached,
            HomePage.PinnedToDesktop => note.IsActive && note.IsPinnedToDesktop,
            HomePage.Search => !string.IsNullOrWhiteSpace(SearchText),
            HomePage.Archived => note.IsArchived,
            HomePage.Trash => note.IsTrashed,
            _ => false
        };
        return belongs && (string.IsNullOrWhiteSpace(SearchText)
            || note.DisplayTitle.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)
            || note.Text.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)
            || NoteIdentityMatchesSearch(note));
    }

    /// <summary>
    /// Filters library rows. Embedded rows appear only on the Search page, and the CurrentContext
    /// page shows nothing while no context id is set.
    /// </summary>
    private bool FilterLibraryItem(object item)
    {
        if (item is not LibraryNoteItemViewModel row) return false;
        if (row.IsEmbedded && SelectedPage != HomePage.Search) return false;
        var note = row.Note;
        if (!IsNormalSurfaceNote(note)) return false;
        var belongs = SelectedPage switch
        {
            HomePage.CurrentContext => _currentContextId is not null && note.IsActive && note.ContextId == _currentContextId,
            HomePage.AllNotes => note.IsActive,
            HomePage.GeneralNotes => note.IsActive && note.IsGeneral && !row.IsEmbedded,
            HomePage.PinnedToDesktop => note.IsActive && note.IsPinnedToDesktop,
            HomePage.Search => !string.IsNullOrWhiteSpace(SearchText),
            HomePage.Archived => note.IsArchived,
            HomePage.Trash => note.IsTrashed,
            _ => false
        };
        return belongs && MatchesSearch(row);
    }
    /// <summary>
    /// Blank search text matches every row. Otherwise the title, preview, breadcrumb or the note's
    /// identity fields must contain it, ignoring case under the current culture.
    /// </summary>
    private bool MatchesSearch(LibraryNoteItemViewModel row) =>
        string.IsNullOrWhiteSpace(SearchText)
        || row.Title.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)
        || row.Preview.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)
        || row.RelationshipBreadcrumb.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)
        || NoteIdentityMatchesSearch(row.Note);

    /// <summary>
    /// Null identity fields count as no match rather than throwing.
    /// </summary>
    private bool NoteIdentityMatchesSearch(GeneralNoteViewModel note) =>
        string.IsNullOrWhiteSpace(SearchText)
        || note.SourceDisplay.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)
        || (note.ContextName?.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) ?? false)
        || (note.ApplicationExecutable?.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) ?? false)
        || (note.CapturedWindowTitle?.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) ?? false);

    /// <summary>
    /// Also matches the friendly application name derived from the executable.
    /// </summary>
    private bool AttachmentGroupMatchesSearch(GeneralNoteViewModel representative) =>
        string.IsNullOrWhiteSpace(SearchText)
        || NoteIdentityMatchesSearch(representative)
        || LibraryAttachmentGroupViewModel.FriendlyApplicationName(representative.ApplicationExecutable)
            .Contains(SearchText, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Rebuilds both relationship maps from AllNotes. A self-parented note is skipped.
    /// </summary>
    private void RebuildLibraryRelationships()
    {
        _libraryParentByChild.Clear();
        _libraryChildrenByParent.Clear();
        var allNoteIds = AllNotes.Select(note => note.Id).ToHashSet();
        foreach (var note in AllNotes.Where(note => note.LibraryParentNoteId is not null))
        {
            var parent = note.LibraryParentNoteId!.Value;
            if (parent == note.Id) continue;
            // The child-to-parent link is kept even when the parent id is not in AllNotes. The
            // parent's child list is only built for parents that exist: for B pointing at missing
            // A, only B→A is recorded.
            _libraryParentByChild[note.Id] = parent;
            if (!allNoteIds.Contains(parent)) continue;
            if (!_libraryChildrenByParent.TryGetValue(parent, out var children))
                _libraryChildrenByParent[parent] = children = [];
            children.Add(note.Id);
        }
    }

}
