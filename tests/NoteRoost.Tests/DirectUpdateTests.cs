/*
 * Drives the update services (check, download, readiness, hand-off to the updater and the
 * automatic policy) against a feed server started on loopback for each test. InitializeAsync
 * creates a marked profile directory, starts the feed with NewVersion, the Installer bytes and a
 * key path, and builds the test configuration. That configuration supplies the feed URI, public
 * keys, loopback-http allowance and all storage paths. Checker, Readiness and Preparation assemble
 * services from it, and _direct reports that the app is not store-managed. Because xUnit creates a
 * new instance for each test, every test gets its own profile, feed and configuration, and
 * DisposeAsync removes them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NoteRoost.Services;
using NoteRoost.Stubs.UpdateFeed;

namespace NoteRoost.Tests;

/// <summary>
/// The update jobs through the real services, against the update-feed stand-in on 127.0.0.1 reached through the
/// app's own test mode. Only the Windows-only seams are replaced: the Authenticode check, the installer's version
/// resource and the process start of ClingNote.Updater.
/// </summary>
public sealed class DirectUpdateTests : IAsyncLifetime
{
    private const string NewVersion = "2.0.0.0";
    /// <summary>
    /// The feed serves these exact bytes, and the download tests compare the saved installer
    /// against them byte for byte.
    /// </summary>
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("ClingNote 2.0.0.0 setup, stand-in bytes");
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "noteroost-update-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The lambda decides whether the app counts as store-managed. Here it returns false; tests
    /// pass new(() =&gt; true) to get the StoreManaged outcomes.
    /// </summary>
    private readonly InstallationChannelService _direct = new(() => false);
    /// <summary>
    /// Both fields are assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private UpdateFeedServer _feed = null!;
    private DirectUpdateTestConfiguration _config = null!;

    public Task InitializeAsync()
    {
        Directory.CreateDirectory(_profile);
        // The marker file must be in the profile itself. TryCreateCore throws for a profile
        // without it, as the last test shows.
        File.WriteAllText(Path.Combine(_profile, DirectUpdateTestConfiguration.MarkerFileName), DirectUpdateTestConfiguration.MarkerValue);
        var keyPath = Path.Combine(_profile, "feed.spki");
        _feed = UpdateFeedServer.Start(NewVersion, Installer, keyPath);
        // Returns null when not opted in or when store-managed, hence the !. The profile path is
        // passed both as profile and as update storage root, with the system temp path as the
        // allowed parent.
        _config = DirectUpdateTestConfiguration.TryCreateCore(false, "1", _profile, _feed.FeedUrl, keyPath, _profile, Path.GetTempPath())!;
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The feed is stopped before the profile is deleted, because the server was started with
        // the key path inside that directory.
        await _feed.DisposeAsync();
        Directory.Delete(_profile, recursive: true);
    }

    [Fact]
    public async Task Check_finds_the_newer_signed_version_and_refuses_bad_feeds()
    {
        var available = await Checker("1.9.9.9").CheckAsync();
        Assert.Equal(ManualUpdateCheckState.UpdateAvailable, available.State);
        Assert.Equal(NewVersion, available.Manifest!.Version);
        Assert.Equal(ManualUpdateCheckState.UpToDate, (await Checker(NewVersion).CheckAsync()).State);

        // Nothing listens on the port, so the request fails and the check reports CheckFailed
        // rather than throwing.
        var unreachable = new Uri($"http://127.0.0.1:{ClosedPort()}/latest.json");
        Assert.Equal(ManualUpdateCheckState.CheckFailed, (await Checker("1.0.0.0", feed: unreachable).CheckAsync()).State);
        // Store management is reported as its own state, without the check needing to succeed.
        Assert.Equal(ManualUpdateCheckState.StoreManaged, (await Checker("1.0.0.0", channel: new(() => true)).CheckAsync()).State);

        // A check cancelled at once is not kept: the next check on the same service reaches the feed.
        var checker = Checker("1.9.9.9");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => checker.CheckAsync(new CancellationToken(true)));
        Assert.Equal(ManualUpdateCheckState.UpdateAvailable, (await checker.CheckAsync()).State);
    }

    [Fact]
    public async Task Download_keeps_a_matching_installer_ready_and_removes_one_that_does_not_match()
    {
        var manifest = await FeedManifestAsync();
        var store = new LocalReadyUpdateManifestStore(_config.ReadyManifestPath);
        var path = Readiness().InstallerPath(Version.Parse(NewVersion));

        // A SHA-256 of 64 zeros cannot match the downloaded bytes. Preparation fails and the
        // download directory ends up empty.
        var tampered = manifest with { Installer = manifest.Installer with { Sha256 = new string('0', 64) } };
        Assert.Equal(DirectUpdatePreparationState.Failed, await Preparation(Readiness(), store).DownloadAsync(tampered));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // The real WinTrust check refuses the unsigned stand-in installer (off Windows it trusts nothing).
        Assert.Equal(DirectUpdatePreparationState.Failed, await Preparation(Readiness(new WindowsAuthenticodeVerifier()), store).DownloadAsync(manifest));
        // A failed signature check leaves neither the installer file nor a ready manifest.
        Assert.False(File.Exists(path));
        Assert.Null(await store.LoadAsync());

        var preparation = Preparation(Readiness(), store);
        Assert.Equal(DirectUpdatePreparationState.Ready, await preparation.DownloadAsync(manifest));
        Assert.Equal(Installer, File.ReadAllBytes(path));
        // After a successful download the ready manifest store holds the version, and later
        // startup runs read it.
        Assert.Equal(NewVersion, (await store.LoadAsync())!.Version);
    }

    [Fact]
    public async Task Ready_update_is_handed_to_the_updater_at_start_and_by_hand()
    {
        var readiness = Readiness();
        var store = new LocalReadyUpdateManifestStore(_config.ReadyManifestPath);
        var preferences = new LocalDirectUpdatePreferenceStore(_config.PreferencePath);
        var failures = new LocalAutomaticApplyFailureStore(_config.ApplyFailurePath);
        // Records each ProcessStartInfo the apply service would launch. Returning true reports the
        // launch as started without running anything.
        var started = new List<ProcessStartInfo>();
        var updater = Path.Combine(_profile, DirectUpdateApplyService.UpdaterFileName);
        // Gives the apply service an existing, empty file at the updater path.
        File.WriteAllText(updater, string.Empty);
        var apply = new DirectUpdateApplyService(readiness, updater, start => { started.Add(start); return true; });
        var preparation = Preparation(readiness, store, apply);
        var manifest = await FeedManifestAsync();
        Assert.Equal(DirectUpdatePreparationState.Ready, await preparation.DownloadAsync(manifest));
        var restart = Path.Combine(_profile, "ClingNote.exe");
        StartupAutoApplyService Startup(string current, DirectUpdateApplyService handoff, InstallationChannelService? channel = null) =>
            new(channel ?? _direct, preferences, store, failures, readiness, handoff, new ApplicationVersionProvider(Version.Parse(current)));
        Task<StartupAutoApplyResult> RunAsync(DirectUpdateApplyService? handoff = null) => Startup("1.0.0.0", handoff ?? apply).TryRunAsync(restart, quietStartup: true);

        // A store-managed channel wins before preferences or the ready manifest are consulted.
        Assert.Equal(StartupAutoApplyOutcome.StoreManaged, (await Startup("1.0.0.0", apply, new(() => true)).TryRunAsync(restart, true)).Outcome);
        await preferences.SaveAsync(new DirectUpdatePreference(false));
        Assert.Equal(StartupAutoApplyOutcome.Disabled, (await RunAsync()).Outcome);
        await preferences.SaveAsync(new DirectUpdatePreference(true));

        // A failed launch is recorded, so the next start doesn't try the same version again.
        Assert.Equal(StartupAutoApplyOutcome.HandoffFailed, (await RunAsync(new DirectUpdateApplyService(readiness, updater, _ => false))).Outcome);
        // The failure recorded by the previous run blocks this retry of the same version until
        // failures.ClearAsync.
        Assert.Equal(StartupAutoApplyOutcome.PreviouslyFailed, (await RunAsync()).Outcome);
        await failures.ClearAsync();

        var quiet = await RunAsync();
        Assert.True(quiet.ShouldTerminateForHandoff);
        // Even this successful launch records the version as failed. It is cleared only once the
        // new version itself starts, as the NotNewer case below shows.
        Assert.Equal(NewVersion, (await failures.LoadAsync()).FailedVersion);
        Assert.Equal(updater, started[0].FileName);
        Assert.False(started[0].UseShellExecute);
        var expected = new List<string>
        {
            "--pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture), "--installer", readiness.InstallerPath(Version.Parse(NewVersion)),
            "--version", NewVersion, "--sha256", manifest.Installer.Sha256, "--size", Installer.Length.ToString(CultureInfo.InvariantCulture),
            "--restart", restart
        };
        // The startup hand-off adds --restart-arg --startup to the shared arguments. The manual
        // BeginApply below passes only the shared list.
        Assert.Equal([.. expected, "--restart-arg", "--startup"], started[0].ArgumentList);

        Assert.Equal(DirectUpdateApplyState.HandoffStarted, preparation.BeginApply(restart).State);
        Assert.Equal(expected, started[1].ArgumentList);
        // A manual hand-off moves the preparation controller into Applying.
        Assert.Equal(DirectUpdatePreparationState.Applying, preparation.State);

        // A changed installer fails revalidation: nothing is handed off.
        await failures.ClearAsync();
        // Appending one character changes both the size and the SHA-256 that were passed as --size
        // and --sha256.
        File.AppendAllText(readiness.InstallerPath(Version.Parse(NewVersion)), "!");
        Assert.Equal(StartupAutoApplyOutcome.RevalidationFailed, (await RunAsync()).Outcome);
        // Still two launches: revalidation stopped this run before any process start.
        Assert.Equal(2, started.Count);

        // Once the new version runs, the ready manifest and its failure record are cleared.
        await failures.SaveAsync(new AutomaticApplyFailureState(NewVersion));
        Assert.Equal(StartupAutoApplyOutcome.NotNewer, (await Startup(NewVersion, apply).TryRunAsync(restart, true)).Outcome);
        Assert.Null((await failures.LoadAsync()).FailedVersion);
        // With the ready manifest cleared by the NotNewer run, a later start has nothing to apply.
        Assert.Equal(StartupAutoApplyOutcome.NoReadyUpdate, (await RunAsync()).Outcome);
    }

    [Fact]
    public async Task Automatic_policy_checks_only_when_enabled_and_24_hours_are_due()
    {
        var preferences = new LocalDirectUpdatePreferenceStore(_config.PreferencePath);
        var state = new LocalAutomaticUpdateStateStore(_config.CheckStatePath);
        // A settable clock lets the test move time forward without waiting.
        var clock = new ManualClock { UtcNow = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero) };
        var settings = new DirectUpdateSettingsController(_direct, preferences, Checker("1.0.0.0"), new ApplicationVersionProvider(new Version(1, 0, 0, 0)));
        var policy = new AutomaticUpdatePolicy(_direct, preferences, state, settings,
            Preparation(Readiness(), new LocalReadyUpdateManifestStore(_config.ReadyManifestPath)), clock);

        await settings.SetAutomaticUpdatesEnabledAsync(false);
        Assert.Equal(AutomaticUpdateOutcome.Disabled, (await policy.TryRunIfDueAsync()).Outcome);
        await settings.SetAutomaticUpdatesEnabledAsync(true);
        // The last check is recorded 23 hours before now, one hour short of the 24-hour interval.
        await state.SaveAsync(new AutomaticUpdateCheckState(clock.UtcNow.AddHours(-23)));
        Assert.Equal(AutomaticUpdateOutcome.NotDue, (await policy.TryRunIfDueAsync()).Outcome);

        // One hour later exactly 24 hours have passed, so the policy checks the feed and downloads
        // the installer.
        clock.UtcNow = clock.UtcNow.AddHours(1);
        var due = await policy.TryRunIfDueAsync();
        Assert.Equal(AutomaticUpdateOutcome.DownloadReady, due.Outcome);
        Assert.Equal(NewVersion, due.Manifest!.Version);
        // The run just made saved a new check time, so an immediate second call is not due.
        Assert.Equal(AutomaticUpdateOutcome.NotDue, (await policy.TryRunIfDueAsync()).Outcome);
        clock.UtcNow = clock.UtcNow.AddHours(24);
        // A day later the check runs again, finds the same version already prepared, and reports
        // DownloadAlreadyReady instead of downloading again.
        Assert.Equal(AutomaticUpdateOutcome.DownloadAlreadyReady, (await policy.TryRunIfDueAsync()).Outcome);
    }

    [Fact]
    public async Task Manifests_need_the_signature_channel_and_a_four_part_version()
    {
        var manifest = await FeedManifestAsync();
        var verifier = new UpdateManifestVerifier(_config.PublicKeys, _config.AllowLoopbackHttp);
        Assert.True(verifier.TryVerify(manifest, out _));
        // Changing any signed field breaks the signature. The version change is shown with its
        // exact error text.
        Assert.False(verifier.TryVerify(manifest with { Version = "3.0.0.0" }, out var error));
        Assert.Equal("Invalid update manifest signature.", error);
        Assert.False(verifier.TryVerify(manifest with { Channel = "beta" }, out _));
        Assert.False(verifier.TryVerify(manifest with { KeyId = "update-2026" }, out _));
        Assert.False(new UpdateManifestVerifier(_config.PublicKeys).TryVerify(manifest, out error));
        Assert.Equal("Invalid update manifest fields.", error); // loopback http is allowed in test mode only
        // Exactly four dotted parts are accepted; three or five are refused.
        Assert.True(UpdateManifestVerifier.TryFourPartVersion("1.2.3.4", out _));
        Assert.False(UpdateManifestVerifier.TryFourPartVersion("1.2.3", out _));
        Assert.False(UpdateManifestVerifier.TryFourPartVersion("1.2.3.4.5", out _));
    }

    [Fact]
    public void Test_mode_needs_opt_in_a_marked_temp_profile_and_a_loopback_feed()
    {
        var key = Path.Combine(_profile, "feed.spki");
        var temp = Path.GetTempPath();
        // Passes the same directory as both the profile and the storage root. Each case changes a
        // single argument from a valid setup.
        DirectUpdateTestConfiguration? Create(bool store = false, string? optIn = "1", string? profile = null, string? feed = null) =>
            DirectUpdateTestConfiguration.TryCreateCore(store, optIn, profile ?? _profile, feed ?? _feed.FeedUrl, key, profile ?? _profile, temp);

        // A missing opt-in or a store-managed channel quietly disables test mode (null). A bad
        // profile or feed throws instead.
        Assert.Null(Create(optIn: null));
        Assert.Null(Create(store: true));
        Assert.Throws<InvalidOperationException>(() => Create(profile: Environment.CurrentDirectory));
        // A subdirectory of the marked profile, lying under temp but holding no marker of its own,
        // is still refused.
        var unmarked = Directory.CreateDirectory(Path.Combine(_profile, "unmarked")).FullName;
        Assert.Throws<InvalidOperationException>(() => Create(profile: unmarked));
        // A non-loopback https feed is refused even with every other condition met.
        Assert.Throws<InvalidOperationException>(() => Create(feed: "https://downloads.app-site.example/updates/stable/latest.json"));
    }

    private DirectUpdateCheckService Checker(string current, Uri? feed = null, InstallationChannelService? channel = null) =>
        new(channel ?? _direct, new UpdateManifestVerifier(_config.PublicKeys, _config.AllowLoopbackHttp), feed ?? _config.FeedUri, Version.Parse(current));

    private async Task<SignedUpdateManifest> FeedManifestAsync() => (await Checker("1.0.0.0").CheckAsync()).Manifest!;

    /// <summary>
    /// Defaults to the test verifier below, which trusts any existing file, and to a version reader
    /// that always reports NewVersion.
    /// </summary>
    private InstallerReadinessService Readiness(IAuthenticodeVerifier? verifier = null) =>
        new(_direct, new FixedVersionReader(NewVersion), verifier ?? new TrustedClingNoteSignature(), _config.UpdateStorageRoot);

    /// <summary>
    /// The default apply service throws from its process-start delegate, so an unexpected hand-off
    /// fails the test.
    /// </summary>
    private DirectUpdatePreparationController Preparation(InstallerReadinessService readiness, IReadyUpdateManifestStore store, DirectUpdateApplyService? apply = null) =>
        new(readiness, store, apply ?? new DirectUpdateApplyService(readiness, startProcess: _ => throw new InvalidOperationException("no hand-off here")));

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port. Stopping the listener releases it,
    /// leaving no listener on that port for the check to reach.
    /// </summary>
    private static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Stands in for WinTrust: a ClingNote signature on any existing file.</summary>
    private sealed class TrustedClingNoteSignature : IAuthenticodeVerifier
    {
        /// <summary>
        /// The trust result is simply whether the file exists, paired with the expected publisher
        /// policy.
        /// </summary>
        public AuthenticodeVerificationResult Verify(string path) => new(File.Exists(path), ClingNotePublisherPolicy.Expected);
    }

    /// <summary>Stands in for the PE version resource the stand-in installer doesn't have.</summary>
    private sealed class FixedVersionReader(string version) : IInstallerVersionReader
    {
        /// <summary>
        /// Ignores the path and reports the fixed version, so readiness checks always see
        /// NewVersion.
        /// </summary>
        public string? ReadProductVersion(string path) => version;
    }

    private sealed class ManualClock : IAutomaticUpdateClock
    {
        public DateTimeOffset UtcNow { get; set; }
    }
}
