/*
 * Derives the current license state from a LicenseRecord that is loaded once at construction and
 * held in memory, and updates it through trial start, license activation, lease refresh and
 * deactivation. Trial mode is judged against a high watermark that combines the session start,
 * monotonic elapsed time and the wall clock. The watermark is stored back on expiry, by a periodic
 * timer and at Dispose. A verifier-valid Pro lease for the record's device id overrides that mode.
 * One lock guards record and watermark state, network calls run outside it, and successful
 * mutations save and replace the record, then raise Changed after unlocking.
 */
using NoteRoost.Licensing;

namespace NoteRoost.Services;

public sealed class PersistedLicenseStateProvider : ILicenseStateProvider, ILicenseStateMutator, IDisposable
{
    /// <summary>
    /// Refresh is attempted only inside this window before expiry: a lease expiring in 10 days is
    /// skipped, and one expiring in 5 days is refreshed.
    /// </summary>
    private static readonly TimeSpan RefreshThreshold = TimeSpan.FromDays(7);
    private readonly ILicenseStore _store;
    private readonly ILicenseClock _clock;
    private readonly ITrialClaimService _trialClaimService;
    private readonly ITrialDeviceIdentity _deviceIdentity;
    private readonly ILicenseActivationService _licenseActivationService;
    private readonly IProLeaseVerifier _leaseVerifier;
    private readonly object _gate = new();
    /// <summary>
    /// Null when the store held nothing; Current then reports Free at raw wall-clock time, and
    /// mutators create a record on their first success.
    /// </summary>
    private LicenseRecord? _record;

    // Session tick baseline: the UTC reading baselined with the monotonic clock at construction
    // (restart versus the last persisted observation). All tick-based estimates derive from this
    // session, so persisted values echoed back untouched never keep rebasing the clock.
    private readonly DateTimeOffset _sessionStart;
    private readonly IMonotonicClock _monotonicClock;
    private readonly TimeSpan _checkpointInterval;
    /// <summary>
    /// Best time estimate this session, moved only through TrustedClock.AdvanceWatermark; trial
    /// mode is computed against it.
    /// </summary>
    private DateTimeOffset _highWatermark;
    /// <summary>
    /// The stored LastObservedUtc as last loaded or written; PersistWatermark compares against it
    /// to skip writes that would not move it forward.
    /// </summary>
    private DateTimeOffset? _lastPersistedWatermark;
    /// <summary>
    /// Fires first one interval after construction, then every interval on a pool thread, each time
    /// running a non-forced Checkpoint.
    /// </summary>
    private readonly System.Threading.Timer? _checkpointTimer;
    private bool _disposed;

    public PersistedLicenseStateProvider(
        ILicenseStore store,
        ILicenseClock? clock = null,
        ITrialClaimService? trialClaimService = null,
        ITrialDeviceIdentity? deviceIdentity = null,
        ILicenseActivationService? licenseActivationService = null,
        IProLeaseVerifier? leaseVerifier = null,
        LocalDiagnosticLog? log = null,
        IMonotonicClock? monotonicClock = null,
        TimeSpan? checkpointInterval = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? SystemLicenseClock.Instance;
        _trialClaimService = trialClaimService ?? new HttpTrialClaimService(log: log);
        _deviceIdentity = deviceIdentity ?? new WindowsTrialDeviceIdentity();
        _licenseActivationService = licenseActivationService ?? new HttpLicenseActivationService();
        _leaseVerifier = leaseVerifier ?? new ProLeaseVerifier();
        _record = _store.Load();
        _monotonicClock = monotonicClock ?? new RealMonotonicClock();
        _checkpointInterval = checkpointInterval ?? TrustedClock.CheckpointInterval;
        _sessionStart = TrustedClock.EstablishSessionStart(
            _record?.LastObservedUtc, _clock.UtcNow, _record?.TrialStartedUtc);
        _highWatermark = _sessionStart;
        _lastPersistedWatermark = _record?.LastObservedUtc;
        _checkpointTimer = new System.Threading.Timer(_ => Checkpoint(force: false), null, _checkpointInterval, _checkpointInterval);
    }

