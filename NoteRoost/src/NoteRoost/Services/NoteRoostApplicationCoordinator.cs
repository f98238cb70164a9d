/*
 * Wires the app's services together and handles its licensing interactions. The constructor builds
 * the persistence, asset and search services over one shared data store, fills in platform
 * defaults for most optional dependencies, and hands HomeViewModel a set of delegates that call
 * back into this coordinator. Every license action goes through the optional mutator. Without one,
 * starting a trial returns silently, while activation and deactivation show a not-available
 * message. The launch reminder reads the current license state and the persisted workspace state,
 * updates the reminder counters and opt-out flags, saves that state, and can then chain into
 * starting a trial or the activation flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Roost.Core.Models;
using Roost.Data.Services;
using NoteRoost.ViewModels;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    private const string NoAttachableWorkMessage = "No attachable work window is active. Open a file or app and try again, or create a General Note.";
    private const string PathlessExplorerViewMessage = "This Explorer view can't be attached. Open a specific folder to attach a note.";
    private const string AmbiguousCurrentWorkMessage = "Multiple saved work contexts match this window. ClingNote did not guess which notes to show.";
    private const string AmbiguousAttachmentMessage = "Multiple saved work contexts match this window. Review the matches to choose a Context.";
    /// <summary>
    /// Created here rather than passed into the constructor, so every coordinator gets its own
    /// instance.
    /// </summary>
    private readonly ContextRecoveryWorkflowService _recoveryWorkflows = new();

    private readonly Roost.Core.Persistence.IRoostDataStore _store;
    private readonly AttachedNotePersistenceService _attachments;
    private readonly WorkspacePersistenceService _workspacePersistence;
    private readonly ManagedAssetService _assetService;
    private readonly NoteDeepSearchService _deepSearch;
    private readonly INoteWindowManager _windowManager;
    private readonly ILicenseStateProvider _licenseStateProvider;
    private readonly ILicenseStateMutator? _licenseStateMutator;
    private readonly IBrowserLauncher _browserLauncher;
    private readonly IUserPromptService _prompt;
    private readonly DebouncedSaveCoordinator _saves;
    private readonly LocalDiagnosticLog _log;
    private readonly Roost.Windows.WindowTracking.IExternalWindowCaptureService? _windowCapture;
    private readonly Roost.Windows.WindowTracking.IForegroundWindowTracker? _foregroundTracker;
    private readonly Roost.Core.FileIdentity.IFileIdentityAcquisitionService _fileIdentityAcquisition;
    private readonly Roost.Core.FileIdentity.IFileContinuityRecovery _continuityRecovery;
    private readonly Dictionary<Guid, GeneralNoteViewModel> _notes = [];
    private readonly Dictionary<Guid, ContextInfo> _contexts = [];
    private readonly Dictionary<Guid, PendingRecoveryDecision> _pendingRecoveryDecisions = [];
    private readonly Dictionary<(Guid SourceNoteId, Guid SubnoteId), OwnedSubnoteRelation> _removedEmbeddedRelationships = [];
    private readonly HashSet<Guid> _lifecycleOperations = [];
    private readonly HashSet<Guid> _pendingEvidenceUpdates = [];
    private readonly HashSet<Guid> _recoveryAttempted = [];
    /// <summary>
    /// Captured from SynchronizationContext.Current on the constructing thread, so it is null when
    /// the coordinator is built on a thread that has no synchronization context.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _uiContext;
    private readonly Roost.Core.FileIdentity.ITargetLivenessProbe _livenessProbe;
    /// <summary>
    /// Holds the reminder counters, the opt-out flags and the backup setting that the license
    /// reminder and AutomaticBackupsEnabled read. The reminder changes it in place and then
    /// persists it.
    /// </summary>
    private WorkspaceState _persistedWorkspaceState = new();
    private readonly Roost.Core.FileIdentity.TemporaryTargetResolutionRegistry _temporaryResolutions = new();
    private Guid? _activeContextId;
    private bool _disposed;
    private string? _pendingForegroundCenterOutcome;
    private bool _launchLicenseReminderShown;
    private bool _shutdownCompleted;
    private Roost.Windows.WindowTracking.ExternalWindowSnapshot? _lastObservedExternalWindow;
    private bool _diagnosticThresholdReported;
    private RememberedUndoState? _rememberedUndo;
    private bool _wasNoteRoostRecentlyForeground;
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    private const long ImportFileSizeLimitBytes = 16L * 1024L * 1024L;
    private const int LargeImportLineCountThreshold = 10_000;
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes, an eighth of the import size limit above.
    /// </summary>
    private const long LargeImportFileSizeBytesThreshold = 2L * 1024L * 1024L;
    /// <summary>
    /// Starts as the resolver's result for no window, no target and an empty candidate list, so
    /// callers see a resolution object before any real resolution has run.
    /// </summary>
    public Roost.Core.FileIdentity.RuntimeContextResolutionResult CurrentResolution { get; private set; } = Roost.Core.FileIdentity.RuntimeContextResolver.Resolve(null, null, Array.Empty<Roost.Core.FileIdentity.RuntimeContextCandidate>());

    /// <summary>
    /// The store, window manager, prompt, save coordinator and log are required. Window capture,
    /// foreground tracking and the license mutator may stay null. The remaining optional
    /// dependencies are replaced by default implementations.
    /// </summary>
    public NoteRoostApplicationCoordinator(Roost.Core.Persistence.IRoostDataStore store, INoteWindowManager windowManager, IUserPromptService prompt, DebouncedSaveCoordinator saves, LocalDiagnosticLog log, Roost.Windows.WindowTracking.IExternalWindowCaptureService? windowCapture = null, Roost.Windows.WindowTracking.IForegroundWindowTracker? foregroundTracker = null, Roost.Core.FileIdentity.IFileIdentityAcquisitionService? fileIdentityAcquisition = null, Roost.Core.FileIdentity.ITargetLivenessProbe? livenessProbe = null, ILicenseStateProvider? licenseStateProvider = null, Roost.Core.FileIdentity.IFileContinuityRecovery? continuityRecovery = null, ILicenseStateMutator? licenseStateMutator = null, IBrowserLauncher? browserLauncher = null)
    {
        // The store is checked first because the four services created below all wrap it.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _attachments = new AttachedNotePersistenceService(store);
        _workspacePersistence = new WorkspacePersistenceService(store);
        _assetService = new ManagedAssetService(store);
        _deepSearch = new NoteDeepSearchService(store);
        _windowManager = windowManager ?? throw new ArgumentNullException(nameof(windowManager));
        _licenseStateProvider = licenseStateProvider ?? new StaticLicenseStateProvider(LicenseState.Default);
        _licenseStateMutator = licenseStateMutator;
        _browserLauncher = browserLauncher ?? new SystemBrowserLauncher();
        _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
        _saves = saves ?? throw new ArgumentNullException(nameof(saves));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _windowCapture = windowCapture;
        _foregroundTracker = foregroundTracker;
        _fileIdentityAcquisition = fileIdentityAcquisition ?? new Roost.Windows.FileIdentity.WindowsFileIdentityAcquisitionService();
        _continuityRecovery = continuityRecovery ?? new Roost.Windows.FileIdentity.WindowsFileContinuityRecovery();
        _livenessProbe = livenessProbe ?? new Roost.Windows.WindowTracking.WindowsTargetLivenessProbe();
        _uiContext = System.Threading.SynchronizationContext.Current;
        // This event subscription lets the save coordinator keep a reference to this coordinator
        // for as long as the handler stays attached.
        _saves.SaveFailed += OnSaveFailed;
        // Home receives its behaviour as delegates, so each action it exposes runs a method of
        // this coordinator. Deep search is capped at 50 results per request.
        Home = new HomeViewModel(CreateGeneralNoteAsync, CreateAttachedNoteForCurrentWindowAsync, PickOpenWindowForNewNoteAsync, OpenNoteAsync, FlushWorkspaceTabAsync, CreateSubnoteAsync, CreateWorkspaceVersionAsync, tab => PopulateWorkspaceMetadataAsync(tab), ImportWorkspaceImageAsync, CreateSubnoteFromHeadingAsync, RemoveWorkspaceAssetReferenceAsync, RemoveEmbeddedNoteReferenceAsync, OpenInWorkspaceSplitAsync, GetOrCreateWorkspaceFallbackAsync, _windowManager.IsOpen, ResolveCurrentWorkAsync, ClearRememberedChoiceAsync, UndoRememberedChoiceAsync, AttachToForNewNoteAsync, ApplyWorkspaceDocumentEditAsync, MaterializeDetectedWorkBlankAsync, contextId => CreateWorkspaceNoteAsync(contextId, "Untitled"), PersistLastUsedNoteAsync, ClearLastUsedNoteAsync, ImportWorkspacePastedAssetAsync, OpenMarkdownFileAsync, ImportFileAsNoteAsync, RelinkFileLinkAsync, _licenseStateProvider, StartTrialAsync, UpgradeToProAsync, ManageSubscriptionAsync, DeactivateDeviceAsync, ActivateLicenseAsync, (request, cancellationToken) => _deepSearch.SearchAsync(request, 50, cancellationToken));
        Home.SetRecoveryDecisionHandler(HandleQueuedRecoveryDecisionAsync);
        Home.SetRecoveryActionHandler(ApplyRecoveryChoiceAsync);
        Home.Workspace.StateChanged += OnWorkspaceStateChanged;
        // Workspace state changes and shell layout changes share one handler, so both kinds of
        // change follow the same path.
        Home.ShellLayoutChanged += OnWorkspaceStateChanged;
        _licenseStateProvider.Changed += OnLicenseStateChanged;
    }

    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        // Reapplies the last recorded external window snapshot through RunOnUi instead of
        // capturing a new one. The snapshot may be null.
        RunOnUi(() => ApplyExternalContext(_lastObservedExternalWindow));
    }

    public HomeViewModel Home { get; }

    public ManagedAssetService AssetService => _assetService;

    public bool AutomaticBackupsEnabled => _persistedWorkspaceState.AutomaticBackupsEnabled;

    public event EventHandler? WorkspaceActivationRequested;

    /// <summary>Starts the trial through the license mutator. No-ops when no mutator was wired in.</summary>
    public async Task StartTrialAsync()
    {
        // Returns without any message, unlike ActivateLicenseAsync and DeactivateDeviceAsync,
        // which tell the user the action is unavailable.
        if (_licenseStateMutator is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so the prompts and note creation
        // that follow stay on the UI thread.
        var outcome = await _licenseStateMutator.StartTrialAsync().ConfigureAwait(true);
        // Started and any outcome not listed here map to null, so they show no message.
        var message = outcome switch
        {
            TrialStartOutcome.ServiceUnavailable => "ClingNote could not reach the trial service. Check your connection and try again later.",
            TrialStartOutcome.ServiceNotConfigured => "The trial service is not configured for this build.",
            TrialStartOutcome.ServiceError => "The trial service is temporarily unavailable. Try again later.",
            TrialStartOutcome.InvalidResponse => "The trial service returned an unexpected response. Try again later.",
            _ => null,
        };
        if (message is not null)
        {
            _prompt.ShowMessage(message);
        }

        // Onboarding runs only after a successful start. Failures end with the message above.
        if (outcome == TrialStartOutcome.Started)
        {
            await ShowFirstTrialOnboardingAsync().ConfigureAwait(true);
        }
    }

    private async Task ShowFirstTrialOnboardingAsync()
    {
        // Opens one editable General welcome note, but only when no note is already active.
        if (_notes.Values.Any(note => note.IsActive))
        {
            return;
        }

        // Passing null as the context id creates a General note, one not attached to any work
        // context.
        var welcome = await CreateWorkspaceNoteAsync(null, "Welcome to ClingNote").ConfigureAwait(true);
        await OpenInWorkspaceAsync(welcome).ConfigureAwait(true);
        // Navigation is shown only after the note has opened in the workspace, so it refers to a
        // note that is already visible.
        Home.ShowTrialOnboardingNavigation(welcome.Id);
        _log.Write($"First-trial onboarding opened the editable General welcome note.");
    }

    public async Task ShowLaunchLicenseReminderAsync()
    {
        // Limits the reminder to one showing per coordinator instance.
        if (_launchLicenseReminderShown)
        {
            return;
        }

        // The flag is set before the policy check, so a launch where the policy returns no prompt
        // still counts as handled and is not retried.
        _launchLicenseReminderShown = true;
        var currentState = _licenseStateProvider.Current;
        var prompt = LaunchLicenseReminderPolicy.Create(currentState, _persistedWorkspaceState);
        if (prompt is null)
        {
            return;
        }

        var response = _prompt.ShowLaunchLicenseReminder(prompt);
        // The phase decides which counter and opt-out flag change. Every phase other than PreTrial
        // uses the post-trial pair.
        if (prompt.Phase == LaunchLicenseReminderPhase.PreTrial)
        {
            _persistedWorkspaceState.PreTrialProReminderCount++;
            // A "don't remind again" response suppresses future reminders only when the prompt
            // actually offered that option.
            if (prompt.ShowPermanentOptOut && response.DontRemindAgain)
            {
                _persistedWorkspaceState.PreTrialProRemindersSuppressed = true;
            }
        }
        else
        {
            _persistedWorkspaceState.PostTrialProReminderCount++;
            if (prompt.ShowPermanentOptOut && response.DontRemindAgain)
            {
                _persistedWorkspaceState.PostTrialProRemindersSuppressed = true;
            }
        }

        // The state is saved before acting on the user's choice, so the new count and opt-out
        // survive even if the trial or activation flow that follows fails.
        await PersistWorkspaceStateNowAsync().ConfigureAwait(true);
        _log.Write($"Launch Pro reminder shown: phase={prompt.Phase}, ordinal={prompt.Ordinal}, " +
            $"optOut={response.DontRemindAgain}, action={response.Action}.");
        // LearnMore leads to starting a trial. RenewNow goes to the key activation dialog through
        // UpgradeToProAsync. Any other action ends here.
        if (response.Action == LaunchLicenseReminderAction.LearnMore)
        {
            await StartTrialAsync().ConfigureAwait(true);
        }
        else if (response.Action == LaunchLicenseReminderAction.RenewNow)
        {
            await UpgradeToProAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Opens the Pro upgrade flow. Same flow as <see cref="ActivateLicenseAsync"/> —
    /// upgrading is just activating a purchased Pro license key.</summary>
    public Task UpgradeToProAsync() => ActivateLicenseAsync();

    /// <summary>Opens the subscription management page in the default browser when one is
    /// configured for this build.</summary>
    public Task ManageSubscriptionAsync()
    {
        var url = LicensingUrls.ManageSubscriptionUrl;
        // A build with no management URL gets an explanatory message instead of a browser launch.
        if (url is not null)
        {
            _browserLauncher.OpenUrl(url);
        }
        else
        {
            _prompt.ShowMessage("Managing your subscription isn't available in this build yet.");
        }

        // All work here is synchronous, so the method returns an already completed task.
        return Task.CompletedTask;
    }

    /// <summary>Deactivates this device's activation seat after the user confirms, freeing it for
    /// a different PC.</summary>
    public async Task DeactivateDeviceAsync()
    {
        if (_licenseStateMutator is null)
        {
            _prompt.ShowMessage("Deactivating this device isn't available in this build yet.");
            return;
        }

        // If the user declines, the mutator is never called.
        if (!_prompt.ConfirmDeactivateDevice())
        {
            return;
        }

        var succeeded = await _licenseStateMutator.DeactivateDeviceAsync().ConfigureAwait(true);
        // Only failure is reported. A successful deactivation shows nothing from this method.
        if (!succeeded)
        {
            _prompt.ShowMessage(
                "Couldn't reach the license server to deactivate this device. Nothing has changed -- " +
                "ClingNote Pro remains active here. Try again when you're online.");
        }
    }

    /// <summary>Prompts for a ClingNote Pro license key and activates it through the license
    /// mutator.</summary>
    public async Task ActivateLicenseAsync()
    {
        if (_licenseStateMutator is null)
        {
            _prompt.ShowMessage("Activating a license isn't available in this build yet.");
            return;
        }

        var licenseKey = _prompt.ShowActivateLicenseDialog();
        // A cancelled dialog or a null, empty or whitespace key ends the flow without contacting
        // the license mutator.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return;
        }

        var outcome = await _licenseStateMutator.ActivateLicenseAsync(licenseKey).ConfigureAwait(true);
        // Activated maps to null, so success shows no message. Any outcome not listed falls to a
        // generic failure message, whereas the trial switch above stays silent for unlisted
        // outcomes.
        var message = outcome switch
        {
            LicenseActivationOutcome.Activated => null,
            LicenseActivationOutcome.InvalidLicense => "That license key isn't valid. Double-check it and try again.",
            LicenseActivationOutcome.WrongProduct => "That license key isn't for ClingNote Pro.",
            LicenseActivationOutcome.ActivationLimitReached => "That license has already reached its device limit. Deactivate another device first, or manage your license from your Lemon Squeezy account.",
            LicenseActivationOutcome.ServiceUnavailable => "Couldn't reach the license server to activate ClingNote Pro. Check your internet connection and try again.",
            _ => "That license key couldn't be activated.",
        };
        if (message is not null)
        {
            _prompt.ShowMessage(message);
        }
    }
}
