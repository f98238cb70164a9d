using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using NoteRoost.Services;
using NoteRoost.Views;
using Roost.Data;
using Roost.Data.Services;
using Roost.Windows.Placement;
using Roost.Windows.WindowTracking;

namespace NoteRoost;

/// <summary>
/// The program's start. Arguments: <c>--startup</c> starts quietly (the home window stays hidden until a note is opened
/// in the workspace); a file path is opened or imported through the coordinator. One process runs per profile: a second
/// start hands its arguments to the running one and ends.
/// </summary>
public partial class App : Application
{
    private const string QuietStartupArgument = "--startup";
    private LocalDiagnosticLog? _log;
    private Mutex? _instance;
    private string _instanceName = string.Empty;
    /// <summary>
    /// Cancelled by ShutdownAsync; ends the pipe listener's wait and read.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private NoteRoostApplicationCoordinator? _coordinator;
    private HomeWindow? _home;
    private ILicenseStateProvider? _licenseProvider;
    private AutomaticBackupScheduler? _backupScheduler;
    private AutomaticUpdateScheduler? _updateScheduler;
    /// <summary>
    /// Makes ShutdownAsync run only once and stops ShowHomeAsync after shutdown has begun.
    /// </summary>
    private bool _shuttingDown;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var quiet = e.Args.Contains(QuietStartupArgument, StringComparer.Ordinal);
        // The first argument not starting with "--" is the file; any further paths are ignored.
        var filePath = e.Args.FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal));
        string dataDirectory;
        try
        {
            dataDirectory = NoteRoostDataPaths.ResolveDataDirectory();
        }
        catch (DevelopmentProductionProfileException exception)
        {
            // Shown without logging, because the log lives in the data directory that failed to
            // resolve.
            MessageBox.Show(exception.Message, "ClingNote", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Derived from the data directory, upper-cased so paths differing only in case share one
        // instance. It is hashed, and 16 hex characters (8 of the 32 SHA-256 bytes) are kept. The
        // same name is used for the mutex and the pipe.
        _instanceName = "NoteRoost." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataDirectory.ToUpperInvariant())))[..16];
        // Initially owned, so the first instance holds the mutex until ReleaseInstance.
        _instance = new Mutex(true, _instanceName, out var firstInstance);
        if (!firstInstance)
        {
            // A later start forwards its arguments and exits before any log, database or window is
            // created.
            ForwardToRunningInstance(e.Args);
            Shutdown(0);
            return;
        }

        // The log is created only once this process owns the profile.
        var log = _log = new LocalDiagnosticLog(dataDirectory);
        try
        {
            // The listener starts only after a full start, never after an update handoff. Until
            // then a later start waits up to 5 s to connect and then ends without handing over its
            // arguments.
            if (await StartAsync(dataDirectory, quiet, filePath))
                _ = ListenForOtherStartsAsync();
        }
        catch (Exception exception)
        {
            log.Write("Startup failed.", exception);
            MessageBox.Show("ClingNote couldn't start.\n\n" + exception.Message, "ClingNote", MessageBoxButton.OK, MessageBoxImage.Error);
            await ShutdownAsync(1, relaunch: false);
        }
    }

    /// <summary>Composes and starts everything; false when a ready update was handed to the updater instead.</summary>
    private async Task<bool> StartAsync(string dataDirectory, bool quiet, string? filePath)
    {
        // OnStartup sets _log before calling this method.
        var log = _log!;
        var database = new NoteRoostDatabase(Path.Combine(dataDirectory, NoteRoostDataPaths.DatabaseFileName));
        var profileBackups = new NoteRoostProfileBackupService(new NoteRoostBackupService(database), dataDirectory);
        // A staged restore is applied before the data store and coordinator are built on the
        // database.
        if (await profileBackups.ApplyPendingRestoreAsync() is { } restored)
            log.Write($"Applied the pending restore: {restored.AssetCount} asset(s).");

        // Updates: the marker-protected loopback test mode, else the production feed; files live in the profile.
        var channel = new InstallationChannelService();
        // Null outside the test mode; every fallback after test? then picks the production path or
        // value.
        var test = DirectUpdateTestConfiguration.TryCreate(channel, dataDirectory, log);
        var preferences = new LocalDirectUpdatePreferenceStore(test?.PreferencePath ?? Path.Combine(dataDirectory, "update-preferences.json"));
        var readyManifest = new LocalReadyUpdateManifestStore(test?.ReadyManifestPath ?? Path.Combine(dataDirectory, "update-ready-manifest.json"));
        var readiness = new InstallerReadinessService(channel, new FileVersionInstallerReader(), new WindowsAuthenticodeVerifier(),
            test?.UpdateStorageRoot ?? Path.Combine(dataDirectory, "updates"));
        var applyService = new DirectUpdateApplyService(readiness);
        var versionProvider = new ApplicationVersionProvider();
        // The ready-update check runs before the coordinator exists, so a handoff exits without
        // opening any notes.
        var startupApply = await new StartupAutoApplyService(channel, preferences, readyManifest,
                new LocalAutomaticApplyFailureStore(test?.ApplyFailurePath ?? Path.Combine(dataDirectory, "update-apply-failure.json")),
                readiness, applyService, versionProvider)
            .TryRunAsync(Environment.ProcessPath ?? string.Empty, quiet);
        if (startupApply.ShouldTerminateForHandoff)
        {
            log.Write($"Handed update {startupApply.Version} to the updater; exiting.");
            // At this point there is no home window, coordinator or license provider, so shutdown
            // mainly releases the instance.
            await ShutdownAsync(0, relaunch: false);
            return false;
        }

        var verifier = new UpdateManifestVerifier(test?.PublicKeys ?? ProductionUpdateConfiguration.PublicKeys, test?.AllowLoopbackHttp ?? false);
        var checker = new DirectUpdateCheckService(channel, verifier, test?.FeedUri ?? ProductionUpdateConfiguration.FeedUri, versionProvider.CurrentVersion);
        var updateSettings = new DirectUpdateSettingsController(channel, preferences, checker, versionProvider);
        var updatePreparation = new DirectUpdatePreparationController(readiness, readyManifest, applyService);

        // The license state comes only from the persisted provider (the coordinator's own default would be Pro).
        var (licenseProvider, licenseMutator) = LicenseStateProviderFactory.CreateForCurrentBuild(dataDirectory, log);
        // Kept so that both ShutdownAsync and OnExit can dispose it.
        _licenseProvider = licenseProvider;
        var capture = new WindowsExternalWindowCaptureService();
        var coordinator = _coordinator = new NoteRoostApplicationCoordinator(
            new SqliteRoostDataStore(database),
            new NoteWindowManager(new WindowsNotePlacementService()),
            new WpfUserPromptService(),
            new DebouncedSaveCoordinator(),
            log,
            capture,
            new WindowsForegroundWindowTracker(capture),
            licenseStateProvider: licenseProvider,
            licenseStateMutator: licenseMutator,
            browserLauncher: new SystemBrowserLauncher());

        var home = _home = new HomeWindow { DataContext = coordinator.Home };
        // The workspace host binds to the workspace view model rather than the home one.
        home.WorkspaceHost.DataContext = coordinator.Home.Workspace;
        MainWindow = home;
        // A restore shuts down with a relaunch so the staged restore is applied at the next start;
        // the update callback exits without one.
        home.ConfigureProfileBackups(profileBackups, () => _ = ShutdownAsync(0, relaunch: true));
        home.ConfigureWindowsStartup(new WindowsStartupRegistrationService());
        home.ConfigureDirectUpdates(updateSettings, updatePreparation, () => _ = ShutdownAsync(0, relaunch: false));
        // The handler cannot await; RunOnUi queues the work on the dispatcher and logs any
        // failure.
        coordinator.WorkspaceActivationRequested += (_, _) => RunOnUi(ShowHomeAsync, "Showing the home window failed.");
        // Dialogs take MainWindow as owner, which needs a window handle: a quiet start creates it and leaves home hidden.
        if (!quiet)
            home.Show();
        else
            new WindowInteropHelper(home).EnsureHandle();

        // Initialization follows the window handle, so prompts raised during it have an owner.
        await coordinator.InitializeAsync();
        if (startupApply.Message is { } updateMessage)
            coordinator.Home.StatusMessage = updateMessage;
        // A quiet start skips the reminder here; ShowHomeAsync asks for it each time home is
        // shown.
        if (!quiet)
            await coordinator.ShowLaunchLicenseReminderAsync();

        // The schedulers are created after initialization, so their callbacks reach an initialized
        // coordinator.
        _backupScheduler = new AutomaticBackupScheduler(
            new AutomaticBackupPolicy(profileBackups),
            () => coordinator.AutomaticBackupsEnabled,
            result => RunOnUi(() => coordinator.RecordAutomaticBackupResultAsync(result), "Recording an automatic backup failed."));
        if (AutomaticUpdateSchedulerFactory.ShouldSchedule(channel))
        {
            _updateScheduler = new AutomaticUpdateScheduler(
                new AutomaticUpdatePolicy(channel, preferences,
                    new LocalAutomaticUpdateStateStore(test?.CheckStatePath ?? Path.Combine(dataDirectory, "update-check-state.json")),
                    updateSettings, updatePreparation),
                result => log.Write($"Automatic update check: {result.Outcome} {result.Manifest?.Version} {result.Message}".TrimEnd()));
        }

        // The command-line file is handled last, once everything is running.
        if (filePath is not null)
            await coordinator.HandleFileActivationAsync(filePath);
        return true;
    }

    /// <summary>Shows and activates the home window; the first time it shows, the launch license reminder follows.</summary>
    private async Task ShowHomeAsync()
    {
        // Ignored before startup has composed home and the coordinator, and once shutdown has
        // begun.
        if (_home is null || _coordinator is null || _shuttingDown)
            return;
        if (_home.WindowState == WindowState.Minimized)
            _home.WindowState = WindowState.Normal;
        _home.Show();
        _home.Activate();
        await _coordinator.ShowLaunchLicenseReminderAsync();
    }

    /// <summary>
    /// Queued, not awaited, so callers return at once. Failures are logged instead of reaching the
    /// dispatcher.
    /// </summary>
    private void RunOnUi(Func<Task> work, string failure) => Dispatcher.InvokeAsync(async () =>
    {
        try { await work(); }
        catch (Exception exception) { _log?.Write(failure, exception); }
    });

    /// <summary>Hands this start's arguments to the running instance of the same profile, a file path made absolute here.</summary>
    private void ForwardToRunningInstance(string[] args)
    {
        try
        {
            // CurrentUserOnly on both ends limits the handover to the same user.
            using var pipe = new NamedPipeClientStream(".", _instanceName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 5000 ms for the running instance's listener, which starts only after
            // that instance's startup.
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe, Encoding.UTF8);
            // Paths are made absolute here because the running instance has its own current
            // directory. Arguments are joined with '\n', which the listener splits on.
            writer.Write(string.Join('\n', args.Select(argument => argument.StartsWith("--", StringComparison.Ordinal)
                ? argument : Path.GetFullPath(argument, Environment.CurrentDirectory))));
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The running instance is starting or ending; this start ends either way.
        }
    }

    /// <summary>Takes the arguments of later starts: a file is activated, anything else but <c>--startup</c> shows home.</summary>
    private async Task ListenForOtherStartsAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            string[] args;
            try
            {
                // At most one server instance, and a fresh stream for each later start, so
                // handovers are taken one at a time.
                await using var pipe = new NamedPipeServerStream(_instanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stopping.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                // Reads until the client closes the pipe; empty lines are dropped.
                args = (await reader.ReadToEndAsync(_stopping.Token)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException exception)
            {
                _log?.Write("A later start couldn't hand over its arguments.", exception);
                // A broken handover is logged, and the loop goes on to wait for the next start.
                continue;
            }

            var filePath = args.FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal));
            // A file takes precedence. "--startup" alone does nothing, and any other arguments, or
            // none, bring home forward.
            if (filePath is not null && _coordinator is not null)
                RunOnUi(() => _coordinator.HandleFileActivationAsync(filePath), "Opening a file from a later start failed.");
            else if (!args.Contains(QuietStartupArgument, StringComparer.Ordinal))
                RunOnUi(ShowHomeAsync, "Showing the home window for a later start failed.");
        }
    }

    /// <summary>
    /// Ends the program: stops the schedulers, lets the home window close, flushes the workspace, shuts the coordinator
    /// down (window state, open notes, pending saves), checkpoints the license state; on a staged restore it then starts
    /// the program again, which applies the restore before the store opens.
    /// </summary>
    private async Task ShutdownAsync(int exitCode, bool relaunch)
    {
        // Re-entry from session ending, a failed start or a second request returns at once.
        if (_shuttingDown)
            return;
        _shuttingDown = true;
        _stopping.Cancel();
        _backupScheduler?.Dispose();
        _updateScheduler?.Dispose();
        try
        {
            if (_home is not null)
            {
                // Workspace edits are flushed before the coordinator is disposed, so its pending
                // saves include them.
                _home.AllowClose = true;
                _home.FlushWorkspaceChanges();
            }
            if (_coordinator is not null)
                await _coordinator.DisposeAsync();
        }
        catch (Exception exception)
        {
            _log?.Write("Shutdown did not complete cleanly.", exception);
        }
        (_licenseProvider as IDisposable)?.Dispose();
        // Pooled SQLite connections keep the database file open; clearing them releases it before
        // exit or relaunch.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Released before the relaunch; otherwise the new process would find the mutex taken and
        // forward to this one.
        ReleaseInstance();
        if (relaunch && !RestoreRelaunch.TryStartCurrentProcess(Environment.ProcessPath ?? string.Empty, AppContext.BaseDirectory, out var error))
        {
            _log?.Write("Restarting to finish the restore failed.", error);
            MessageBox.Show("The restore will finish the next time you start ClingNote.", "ClingNote", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        Shutdown(exitCode);
    }

    private void ReleaseInstance()
    {
        if (_instance is null)
            return;
        // ReleaseMutex throws unless it runs on the thread that acquired the mutex in OnStartup.
        _instance.ReleaseMutex();
        _instance.Dispose();
        _instance = null;
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        // Not awaited: the session may end first, which is why OnExit repeats the disposals.
        _ = ShutdownAsync(0, relaunch: false);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Also reached when Windows ends the session before ShutdownAsync finished: keep the license checkpoint.
        _backupScheduler?.Dispose();
        _updateScheduler?.Dispose();
        (_licenseProvider as IDisposable)?.Dispose();
        base.OnExit(e);
    }
}
