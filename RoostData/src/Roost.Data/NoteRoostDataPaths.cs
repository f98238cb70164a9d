namespace Roost.Data;

/// <summary>
/// Resolves the ClingNote local data directory and account-scoped database file.
/// </summary>
public static class NoteRoostDataPaths
{
    /// <summary>
    /// Optional test or migration override for the containing data directory.
    /// </summary>
    public const string DataDirectoryEnvironmentVariable = "NOTEROOST_DATA_DIRECTORY";

    /// <summary>
    /// Explicit opt-in that permits a development build to use the production profile.
    /// </summary>
    public const string AllowProductionProfileEnvironmentVariable = "NOTEROOST_ALLOW_PRODUCTION_PROFILE";

    /// <summary>
    /// The canonical database file name within the account data directory.
    /// </summary>
    public const string DatabaseFileName = "noteroost.db";

    /// <summary>
    /// The legacy notes file retained for import and recovery only.
    /// </summary>
    public const string LegacyFileName = "notes.json";

    /// <summary>
    /// The legacy import backup written after a successful transactional migration.
    /// </summary>
    public const string LegacyBackupFileName = "notes.json.bak";

    /// <summary>
    /// Optional installation marker placed beside directly installed binaries.
    /// </summary>
    public const string DirectInstallMarkerFileName = ".clingnote-direct-install";

    /// <summary>
    /// Required content of the optional direct-installation compatibility marker.
    /// </summary>
    public const string DirectInstallMarkerContent = "clingnote-direct-install-v1";

    /// <summary>
    /// Resolves the containing data directory.
    /// </summary>
    public static string ResolveDataDirectory()
    {
        return ResolveDataDirectory(
            Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable(AllowProductionProfileEnvironmentVariable));
    }

    /// <summary>
    /// All process and environment inputs arrive as parameters, so the resolution rules below
    /// depend on no global state.
    /// </summary>
    internal static string ResolveDataDirectory(
        string? overrideDirectory,
        string localAppDataRoot,
        string applicationBaseDirectory,
        string? allowProductionProfile)
    {
        // Production path is made absolute so it can be compared with any override or default.
        var productionDirectory = Path.GetFullPath(Path.Combine(localAppDataRoot, "NoteRoost"));
        var installedProduction = IsInstalledProductionBuild(applicationBaseDirectory);
        // A null, empty or whitespace-only override counts as absent. Installed builds then
        // default to the production profile and all other builds to NoteRoost-Dev.
        var directory = string.IsNullOrWhiteSpace(overrideDirectory)
            ? installedProduction
                ? productionDirectory
                : Path.Combine(localAppDataRoot, "NoteRoost-Dev")
            : Path.GetFullPath(overrideDirectory.Trim());

        // Only non-installed builds are guarded. The opt-in must be exactly "1", so "true" or "01"
        // still throws.
        if (!installedProduction
            && PathsEqual(directory, productionDirectory)
            && !string.Equals(allowProductionProfile, "1", StringComparison.Ordinal))
        {
            throw new DevelopmentProductionProfileException(productionDirectory);
        }

        return directory;
    }

    /// <summary>
    /// Determines whether a binary directory belongs to the real installed product.
    /// Normal MSIX installs live beneath WindowsApps; direct installs may carry
    /// a marker file with the expected content.
    /// </summary>
    public static bool IsInstalledProductionBuild(string applicationBaseDirectory)
    {
        var fullPath = Path.GetFullPath(applicationBaseDirectory);
        // Every ancestor is checked, case-insensitively, so a WindowsApps folder anywhere above
        // the base directory marks the build as installed.
        for (var directory = new DirectoryInfo(fullPath); directory is not null; directory = directory.Parent)
        {
            if (string.Equals(directory.Name, "WindowsApps", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // The marker is looked for only in the base directory itself, never in its ancestors.
        return HasValidDirectInstallMarker(fullPath);
    }

    private static bool HasValidDirectInstallMarker(string applicationBaseDirectory)
    {
        var markerPath = Path.Combine(
            applicationBaseDirectory,
            DirectInstallMarkerFileName);
        try
        {
            if (!File.Exists(markerPath))
                return false;

            // Surrounding whitespace such as a trailing newline is ignored, but the content must
            // otherwise match exactly, including case.
            return string.Equals(
                File.ReadAllText(markerPath).Trim(),
                DirectInstallMarkerContent,
                StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable marker counts as absent, so the build is treated as development
            // instead of failing.
            return false;
        }
    }

    /// <summary>
    /// Case is ignored and a trailing separator is dropped, so "...\NoteRoost\" matches
    /// "...\noteroost".
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the canonical SQLite database file path.
    /// </summary>
    public static string ResolveDatabasePath()
    {
        // The environment is read again on each call, so a changed override takes effect on the
        // next call.
        return Path.Combine(ResolveDataDirectory(), DatabaseFileName);
    }
}
