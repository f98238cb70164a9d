namespace NoteRoost.Services;

/// <summary>
/// A fixed <see cref="LicenseState"/>, for tests and as a safe default while the real state is still
/// being established. Has no notion of time, so its state never changes.
/// </summary>
public sealed class StaticLicenseStateProvider(LicenseState current) : ILicenseStateProvider
{
    public LicenseState Current { get; } = current ?? throw new ArgumentNullException(nameof(current));

    /// <summary>
    /// The state never changes, so handlers are discarded rather than stored and are never raised.
    /// </summary>
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
}

/// <summary>
/// <c>NOTEROOST_LICENSE_MODE</c>: <c>Free</c>, <c>Trial</c>, <c>Pro</c>, or <c>Expired</c>, honoured
/// only when the caller allows an override. Pure apart from reading the current time: the environment
/// value is passed in rather than read here, so this is directly testable. Any unrecognised or missing
/// value falls back to <see cref="LicenseState.Default"/>.
/// </summary>
public static class DevelopmentLicenseStateResolver
{
    public const string EnvironmentVariableName = "NOTEROOST_LICENSE_MODE";

    public static LicenseState Resolve(string? overrideValue, bool allowOverride)
    {
        // Without permission to override, even a valid value is ignored.
        if (!allowOverride || string.IsNullOrWhiteSpace(overrideValue))
        {
            return LicenseState.Default;
        }

        // TryParse also accepts numeric strings such as "7", so IsDefined is needed to reject
        // numbers that name no LicenseMode member.
        if (!Enum.TryParse(overrideValue.Trim(), ignoreCase: true, out LicenseMode mode)
            || !Enum.IsDefined(mode))
        {
            return LicenseState.Default;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        return mode switch
        {
            LicenseMode.Trial => new LicenseState(LicenseMode.Trial, now, now),
            LicenseMode.Expired => new LicenseState(LicenseMode.Expired,
                now - TrialPolicy.Duration - TimeSpan.FromDays(1), now),
            _ => new LicenseState(mode)
        };
    }
}
