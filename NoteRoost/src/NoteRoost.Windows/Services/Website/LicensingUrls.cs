/*
 * Supplies the licensing, trial, upgrade and subscription addresses the app calls or opens. Each
 * public property reads its environment variable on every access and passes it to a resolver,
 * where a non-blank override wins over the built-in address. Without an override, an installed
 * production build gets the built-in address and any other build gets null, so callers must handle
 * null as "no address available".
 */
using Roost.Data;

namespace NoteRoost.Services;

public static class LicensingUrls
{
    /// <summary>
    /// The trial claim and license API addresses are built from this origin, so changing it moves
    /// both.
    /// </summary>
    public const string ProductionWorkerOrigin =
        "https://licensing.example";
    public const string ProductionTrialClaimUrl =
        ProductionWorkerOrigin + "/trial/claim";
    public const string ProductionLicenseApiBaseUrl =
        ProductionWorkerOrigin + "/license";
    public const string ProductionUpgradeUrl =
        "https://store.example/checkout/buy/CHECKOUT_ID";
    public const string ProductionManageSubscriptionUrl =
        "https://app.lemonsqueezy.com/my-orders";
    public const string UpgradeUrlEnvironmentVariable = "NOTEROOST_UPGRADE_URL";
    public const string ManageSubscriptionUrlEnvironmentVariable =
        "NOTEROOST_MANAGE_SUBSCRIPTION_URL";
    public const string TrialClaimUrlEnvironmentVariable =
        "NOTEROOST_TRIAL_CLAIM_URL";
    public const string LicenseApiBaseUrlEnvironmentVariable =
        "NOTEROOST_LICENSE_API_BASE_URL";

    /// <summary>
    /// Evaluated on each read, so a variable changed while the app runs is picked up on the next
    /// access.
    /// </summary>
    public static string? UpgradeUrl =>
        ResolveUpgradeUrl(
            Environment.GetEnvironmentVariable(UpgradeUrlEnvironmentVariable),
            AppContext.BaseDirectory);

    public static string? ManageSubscriptionUrl =>
        ResolveManageSubscriptionUrl(
            Environment.GetEnvironmentVariable(ManageSubscriptionUrlEnvironmentVariable),
            AppContext.BaseDirectory);

    public static string? TrialClaimUrl =>
        ResolveTrialClaimUrl(
            Environment.GetEnvironmentVariable(TrialClaimUrlEnvironmentVariable),
            AppContext.BaseDirectory);

    public static string? LicenseApiBaseUrl =>
        ResolveLicenseApiBaseUrl(
            Environment.GetEnvironmentVariable(LicenseApiBaseUrlEnvironmentVariable),
            AppContext.BaseDirectory);

    /// <summary>
    /// The four resolvers take the override and base directory as arguments, so the selection logic
    /// can run without touching the process environment.
    /// </summary>
    internal static string? ResolveTrialClaimUrl(
        string? overrideValue,
        string applicationBaseDirectory)
        => ResolveProductionUrl(
            overrideValue,
            applicationBaseDirectory,
            ProductionTrialClaimUrl);

    internal static string? ResolveLicenseApiBaseUrl(
        string? overrideValue,
        string applicationBaseDirectory)
        => ResolveProductionUrl(
            overrideValue,
            applicationBaseDirectory,
            ProductionLicenseApiBaseUrl);

    internal static string? ResolveUpgradeUrl(
        string? overrideValue,
        string applicationBaseDirectory)
        => ResolveProductionUrl(
            overrideValue,
            applicationBaseDirectory,
            ProductionUpgradeUrl);

    internal static string? ResolveManageSubscriptionUrl(
        string? overrideValue,
        string applicationBaseDirectory)
        => ResolveProductionUrl(
            overrideValue,
            applicationBaseDirectory,
            ProductionManageSubscriptionUrl);

    private static string? ResolveProductionUrl(
        string? overrideValue,
        string applicationBaseDirectory,
        string productionUrl)
    {
        // Whitespace-only values count as unset; a set value is returned with surrounding spaces
        // trimmed.
        if (!string.IsNullOrWhiteSpace(overrideValue))
            return overrideValue.Trim();

        // Installed production builds reach the service by default. Test and
        // development builds require an explicit override.
        return NoteRoostDataPaths.IsInstalledProductionBuild(applicationBaseDirectory)
            ? productionUrl
            : null;
    }
}
