namespace NoteRoost.Services;

/// <summary>Claims the one trial of a device at the trial service.</summary>
public interface ITrialClaimService
{
    Task<TrialClaimResult> ClaimAsync(string deviceHash, CancellationToken cancellationToken = default);
}

/// <summary>Why a trial claim failed.</summary>
public enum TrialClaimFailureKind
{
    /// <summary>
    /// No failure.
    /// </summary>
    None,
    /// <summary>No claim endpoint is configured for this build; the network was not touched.</summary>
    NotConfigured,
    /// <summary>The service answered with a non-success HTTP status.</summary>
    HttpStatus,
    /// <summary>The service answered with a body that holds no trial start.</summary>
    InvalidResponse,
    /// <summary>
    /// Network and Timeout both mean the service could not be reached in time. They are kept apart
    /// so the cause stays visible.
    /// </summary>
    Network,
    Timeout
}

/// <summary>What starting the trial came to.</summary>
public enum TrialStartOutcome
{
    Started,
    /// <summary>A trial was started on this installation before; it can't be started again.</summary>
    AlreadyStarted,
    ServiceNotConfigured,
    ServiceUnavailable,
    ServiceError,
    InvalidResponse
}
