/*
 * Drives PersistedLicenseStateProvider through trial claims, license activation, lease refresh,
 * deactivation and trial expiry. Each provider is built by the Provider helper from an in-memory
 * store, settable wall and monotonic clocks, and a RefusingLicenseServer started fresh per test,
 * whose RequestCount shows how many calls reached it. Outcomes are checked together with
 * RequestCount and the store's Saves counter, which proves when the network was touched and when
 * the record was written. The remaining tests call the rules directly: the launch reminder policy,
 * mode entitlements, the clock watermark and signed Pro lease verification.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using NoteRoost.Licensing;
using NoteRoost.Services;
using NoteRoost.Stubs.LicenseServer;
using Roost.Core.Models;

namespace NoteRoost.Tests;

/// <summary>The licensing jobs through PersistedLicenseStateProvider, against the refusing license-server stand-in.</summary>
public sealed class LicensingTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed base instant. Every clock value, trial start and lease expiry below is an offset from
    /// it, so the day counts in the assertions are exact.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Started anew by InitializeAsync and disposed by DisposeAsync for each test, so RequestCount
    /// begins at zero in every test.
    /// </summary>
    private RefusingLicenseServer _server = null!;

    public Task InitializeAsync()
    {
        _server = RefusingLicenseServer.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task StartTrial_RefusedByServer_NotConfiguredWithoutUrl_AndOnlyOnce()
    {
        var store = new MemoryStore();
        using (var provider = Provider(store))
        {
            // The server refuses the claim. The outcome is ServiceError, the mode stays Free, no
            // record is saved, and exactly one request was sent.
            Assert.Equal(TrialStartOutcome.ServiceError, await provider.StartTrialAsync());
            Assert.Equal(LicenseMode.Free, provider.Current.Mode);
            Assert.Null(store.Record);
            Assert.Equal(1, _server.RequestCount);
        }

        // This trial claim service gets an HttpClient but no endpoint URL. CountingHandler would
        // record any request that still went out.
        var counting = new CountingHandler();
        using (var unconfigured = new PersistedLicenseStateProvider(store, new TestClock(),
                   new HttpTrialClaimService(new HttpClient(counting)), new FixedDevice("abc"),
                   monotonicClock: new TestMonotonicClock()))
        {
            // Without a URL the provider reports ServiceNotConfigured before sending anything,
            // which Calls staying at 0 confirms.
            Assert.Equal(TrialStartOutcome.ServiceNotConfigured, await unconfigured.StartTrialAsync());
            Assert.Equal(0, counting.Calls);
        }

        // The started trial is seeded directly rather than through Save, so the third provider
        // answers AlreadyStarted from the stored record. RequestCount stays at 1, showing that no
        // second claim reached the server.
        store.Record = new LicenseRecord { DeviceId = Guid.NewGuid(), TrialStartedUtc = T0 };
        using var started = Provider(store);
        Assert.Equal(TrialStartOutcome.AlreadyStarted, await started.StartTrialAsync());
        Assert.Equal(1, _server.RequestCount);
    }

    [Fact]
    public async Task ActivateLicense_RefusedByServer_AndUnreachableServiceIsUnavailable()
    {
        var store = new MemoryStore();
        using (var provider = Provider(store))
        {
            // A refused key yields InvalidLicense, leaves the mode Free and never calls Save.
            Assert.Equal(LicenseActivationOutcome.InvalidLicense, await provider.ActivateLicenseAsync("KEY-1234"));
            Assert.Equal(LicenseMode.Free, provider.Current.Mode);
            Assert.Equal(0, store.Saves);
        }

        // Activation is pointed at a loopback port that nothing listens on. The connection fails,
        // so the outcome is ServiceUnavailable rather than InvalidLicense, and still nothing is
        // saved.
        using var unreachable = Provider(store, licenseApi: $"http://127.0.0.1:{ClosedPort()}/license");
        Assert.Equal(LicenseActivationOutcome.ServiceUnavailable, await unreachable.ActivateLicenseAsync("KEY-1234"));
        Assert.Equal(0, store.Saves);
    }

    [Fact]
    public async Task DeactivateRefusedByServer_RefreshNeedsAValidLease_RecordUnchanged()
    {
        var store = new MemoryStore { Record = new LicenseRecord { DeviceId = Guid.NewGuid(), ProLease = "stored.lease" } };
        using var provider = Provider(store);
        // The record instance and save count are captured first, so the Assert.Same and
        // Assert.Equal at the end prove the record was neither replaced nor rewritten.
        var (record, saves) = (store.Record, store.Saves);

        // The program's verifier holds no key: the stored lease gives no Pro and there is nothing to refresh.
        Assert.Equal(LicenseMode.Free, provider.Current.Mode);
        // With no valid lease the refresh sends nothing (RequestCount stays 0). Deactivation still
        // contacts the server once and reports false when refused.
        await provider.TryRefreshLeaseIfNeededAsync();
        Assert.Equal(0, _server.RequestCount);
        Assert.False(await provider.DeactivateDeviceAsync());
        Assert.Equal(1, _server.RequestCount);
        Assert.Same(record, store.Record);
        Assert.Equal(saves, store.Saves);
    }

    [Fact]
    public void TrialExpires_AndSettingTheClockBackDoesNotReviveIt()
    {
        var store = new MemoryStore { Record = new LicenseRecord { DeviceId = Guid.NewGuid(), TrialStartedUtc = T0 } };
        // Three days after the trial start the mode is Trial with 11 days left. Together with
        // Expired at day 15, these counts fit a fourteen-day trial.
        using (var running = Provider(store, clock: new TestClock { UtcNow = T0.AddDays(3) }))
        {
            Assert.Equal(LicenseMode.Trial, running.Current.Mode);
            Assert.Equal(11, running.Current.TrialDaysRemaining);
        }

        // At day 15 the mode is Expired, and the provider stores that day as LastObservedUtc,
        // which the next assertion reads back.
        using (var ended = Provider(store, clock: new TestClock { UtcNow = T0.AddDays(15) }))
        {
            Assert.Equal(LicenseMode.Expired, ended.Current.Mode);
        }

        Assert.Equal(T0.AddDays(15), store.Record!.LastObservedUtc);
        // With the wall clock rolled back to day 1, the stored day-15 watermark still governs, so
        // the trial stays Expired.
        using var rolledBack = Provider(store, clock: new TestClock { UtcNow = T0.AddDays(1) });
        Assert.Equal(LicenseMode.Expired, rolledBack.Current.Mode);
    }

    [Fact]
    public void LaunchReminder_PhasesPerModeAndCounters()
    {
        var free = new LicenseState(LicenseMode.Free);
        var expired = new LicenseState(LicenseMode.Expired, T0, T0.AddDays(20));

        // With nothing counted, Free gets the first PreTrial reminder without the opt-out. After
        // one reminder has been shown, the second (Ordinal 2) offers the permanent opt-out. At a
        // count of 3, or when suppressed, Free gets no reminder.
        var first = LaunchLicenseReminderPolicy.Create(free, new WorkspaceState())!;
        Assert.Equal((LaunchLicenseReminderPhase.PreTrial, 1, false), (first.Phase, first.Ordinal, first.ShowPermanentOptOut));
        var second = LaunchLicenseReminderPolicy.Create(free, new WorkspaceState { PreTrialProReminderCount = 1 })!;
        Assert.Equal((2, true), (second.Ordinal, second.ShowPermanentOptOut));
        Assert.Null(LaunchLicenseReminderPolicy.Create(free, new WorkspaceState { PreTrialProReminderCount = 3 }));
        Assert.Null(LaunchLicenseReminderPolicy.Create(free, new WorkspaceState { PreTrialProRemindersSuppressed = true }));

        // Suppressing pre-trial reminders does not silence the Expired state's RenewalWarning;
        // only PostTrialProRemindersSuppressed does. Trial and Pro get no reminder at all.
        var renewal = LaunchLicenseReminderPolicy.Create(expired, new WorkspaceState { PreTrialProRemindersSuppressed = true })!;
        Assert.Equal(LaunchLicenseReminderPhase.RenewalWarning, renewal.Phase);
        Assert.Equal("Continue with Free", renewal.SecondaryButtonText);
        Assert.Null(LaunchLicenseReminderPolicy.Create(expired, new WorkspaceState { PostTrialProRemindersSuppressed = true }));
        Assert.Null(LaunchLicenseReminderPolicy.Create(new LicenseState(LicenseMode.Trial, T0, T0), new WorkspaceState()));
        Assert.Null(LaunchLicenseReminderPolicy.Create(new LicenseState(LicenseMode.Pro), new WorkspaceState()));
    }

    [Fact]
    public void Entitlements_FollowTheMode()
    {
        // Walks every LicenseMode value. Trial and Pro must grant both ContextFollowing and
        // TextSizing, and every other mode must deny both.
        foreach (var mode in Enum.GetValues<LicenseMode>())
        {
            var paid = mode is LicenseMode.Trial or LicenseMode.Pro;
            var state = new LicenseState(mode);
            Assert.Equal(paid, state.HasEntitlement(LicenseEntitlement.ContextFollowing));
            Assert.Equal(paid, state.HasEntitlement(LicenseEntitlement.TextSizing));
        }
    }

    [Fact]
    public void Watermark_NeverRegresses_AndIsCheckpointedOnDispose()
    {
        // Each of the first two calls returns T0 when given a time earlier than T0, so an earlier
        // reading never moves the result back. A checkpoint is not due 14 minutes after the last
        // one but is due at 15.
        Assert.Equal(T0, TrustedClock.EstablishSessionStart(T0, T0.AddDays(-2)));
        Assert.Equal(T0, TrustedClock.AdvanceWatermark(T0, T0.AddMinutes(-5)));
        Assert.False(TrustedClock.IsCheckpointDue(T0, T0.AddMinutes(14), TrustedClock.CheckpointInterval));
        Assert.True(TrustedClock.IsCheckpointDue(T0, T0.AddMinutes(15), TrustedClock.CheckpointInterval));

        var store = new MemoryStore
        {
            Record = new LicenseRecord { DeviceId = Guid.NewGuid(), TrialStartedUtc = T0, LastObservedUtc = T0.AddDays(2) }
        };
        var monotonic = new TestMonotonicClock();
        // The provider is not in a using block because the test disposes it by hand to trigger the
        // checkpoint. Its wall clock reads T0+1d, a day behind the stored T0+2d watermark.
        var provider = Provider(store, clock: new TestClock { UtcNow = T0.AddDays(1) }, monotonic: monotonic);
        monotonic.Elapsed = TimeSpan.FromMinutes(20);
        // Dispose writes the watermark plus monotonic elapsed time: T0+2d plus 20 minutes. The
        // wall clock's T0+1d is ignored.
        provider.Dispose();
        Assert.Equal(T0.AddDays(2).AddMinutes(20), store.Record!.LastObservedUtc);
    }

    [Fact]
    public void ProLease_RefusedWhenTamperedExpiredForAnotherDeviceOrWithoutKey()
    {
        // A fresh P-256 key signs the leases. The verifier receives only its public key, exported
        // in SubjectPublicKeyInfo form.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var device = Guid.NewGuid();
        var verifier = new ProLeaseVerifier(key.ExportSubjectPublicKeyInfo());
        var lease = SignLease(key, device, T0.AddDays(30));

        // A verifier built without a key refuses even a correctly signed lease, returning
        // NoVerificationKey.
        Assert.Equal(ProLeaseValidationResult.NoVerificationKey, new ProLeaseVerifier().Verify(lease, device, T0).Result);

        // Puts a payload with a five-year expiry in front of the original signature (everything
        // from the dot onward), so only the signature check can reject it.
        var tampered = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { deviceId = device, expiresAtUtc = T0.AddYears(5) }))
                       + lease[lease.IndexOf('.')..];
        Assert.Equal(ProLeaseValidationResult.InvalidSignature, verifier.Verify(tampered, device, T0).Result);
        // Verifying at exactly the expiry instant already reports Expired.
        Assert.Equal(ProLeaseValidationResult.Expired, verifier.Verify(lease, device, T0.AddDays(30)).Result);
        Assert.Equal(ProLeaseValidationResult.WrongDevice, verifier.Verify(lease, Guid.NewGuid(), T0).Result);
        // A string without the dot-separated payload and signature is Malformed.
        Assert.Equal(ProLeaseValidationResult.Malformed, verifier.Verify("not-a-lease", device, T0).Result);
    }

    // Joined as LicenseStateProviderFactory joins it, with a test store and clocks, pointed at the stand-in.
    private PersistedLicenseStateProvider Provider(
        MemoryStore store,
        IProLeaseVerifier? verifier = null,
        TestClock? clock = null,
        string? licenseApi = null,
        TestMonotonicClock? monotonic = null) =>
        new(store,
            clock ?? new TestClock { UtcNow = T0 },
            new HttpTrialClaimService(endpointUrl: _server.TrialClaimUrl),
            new FixedDevice("device-hash"),
            new HttpLicenseActivationService(baseUrl: licenseApi ?? _server.LicenseApiBaseUrl),
            verifier,
            monotonicClock: monotonic ?? new TestMonotonicClock());

    /// <summary>
    /// The lease here is base64url of the JSON payload, a dot, then base64url of the ECDSA SHA-256
    /// signature over those exact payload bytes.
    /// </summary>
    private static string SignLease(ECDsa key, Guid device, DateTimeOffset expires)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { deviceId = device, expiresAtUtc = expires });
        return Base64Url(payload) + "." + Base64Url(key.SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Turns standard Base64 URL-safe: padding is stripped, '+' becomes '-' and '/' becomes '_'.
    /// For example, bytes FB FF give "+/8=", which becomes "-_8".
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Binds port 0 so the OS assigns a free loopback port, reads that port, then stops listening,
    /// leaving a port with no listener.
    /// </summary>
    private static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Record can be set directly to seed state without counting. Only Save, as called by the
    /// provider, increments Saves.
    /// </summary>
    private sealed class MemoryStore : ILicenseStore
    {
        public LicenseRecord? Record { get; set; }
        public int Saves { get; private set; }

        public LicenseRecord? Load() => Record;

        public void Save(LicenseRecord record)
        {
            Record = record;
            Saves++;
        }
    }

    /// <summary>
    /// Wall clock that defaults to T0; tests set UtcNow to move it forward or back.
    /// </summary>
    private sealed class TestClock : ILicenseClock
    {
        public DateTimeOffset UtcNow { get; set; } = T0;
    }

    /// <summary>
    /// Elapsed starts at zero; tests raise it to simulate time passing within one session.
    /// </summary>
    private sealed class TestMonotonicClock : IMonotonicClock
    {
        public TimeSpan Elapsed { get; set; }
    }

    private sealed class FixedDevice(string? hash) : ITrialDeviceIdentity
    {
        public string? GetDeviceHash() => hash;
    }

    /// <summary>
    /// Answers every request with 503 and counts it, so a count of zero proves no request was sent.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        }
    }
}
