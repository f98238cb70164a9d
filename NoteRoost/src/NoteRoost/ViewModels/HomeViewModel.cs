/*
 * Holds the state of an observable home view model: injected delegates for creating, picking,
 * attaching, opening, importing and relinking notes and for deep search, plus fields for the
 * current context, search options, library selection, license mode and pane layout. Every delegate
 * and the search timer sit in readonly fields, so each instance keeps the same ones for its whole
 * lifetime. The alias makes the bare name Window mean the WPF window type in this file.
 */
using System.Windows;
using System.Windows.Threading;
using Roost.Core.FileIdentity;
using Roost.Core.Search;
using Roost.Data;
using Roost.Windows;
using NoteRoost.Services;
using NoteRoost.Views;
using Window = System.Windows.Window;

namespace NoteRoost.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    private readonly NoteRoost.Services.ILicenseStateProvider _licenseStateProvider;
    /// <summary>
    /// The four parameterless delegates take no input, so any data they need has to come from the
    /// caller's side when the delegate is built.
    /// </summary>
    private readonly Func<Task> _createGeneralNote;
    private readonly Func<Task> _createContextNote;
    private readonly Func<Task> _pickOpenWindow;
    private readonly Func<Task> _attachToDestination;
    private readonly Func<string, Task<GeneralNoteViewModel>> _materializeDetectedWork;
    private readonly Func<string, Task> _openMarkdownFile;
    private readonly Func<string, Task> _importFileAsNote;
    /// <summary>
    /// Takes a note identifier and a string and reports the outcome as a FileLinkRelinkResult.
    /// </summary>
    private readonly Func<Guid, string, Task<FileLinkRelinkResult>> _locateAndRelink;
    private int _noteCreationInProgress;
    private string? _lastNoteCreationKey;
    private long _lastNoteCreationCompletedAt;
    private const long RepeatedCreationSuppressionMilliseconds = 350;

    /// <summary>
    /// The left pane's default equals its minimum, 150, so it opens at its narrowest allowed width
    /// inside the 150–360 range.
    /// </summary>
    public const double LeftPaneDefaultWidth = 150;
    public const double LeftPaneMinWidth = 150;
    public const double LeftPaneMaxWidth = 360;
    public const double WorkspaceRightPaneDefaultWidth = 160;
    /// <summary>
    /// The library default of 331 lies within the right pane's 160–360 range, while the workspace
    /// default of 160 sits exactly at that minimum.
    /// </summary>
    public const double LibraryRightPaneDefaultWidth = 331;
    /// <summary>
    /// Being a const built from WorkspaceRightPaneDefaultWidth, this value changes whenever that
    /// one does.
    /// </summary>
    public const double RightPaneDefaultWidth = WorkspaceRightPaneDefaultWidth;
    public const double RightPaneMinWidth = 160;
    public const double RightPaneMaxWidth = 360;
    public const double PaneStripWidth = 32;
    public const double PaneSplitterWidth = 5;
    public const double CenterMinWidth = 448;
    public const double ResponsiveHysteresis = 40;

    private readonly DispatcherTimer _searchDebounceTimer;
    /// <summary>
    /// Receives a CancellationToken alongside each request, which lets a token from
    /// _searchCancellation stop an earlier search.
    /// </summary>
    private readonly Func<NoteSearchRequest, CancellationToken, Task<IReadOnlyList<NoteSearchResult>>> _runDeepSearch;
    private NoteSearchScope _searchScope;
    private NoteSearchSortMode _searchSortMode;
    private NoteSearchTimeFilter _searchTimeFilter;
    private bool _searchIncludeArchived;
    private int _searchRequestVersion;
    private CancellationTokenSource? _searchCancellation;
    private bool _searchResultsReady;
    private string _statusMessage;
    private HomePage _selectedPage;
    private Guid? _currentContextId;
    private string? _currentContextName;
    private string? _currentContextApplication;
    private string? _currentContextUnavailableReason;
    private string? _currentContextUnavailableHeading;
    private CurrentWorkKind _currentWorkKind;
    private DetectedTargetDescriptor? _detectedTarget;
    private DetectedTargetDescriptor? _landingDetectedTarget;
    private bool _landingShowsDetectedUnattached;
    private bool _currentContextIsFileBacked;
    private bool _paused;
    private bool _pendingStartupRoute;
    private long _lastEditorActivityAt;
    private const long EditorActivityGraceMilliseconds = 2000;
    private bool _protectionPending;
    private string? _lastAppliedWorkKey;
    private bool _contextFollowingActivationPending;
    private bool _showWorkspace;
    private LibraryNoteItemViewModel? _selectedLibraryItem;
    private bool _searchPresentationTransition;
    private bool _libraryPreviewRequested;
    private bool _showNarrowLibraryPreview;
    private long _recentUseSequence;
    /// <summary>
    /// Library items start sorted by title in ascending order, while the unassigned bool fields
    /// here start false.
    /// </summary>
    private LibrarySortMode _librarySortMode = LibrarySortMode.TitleAscending;
    private bool _synchronizingLibraryExpansion;
    private bool _canResolveCurrentWork;
    private bool _canClearRememberedChoice;
    private bool _canUndoRememberedChoice;
    private Guid? _lastUsedGeneralNoteId;
    private Guid? _persistedGeneralNoteId;
    private readonly Func<Guid?, Guid, Task> _persistLastUsedNote;
    private readonly Func<Guid?, Task> _clearLastUsedNote;
    /// <summary>
    /// Until another mode is stored, the presented license mode is the unlicensed read-only one.
    /// </summary>
    private LicenseMode _presentedLicenseMode = LicenseMode.NativeReadOnlyUnlicensed;
    private int _automaticBackupFailureCount;

    /// <summary>
    /// The key starts with a NUL character, so it differs from any key that does not begin with
    /// one.
    /// </summary>
    private const string NoWorkspaceContextKey = "\0none";

    private NoteSearchRequest? _lastAppliedSearchRequest;

    private Guid? _transientWorkspaceOnboardingNoteId;

    private bool _leftResponsiveSuppressed;
    private bool _rightResponsiveSuppressed;
    private double? _libraryRightPaneUserWidth;
    private double _availableWidth;
    private bool _isNoteSwitcherVisible;
    /// <summary>
    /// Kept as an int const so the cap of 50 can be compared directly with result counts.
    /// </summary>
    private const int SearchResultsDisplayCap = 50;
    private TaskCompletionSource<bool>? _pendingVisualReadySignal;
    private Guid? _pendingVisualReadyNoteId;
    private RecoveryNoteItemViewModel? _selectedRecoveryNote;
    private LibraryNoteItemViewModel? _selectedGeneralNote;
}
