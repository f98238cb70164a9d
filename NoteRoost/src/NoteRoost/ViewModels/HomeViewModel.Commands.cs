/*
 * Builds the home screen's view model from callbacks supplied by the host. The constructor
 * replaces each missing optional callback with a no-op, an empty result or a cancelled result,
 * then wraps the callbacks in commands the view binds to; several command properties share one
 * instance. It creates the workspace shell view model and listens to its StateChanged event to
 * drop hold state and refresh dependent properties. Last, it registers most bound collections for
 * cross-thread access under one shared lock and attaches filter predicates to four default
 * collection views.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using NoteRoost.Services;
using Roost.Core.Models;
using Roost.Core.Search;

namespace NoteRoost.ViewModels
{
    public sealed partial class HomeViewModel : ObservableObject
    {
        /// <summary>
        /// The one lock object given to EnableCollectionSynchronization for every registered
        /// collection, so WPF's own reads and any other code that writes under this lock use the
        /// same gate.
        /// </summary>
        private readonly object _collectionGate = new();
        private string _searchText = string.Empty;
        /// <summary>
        /// Per-note expanded or collapsed flag, keyed by note id.
        /// </summary>
        private readonly Dictionary<Guid, bool> _libraryExpansionByNoteId = new();
        /// <summary>
        /// Child note id to parent note id; the reverse direction is kept in
        /// _libraryChildrenByParent.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _libraryParentByChild = new();
        /// <summary>
        /// Weak references let row view models be tracked without keeping them alive, so an entry
        /// can point to an instance that has already been collected.
        /// </summary>
        private readonly List<WeakReference<LibraryNoteItemViewModel>> _libraryRowInstances = new();
        private readonly Dictionary<Guid, List<Guid>> _libraryChildrenByParent = new();
        private readonly Dictionary<LibrarySelectionKey, Guid> _librarySelectionBySection = new();
        private readonly Dictionary<Guid, long> _recentUseOrder = new();
        private readonly Dictionary<Guid, Guid> _contextNotePreference = new();
        private readonly Dictionary<Guid, Guid> _persistedContextNoteId = new();
        private bool _automaticBackupsEnabled = true;
        /// <summary>
        /// Until it is replaced, invoking this completes at once and does nothing, so callers never
        /// need a null check.
        /// </summary>
        private Func<bool, Task> _setAutomaticBackupsEnabled = _ => Task.CompletedTask;
        public ObservableCollection<NoteSearchResultViewModel> SearchResults { get; } = new();
        public ObservableCollection<GeneralNoteViewModel> GeneralNotes { get; } = new();
        public ObservableCollection<AttachedContextViewModel> AttachedContexts { get; } = new();
        public ObservableCollection<GeneralNoteViewModel> ScreenPinnedNotes { get; } = new();
        public ObservableCollection<GeneralNoteViewModel> AllNotes { get; } = new();
        public ObservableCollection<GeneralNoteViewModel> CurrentActiveNotes { get; } = new();
        public ObservableCollection<GeneralNoteViewModel> CurrentHiddenNotes { get; } = new();
        public ObservableCollection<GeneralNoteViewModel> CurrentArchivedNotes { get; } = new();
        public ObservableCollection<LibraryNoteItemViewModel> LibraryResults { get; } = new();
        public ObservableCollection<LibraryNoteItemViewModel> CurrentContextNotes { get; } = new();
        public ObservableCollection<LibraryNoteItemViewModel> ArchivedNotes { get; } = new();
        public ObservableCollection<LibraryAttachmentGroupViewModel> AttachedNoteGroups { get; } = new();
        /// <summary>
        /// Starts as an empty array rather than null, so code can enumerate it before anything has
        /// been loaded.
        /// </summary>
        private IReadOnlyList<FileLinkAttentionItem> _fileLinksNeedingAttention = Array.Empty<FileLinkAttentionItem>();

        private bool _leftPaneUserExpanded = true;
        private bool _rightPaneUserExpanded = true;
        private bool _libraryRightPaneUserExpanded = true;
        /// <summary>
        /// The three pane widths start at their default constants and the three expanded flags
        /// start true.
        /// </summary>
        private double _leftPaneWidth = LeftPaneDefaultWidth;
        private double _workspaceRightPaneWidth = WorkspaceRightPaneDefaultWidth;
        private double _libraryRightPaneWidth = LibraryRightPaneDefaultWidth;
        private HomePage _lastVisibleLibraryPage = HomePage.AttachedNotes;
        public ObservableCollection<LibraryNoteItemViewModel> GeneralNotesBrowse { get; } = new();
        public ObservableCollection<RecoveryNoteItemViewModel> RecoveryNotesBrowse { get; } = new();
        /// <summary>
        /// Ids of notes awaiting a recovery decision; OpenRecoveryDecisionCommand can execute only
        /// for an id in this set.
        /// </summary>
        private readonly HashSet<Guid> _pendingRecoveryNoteIds = new();
        /// <summary>
        /// No-op defaults, so the recovery commands built below still complete if these are never
        /// reassigned.
        /// </summary>
        private Func<Guid, RecoveryChoice, Task> _resolveRecoveryAction = (_, _) => Task.CompletedTask;
        private Func<Guid, Task> _openRecoveryDecision = _ => Task.CompletedTask;
        public ObservableCollection<LibraryNoteItemViewModel> WorkspaceContextNotes { get; } = new();

        /// <summary>
        /// Starts at the NoWorkspaceContextKey sentinel rather than an empty or null key.
        /// </summary>
        private string _workspaceContextKey = NoWorkspaceContextKey;

        /// <summary>
        /// Only createGeneralNote is required; every other callback is optional and gets a fallback
        /// or is passed through as given.
        /// </summary>
        public HomeViewModel(
            Func<Task> createGeneralNote,
            Func<Task>? createContextNote = null,
            Func<Task>? pickOpenWindow = null,
            Func<GeneralNoteViewModel, Task>? openCompact = null,
            Func<WorkspaceTabViewModel, Task>? flushWorkspace = null,
            Func<WorkspaceTabViewModel, int, int, Task>? createSubnote = null,
            Func<WorkspaceTabViewModel, Task>? createVersion = null,
            Func<WorkspaceTabViewModel, Task>? refreshWorkspaceMetadata = null,
            Func<WorkspaceTabViewModel, string, int, int, Task<RichTextBlock?>>? importImage = null,
            Func<WorkspaceTabViewModel, string, bool, Task>? createSubnoteFromHeading = null,
            Func<WorkspaceTabViewModel, string, Task>? removeAssetReference = null,
            Func<WorkspaceTabViewModel, string, Guid, Task>? removeEmbeddedReference = null,
            Func<Guid, Task>? openWorkspaceSplit = null,
            Func<Guid?, Task<GeneralNoteViewModel?>>? createWorkspaceFallback = null,
            Func<Guid, bool>? isCompactOpen = null,
            Func<Task>? resolveCurrentWork = null,
            Func<Task>? clearRememberedChoice = null,
            Func<Task>? undoRememberedChoice = null,
            Func<Task>? attachToDestination = null,
            Func<WorkspaceTabViewModel, RichTextDocument, Task>? applyWorkspaceDocumentEdit = null,
            Func<string, Task<GeneralNoteViewModel?>>? materializeDetectedWork = null,
            Func<Guid?, Task<GeneralNoteViewModel?>>? createWorkspaceNote = null,
            Func<Guid?, Guid, Task>? persistLastUsedNote = null,
            Func<Guid?, Task>? clearLastUsedNote = null,
            Func<WorkspaceTabViewModel, ClipboardAssetContent, int, Task<WorkspaceImportedAsset?>>? importPastedAsset = null,
            Func<string, Task>? openMarkdownFile = null,
            Func<string, Task>? importFileAsNote = null,
            Func<Guid, string, Task<FileLinkRelinkResult>>? locateAndRelink = null,
            ILicenseStateProvider? licenseStateProvider = null,
            Func<Task>? startTrial = null,
            Func<Task>? upgradeToPro = null,
            Func<Task>? manageSubscription = null,
            Func<Task>? deactivateDevice = null,
            Func<Task>? activateLicense = null,
            Func<NoteSearchRequest, CancellationToken, Task<IReadOnlyList<NoteSearchResult>>>? runDeepSearch = null)
        {
            // Stored as given; unlike the other callbacks, it gets no fallback here.
            _createGeneralNote = createGeneralNote;
            // The fallback deep search returns an empty result list instead of a null task, so
            // search code can treat "no search available" as "nothing found".
            _runDeepSearch = runDeepSearch ?? ((_, _) => Task.FromResult<IReadOnlyList<NoteSearchResult>>(Array.Empty<NoteSearchResult>()));
            // With no provider, a fixed provider holding LicenseState.Default is used, so
            // _licenseStateProvider.Current is always available on the next line.
            _licenseStateProvider = licenseStateProvider
                ?? new StaticLicenseStateProvider(LicenseState.Default);
            // Records the license mode that is current at construction time.
            _presentedLicenseMode = _licenseStateProvider.Current.Mode;
            _openMarkdownFile = openMarkdownFile ?? (_ => Task.CompletedTask);
            _importFileAsNote = importFileAsNote ?? (_ => Task.CompletedTask);
            // The fallback relink reports Cancelled, so a caller sees that nothing changed rather
            // than a success.
            _locateAndRelink = locateAndRelink ?? ((_, _) => Task.FromResult(
                new FileLinkRelinkResult(FileLinkRelinkOutcome.Cancelled)));
            _persistLastUsedNote = persistLastUsedNote ?? ((_, _) => Task.CompletedTask);
            _clearLastUsedNote = clearLastUsedNote ?? (_ => Task.CompletedTask);
            _createContextNote = createContextNote ?? (() => Task.CompletedTask);
            _pickOpenWindow = pickOpenWindow ?? (() => Task.CompletedTask);
            // Falls back to the already-defaulted _pickOpenWindow, so when no attach callback is
            // given, AttachToCommand and PickOpenWindowCommand run the same action.
            _attachToDestination = attachToDestination ?? _pickOpenWindow;
            _materializeDetectedWork = materializeDetectedWork ?? (_ => Task.FromResult<GeneralNoteViewModel?>(null));
            // SelectedRecoveryNote is read when the command runs, not when it is built; if nothing
            // is selected at that moment, the command completes without calling the resolver.
            // HasSelectedRecoveryNote controls whether it is enabled.
            RecoverSelectedRecoveryCommand = new AsyncRelayCommand(
                () => SelectedRecoveryNote is { } note
                    ? _resolveRecoveryAction(note.NoteId, RecoveryChoice.Recover)
                    : Task.CompletedTask,
                () => HasSelectedRecoveryNote);
            DiscardSelectedRecoveryCommand = new AsyncRelayCommand(
                () => SelectedRecoveryNote is { } note
                    ? _resolveRecoveryAction(note.NoteId, RecoveryChoice.Discard)
                    : Task.CompletedTask,
                () => HasSelectedRecoveryNote);
            // The parameter must be a Guid in _pendingRecoveryNoteIds to enable the command. For
            // example, a Guid that is not in the set, or a parameter that is a string, disables
            // it; if such a parameter still reaches execute, it is a no-op.
            OpenRecoveryDecisionCommand = new AsyncParameterCommand(
                parameter => parameter is Guid noteId
                    ? _openRecoveryDecision(noteId)
                    : Task.CompletedTask,
                parameter => parameter is Guid noteId
                    && _pendingRecoveryNoteIds.Contains(noteId));
            // These three wrap fields that already hold non-null delegates and have no can-execute
            // predicate, so they are always enabled.
            NewGeneralNoteCommand = new AsyncRelayCommand(_createGeneralNote);
            NewContextNoteCommand = new AsyncRelayCommand(_createContextNote);
            PickOpenWindowCommand = new AsyncRelayCommand(_pickOpenWindow);
            // Each of these commands pairs a possibly-defaulted callback with a property-based
            // enable check; when no callback was given, the command can still be enabled but does
            // nothing.
            ResolveCurrentWorkCommand = new AsyncRelayCommand(
                resolveCurrentWork ?? (() => Task.CompletedTask),
                () => CanResolveCurrentWork);
            ClearRememberedChoiceCommand = new AsyncRelayCommand(
                clearRememberedChoice ?? (() => Task.CompletedTask),
                () => CanClearRememberedChoice);
            UndoRememberedChoiceCommand = new AsyncRelayCommand(
                undoRememberedChoice ?? (() => Task.CompletedTask),
                () => CanUndoRememberedChoice);
            StartTrialCommand = new AsyncRelayCommand(
                startTrial ?? (() => Task.CompletedTask),
                () => CanStartTrial);
            UpgradeToProCommand = new AsyncRelayCommand(
                upgradeToPro ?? (() => Task.CompletedTask),
                () => ShowUpgradeToPro);
            ManageSubscriptionCommand = new AsyncRelayCommand(
                manageSubscription ?? (() => Task.CompletedTask),
                () => ShowManageSubscription);
            // Requires both the visibility flag and the capability flag, unlike the other license
            // commands, which check a single flag.
            DeactivateDeviceCommand = new AsyncRelayCommand(
                deactivateDevice ?? (() => Task.CompletedTask),
                () => ShowDeactivateDevice && CanDeactivateDevice);
            ActivateLicenseCommand = new AsyncRelayCommand(
                activateLicense ?? (() => Task.CompletedTask),
                () => ShowActivateLicense);
            NavigateCommand = new RelayCommand(parameter => NavigateByUser(parameter));
            ClearLibrarySearchCommand = new RelayCommand(_ => ClearLibrarySearchImmediately());
            // The search debounce timer is created with SearchDebounceDelay, and
            // OnSearchDebounceTick is wired before any search text change can start it.
            _searchDebounceTimer = new DispatcherTimer { Interval = SearchDebounceDelay };
            _searchDebounceTimer.Tick += OnSearchDebounceTick;
            BackToLibraryListCommand = new RelayCommand(_ => CloseNarrowLibraryPreview());
            KeepThisViewCommand = new RelayCommand(_ => KeepThisView());
            ToggleWorkspaceHoldCommand = new RelayCommand(_ => ToggleWorkspaceHold());
            ResumeFollowingCommand = new RelayCommand(_ => ResumeFollowing());
            ReturnToLibraryCommand = new RelayCommand(_ => ReturnToLibrary());
            ReturnToCurrentWorkCommand = new RelayCommand(_ => ReturnToCurrentWork());
            // RunNoteCreationOnceAsync takes a key delegate and a core action; here the key comes
            // from SmartCreationKey, while the general-note command passes a constant
            // "note|general".
            SmartNewNoteCommand = new AsyncRelayCommand(
                () => RunNoteCreationOnceAsync(SmartCreationKey, SmartNewNoteCoreAsync));
            GeneralNoteCommand = new AsyncRelayCommand(() =>
                RunNoteCreationOnceAsync(() => "note|general", CreateGeneralNoteCoreAsync));
            // An alias to the same instance, so both properties share one command object and its
            // enabled state.
            NewGeneralNoteInWorkspaceCommand = GeneralNoteCommand;
            StartGeneralNoteCommand = new AsyncRelayCommand(() => StartGeneralNoteAsync());
            // Another alias: context-aware creation runs the same command instance as
            // SmartNewNoteCommand.
            ContextAwareNewNoteCommand = SmartNewNoteCommand;
            SetLibrarySortCommand = new RelayCommand(SetLibrarySort);
            ToggleLeftPaneCommand = new RelayCommand(_ => ToggleLeftPane());
            ToggleRightPaneCommand = new RelayCommand(_ => ToggleRightPane());
            OpenRecoveryQueueCommand = new RelayCommand(_ => OpenRecoveryQueue());
            CloseRecoveryQueueCommand = new RelayCommand(_ => CloseRecoveryQueue());
            ToggleNoteSwitcherCommand = new RelayCommand(_ => ToggleNoteSwitcher());
            // Enabled only while HasMeaningfulCurrentWork is true.
            CreateNoteForCurrentWorkCommand = new AsyncRelayCommand(
                () => RunNoteCreationOnceAsync(CurrentWorkCreationKey, CreateNoteForCurrentWorkCoreAsync),
                () => HasMeaningfulCurrentWork);
            // The same command instance as CreateNoteForCurrentWorkCommand.
            NoteForCurrentWorkCommand = CreateNoteForCurrentWorkCommand;
            // Attaching also goes through RunNoteCreationOnceAsync, under the fixed key
            // "attach-to".
            AttachToCommand = new AsyncRelayCommand(
                () => RunNoteCreationOnceAsync(() => "attach-to", _attachToDestination));
            // Parameters that are not NoteSearchResultViewModel instances are ignored.
            OpenSearchResultCommand = new RelayCommand(parameter =>
            {
                if (parameter is NoteSearchResultViewModel result)
                    OpenSearchResult(result);
            });
            // Only openCompact and flushWorkspace get fallbacks here; the other host callbacks are
            // passed through as given, possibly null. The smart-note delegate uses the same key
            // and core action as SmartNewNoteCommand.
            Workspace = new WorkspaceShellViewModel(
                openCompact ?? (_ => Task.CompletedTask),
                flushWorkspace ?? (_ => Task.CompletedTask),
                createSubnote,
                createVersion,
                refreshWorkspaceMetadata,
                importImage,
                createSubnoteFromHeading,
                removeAssetReference,
                removeEmbeddedReference,
                openWorkspaceSplit,
                createWorkspaceFallback,
                isCompactOpen,
                applyWorkspaceDocumentEdit,
                MaterializeCurrentWorkspaceBlankAsync,
                createWorkspaceNote,
                () => RunNoteCreationOnceAsync(SmartCreationKey, SmartNewNoteCoreAsync),
                importPastedAsset);
            // When the settings page is showing, the command goes back to current work and stops
            // there; otherwise it takes effect only if the workspace is visible.
            ShowWorkspaceCommand = new RelayCommand(_ =>
            {
                if (ShowSettingsPage)
                {
                    ReturnToCurrentWork();
                    return;
                }

                if (Workspace.IsVisible)
                {
                    ShowWorkspace = true;
                    RefreshWorkspaceContextActiveNote();
                }
            });
            // Raised when the workspace shell's state changes; the notifications below refresh
            // every property derived from that state.
            Workspace.StateChanged += (_, _) =>
            {
                if (!Workspace.IsVisible)
                {
                    // Closing the editor releases any hold and cancels a
                    // pending protection wait.
                    _paused = false;
                    _protectionPending = false;
                }

                OnPropertyChanged(nameof(IsWorkspaceVisible));
                OnPropertyChanged(nameof(HasWorkspaceTabs));
                OnPropertyChanged(nameof(ApplicationTitle));
                RaiseCenterModeChanged();
                RaiseFollowState();
                OnWorkspaceSelectionChanged();
            };
            // Each collection must be registered before other threads touch it. WPF then locks
            // _collectionGate while it reads the collection, so any writer on another thread has
            // to lock the same object.
            BindingOperations.EnableCollectionSynchronization(GeneralNotes, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(AttachedContexts, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(ScreenPinnedNotes, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(AllNotes, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(CurrentActiveNotes, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(CurrentHiddenNotes, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(CurrentArchivedNotes, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(LibraryResults, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(AttachedNoteGroups, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(WorkspaceContextNotes, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(GeneralNotesBrowse, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(RecoveryNotesBrowse, _collectionGate);
            BindingOperations.EnableCollectionSynchronization(SearchResults, _collectionGate);
            // GetDefaultView returns one shared view per source collection, so setting Filter here
            // applies to every control bound directly to that collection.
            GeneralNotesView = CollectionViewSource.GetDefaultView(GeneralNotes);
            GeneralNotesView.Filter = FilterNote;
            ScreenPinnedNotesView = CollectionViewSource.GetDefaultView(ScreenPinnedNotes);
            ScreenPinnedNotesView.Filter = FilterNote;
            VisibleNotesView = CollectionViewSource.GetDefaultView(AllNotes);
            VisibleNotesView.Filter = FilterLibraryNote;
            LibraryResultsView = CollectionViewSource.GetDefaultView(LibraryResults);
            LibraryResultsView.Filter = FilterLibraryItem;
        }

        public ICollectionView GeneralNotesView { get; }
        public ICollectionView ScreenPinnedNotesView { get; }
        public ICollectionView VisibleNotesView { get; }
        public ICollectionView LibraryResultsView { get; }

        /// <summary>
        /// Forwards to the host callback, or to the no-op fallback if none was given.
        /// </summary>
        public Task OpenMarkdownFileAsync(string path) => _openMarkdownFile(path);

        public Task ImportFileAsNoteAsync(string path) => _importFileAsNote(path);

        /// <summary>
        /// With no host callback, this returns a Cancelled result.
        /// </summary>
        public Task<FileLinkRelinkResult> LocateAndRelinkAsync(Guid contextId, string path)
            => _locateAndRelink(contextId, path);

        public AsyncRelayCommand RecoverSelectedRecoveryCommand { get; }

        public AsyncRelayCommand DiscardSelectedRecoveryCommand { get; }
        public AsyncParameterCommand OpenRecoveryDecisionCommand { get; }

        public ICommand NewGeneralNoteCommand { get; }

        public ICommand NewContextNoteCommand { get; }

        public ICommand PickOpenWindowCommand { get; }

        public AsyncRelayCommand ResolveCurrentWorkCommand { get; }

        public AsyncRelayCommand ClearRememberedChoiceCommand { get; }

        public AsyncRelayCommand UndoRememberedChoiceCommand { get; }

        public AsyncRelayCommand StartTrialCommand { get; }
        public AsyncRelayCommand UpgradeToProCommand { get; }
        public AsyncRelayCommand ManageSubscriptionCommand { get; }
        public AsyncRelayCommand DeactivateDeviceCommand { get; }
        public AsyncRelayCommand ActivateLicenseCommand { get; }

        public ICommand NavigateCommand { get; }

        public ICommand ClearLibrarySearchCommand { get; }

        public ICommand BackToLibraryListCommand { get; }

        public ICommand KeepThisViewCommand { get; }

        public ICommand ToggleWorkspaceHoldCommand { get; }

        public ICommand ResumeFollowingCommand { get; }

        public ICommand ReturnToLibraryCommand { get; }

        public ICommand ReturnToCurrentWorkCommand { get; }

        /// <summary>
        /// Also exposed as ContextAwareNewNoteCommand; the two properties hold the same object.
        /// </summary>
        public AsyncRelayCommand SmartNewNoteCommand { get; }

        /// <summary>
        /// Holds the same instance as GeneralNoteCommand.
        /// </summary>
        public ICommand NewGeneralNoteInWorkspaceCommand { get; }
    }
}