    public LicenseState Current
    {
        get
        {
            lock (_gate)
            {
                // Raw wall clock: it is the effective time only when there is no record, and Pro
                // lease verification below uses it rather than the watermark.
                var now = _clock.UtcNow;
                var effective = now;
                var mode = LicenseMode.Free;
                if (_record is not null)
                {
                    var candidate = TrustedClock.ComputeCandidate(_sessionStart, _monotonicClock.Elapsed, now);
                    _highWatermark = TrustedClock.AdvanceWatermark(_highWatermark, candidate);
                    effective = _highWatermark;
                    mode = TrialPolicy.ComputeMode(_record, effective);
                    if (mode == LicenseMode.Expired)
                    {
                        // Persisting on expiry stores the observation that expired the trial, and
                        // the next session's baseline is established from it.
                        PersistWatermark(effective);
                    }
                }

                var proLease = _record?.ProLease;
                // Pro overrides any computed mode, Expired included, only when a lease exists, the
                // device id is non-empty and the verifier accepts the lease now; the trial start
                // and effective time are still reported.
                if (proLease is not null && _record!.DeviceId != Guid.Empty
                    && _leaseVerifier.Verify(proLease, _record.DeviceId, now).Item1 == ProLeaseValidationResult.Valid)
                {
                    return new LicenseState(LicenseMode.Pro, _record.TrialStartedUtc, effective);
                }

                return new LicenseState(mode, _record?.TrialStartedUtc, effective);
            }
        }
    }

    // Persists the watermark unless an equal or later one is already stored.
    private void PersistWatermark(DateTimeOffset watermark)
    {
        if (_record is null)
        {
            return;
        }

        // Example: with 10:00 stored, a watermark of 09:59 or 10:00 returns here, while 10:01 is
        // saved.
        if (_lastPersistedWatermark is { } last && watermark <= last)
        {
            return;
        }

        // If Save throws, _lastPersistedWatermark stays behind, so a later call writes again.
        _record = _record with { LastObservedUtc = watermark };
        _store.Save(_record);
        _lastPersistedWatermark = watermark;
    }

