namespace NoteRoost.Services;

/// <summary>A feature that a license tier unlocks.</summary>
public enum LicenseEntitlement
{
    /// <summary>Larger and smaller note text sizes.</summary>
    TextSizing,
    /// <summary>Attached notes show and hide with the foreground work ("Context Following").</summary>
    ContextFollowing
}

/// <summary>The current license state, and a notification when it changes.</summary>
public interface ILicenseStateProvider
{
    /// <summary>
    /// Read Current again after Changed; the event carries no state.
    /// </summary>
    LicenseState Current { get; }

    event EventHandler? Changed;
}

/// <summary>The license operations that change the state: trial, activation, lease refresh, deactivation.</summary>
public interface ILicenseStateMutator
{
    Task<TrialStartOutcome> StartTrialAsync(CancellationToken cancellationToken = default);

    Task<LicenseActivationOutcome> ActivateLicenseAsync(string licenseKey, CancellationToken cancellationToken = default);

    Task TryRefreshLeaseIfNeededAsync(CancellationToken cancellationToken = default);

    /// <summary>Releases this device's activation; true only once the server confirmed it.</summary>
    Task<bool> DeactivateDeviceAsync(CancellationToken cancellationToken = default);
}
