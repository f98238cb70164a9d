namespace NoteRoost.Services;

/// <summary>The license server: activates a key for a device, refreshes and releases its lease.</summary>
public interface ILicenseActivationService
{
    /// <summary>
    /// Only activation takes the key; refresh and deactivation name just the device.
    /// </summary>
    Task<LicenseActivationResult> ActivateAsync(Guid deviceId, string licenseKey, CancellationToken cancellationToken = default);

    Task<LicenseRefreshResult> RefreshAsync(Guid deviceId, CancellationToken cancellationToken = default);

    Task<LicenseDeactivationResult> DeactivateAsync(Guid deviceId, CancellationToken cancellationToken = default);
}

/// <summary>What activating a license key came to.</summary>
public enum LicenseActivationOutcome
{
    Activated,
    InvalidLicense,
    WrongProduct,
    ActivationLimitReached,
    ServiceUnavailable
}