    // Checkpoint/heartbeat entry: persists the watermark when forced or when a checkpoint is due.
    private void Checkpoint(bool force)
    {
        try
        {
            lock (_gate)
            {
                if (_record is null)
                {
                    return;
                }

                var candidate = TrustedClock.ComputeCandidate(
                    _sessionStart, _monotonicClock.Elapsed, _clock.UtcNow);
                _highWatermark = TrustedClock.AdvanceWatermark(_highWatermark, candidate);
                // Forced calls from Dispose always reach PersistWatermark; timer calls reach it
                // only when IsCheckpointDue judges the gap since the last stored value large
                // enough.
                if (force || TrustedClock.IsCheckpointDue(
                        _lastPersistedWatermark, _highWatermark, _checkpointInterval))
                {
                    PersistWatermark(_highWatermark);
                }
            }
        }
        catch (Exception)
        {
            // A failed heartbeat must never fault the process or disturb the serialized state.
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Only the first Dispose continues; setting the flag under the lock stops concurrent
            // calls from both running the exit checkpoint.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // The timer is stopped first; the forced Checkpoint takes the lock itself, so it runs
        // after this method has released it.
        _checkpointTimer?.Dispose();
        Checkpoint(force: true); // exit checkpoint
    }

    public event EventHandler? Changed;

    public async Task<TrialStartOutcome> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        // Early exit before any device or network work; the check is repeated after the claim
        // because the lock is not held across the await.
        lock (_gate)
        {
            if (_record?.TrialStartedUtc is not null)
            {
                return TrialStartOutcome.AlreadyStarted;
            }
        }

        var deviceHash = _deviceIdentity.GetDeviceHash();
        if (deviceHash is null)
        {
            return TrialStartOutcome.ServiceUnavailable;
        }

        var claim = await _trialClaimService.ClaimAsync(deviceHash, cancellationToken).ConfigureAwait(false);
        if (!claim.Succeeded || claim.TrialStartedUtc is not { } startedUtc)
        {
            // A claim reported as succeeded but without a start time also lands here and is mapped
            // by its FailureKind.
            return claim.FailureKind switch
            {
                TrialClaimFailureKind.NotConfigured => TrialStartOutcome.ServiceNotConfigured,
                TrialClaimFailureKind.HttpStatus => TrialStartOutcome.ServiceError,
                TrialClaimFailureKind.InvalidResponse => TrialStartOutcome.InvalidResponse,
                _ => TrialStartOutcome.ServiceUnavailable
            };
        }

        lock (_gate)
        {
            // A concurrent start may have applied meanwhile; never overwrite an existing claim.
            if (_record?.TrialStartedUtc is not null)
            {
                return TrialStartOutcome.AlreadyStarted;
            }

            _highWatermark = TrustedClock.AdvanceWatermark(_highWatermark, startedUtc);
            // A first-time record gets a fresh random device id; an existing record keeps its id
            // and any lease.
            var record = (_record ?? new LicenseRecord { DeviceId = Guid.NewGuid() }) with
            {
                TrialStartedUtc = startedUtc,
                LastObservedUtc = _highWatermark
            };
            // Saving before assigning leaves _record and _lastPersistedWatermark unchanged if Save
            // throws.
            _store.Save(record);
            _record = record;
            _lastPersistedWatermark = _highWatermark;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return TrialStartOutcome.Started;
    }

    // F-006: server handshake establishing Pro from a license key.
    public async Task<LicenseActivationOutcome> ActivateLicenseAsync(
        string licenseKey, CancellationToken cancellationToken = default)
    {
        // Blank keys are rejected locally without a server call.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseActivationOutcome.InvalidLicense;
        }

        // A new device id is persisted only once the lease verifies.
        Guid deviceId;
        lock (_gate)
        {
            // Without a record, a new id is generated for the request; it is persisted only if the
            // returned lease verifies for it.
            deviceId = _record?.DeviceId ?? Guid.NewGuid();
        }

        var result = await _licenseActivationService.ActivateAsync(deviceId, licenseKey.Trim(), cancellationToken)
            .ConfigureAwait(false);
        if (!result.Succeeded || result.Lease is null)
        {
            // Only these three error codes get specific outcomes; any other or missing code,
            // including a success without a lease, becomes ServiceUnavailable.
            return result.ErrorCode switch
            {
                "wrong_product" => LicenseActivationOutcome.WrongProduct,
                "activation_limit_reached" => LicenseActivationOutcome.ActivationLimitReached,
                "activation_failed" => LicenseActivationOutcome.InvalidLicense,
                _ => LicenseActivationOutcome.ServiceUnavailable
            };
        }

        // Never trust the transport: only a verifier-valid lease establishes Pro.
        if (_leaseVerifier.Verify(result.Lease, deviceId, _clock.UtcNow).Item1 != ProLeaseValidationResult.Valid)
        {
            // A lease the verifier rejects for this device at wall-clock now is reported as
            // ServiceUnavailable, and nothing is saved.
            return LicenseActivationOutcome.ServiceUnavailable;
        }

        lock (_gate)
        {
            // DeviceId is always set to the id the lease was verified for, even if a record
            // created meanwhile got another id; trial fields are kept.
            var record = (_record ?? new LicenseRecord { DeviceId = deviceId }) with
            {
                DeviceId = deviceId,
                ProLease = result.Lease
            };
            _store.Save(record);
            _record = record;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return LicenseActivationOutcome.Activated;
    }

    // Best-effort lease refresh once the lease is within a week of expiry.
    public async Task TryRefreshLeaseIfNeededAsync(CancellationToken cancellationToken = default)
    {
        LicenseRecord? record;
        lock (_gate)
        {
            record = _record;
        }

        var lease = record?.ProLease;
        if (lease is null)
        {
            return;
        }

        var now = _clock.UtcNow;
        // Leases that no longer verify are left untouched; Current already stops granting Pro for
        // them.
        var (outcome, payload) = _leaseVerifier.Verify(lease, record!.DeviceId, now);
        if (outcome != ProLeaseValidationResult.Valid || payload is null)
        {
            return;
        }

        if (payload.ExpiresAtUtc - now > RefreshThreshold)
        {
            return;
        }

        var result = await _licenseActivationService.RefreshAsync(record.DeviceId, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Succeeded || result.Lease is null)
        {
            return;
        }

        // The replacement is verified against the same device id, using the time captured before
        // the request.
        if (_leaseVerifier.Verify(result.Lease, record.DeviceId, now).Item1 != ProLeaseValidationResult.Valid)
        {
            return;
        }

        lock (_gate)
        {
            // The lease is stored only if a record still exists; other fields, which may have
            // changed during the await, are kept from the current record.
            if (_record is not null)
            {
                _record = _record with { ProLease = result.Lease };
                _store.Save(_record);
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    // F-006: deactivation leaves Pro on this device only after the server confirmed the release.
    public async Task<bool> DeactivateDeviceAsync(CancellationToken cancellationToken = default)
    {
        Guid? deviceId;
        lock (_gate)
        {
            deviceId = _record?.DeviceId;
        }

        // Without a record there is no device to release, so false is returned without a server
        // call.
        if (deviceId is null)
        {
            return false;
        }

        var result = await _licenseActivationService.DeactivateAsync(deviceId.Value, cancellationToken)
            .ConfigureAwait(false);
        // On server failure, the stored lease is kept unchanged.
        if (!result.Succeeded)
        {
            return false;
        }

        lock (_gate)
        {
            if (_record is not null)
            {
                // Only the lease is cleared; the device id and trial fields stay, so Current falls
                // back to the trial-computed mode.
                _record = _record with { ProLease = null };
                _store.Save(_record);
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
