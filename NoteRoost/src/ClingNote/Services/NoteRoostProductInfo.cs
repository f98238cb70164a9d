/*
 * Supplies fixed product constants and the values derived from them: a display version read from
 * assembly attributes, host names for display, the data and diagnostics directories, and a
 * prefilled bug-report mailto URI. The derived properties are recomputed on every access.
 */
using System.IO;
using System.Reflection;

namespace NoteRoost.Services;

/// <summary>
/// Product metadata centralized for launch, settings, setup, and release
/// updates. Keep public contact values here so release-time site changes do
/// not require code changes.
/// </summary>
public static class NoteRoostProductInfo
{
    public const string ProductName = "ClingNote";
    public const string Description = "Notes that stay with the work they belong to.";
    public const string WebsiteUrl = "https://app-site.example";
    public const string FileRoostWebsiteUrl = "https://sister-app.example";

    public const string SupportEmail = "support@app-site.example";

    public static string DisplayVersion
    {
        get
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                return informational!;
            }
            var version = assembly.GetName().Version;
            return version?.ToString(3) ?? "Unknown build";
        }
    }

    /// <summary>
    /// This is true only when the constant parses as an absolute URI. WebsiteDisplay checks it
    /// before constructing a Uri.
    /// </summary>
    public static bool HasWebsite =>
        Uri.TryCreate(WebsiteUrl, UriKind.Absolute, out _);

    public static bool HasSupportEmail =>
        !string.IsNullOrWhiteSpace(SupportEmail);

    /// <summary>
    /// Bug reports go out only by email, so a report target exists exactly when a support address
    /// is set.
    /// </summary>
    public static bool HasBugReportTarget => HasSupportEmail;

    public static string WebsiteDisplay =>
        HasWebsite ? new Uri(WebsiteUrl).Host : "Website address not configured";

    /// <summary>
    /// Unlike WebsiteDisplay, this parses without a check, so the constant must stay an absolute
    /// URI or the getter throws.
    /// </summary>
    public static string FileRoostWebsiteDisplay =>
        new Uri(FileRoostWebsiteUrl).Host;

    public static string DataDirectory =>
        Roost.Data.NoteRoostDataPaths.ResolveDataDirectory();

    /// <summary>
    /// This is a fixed subfolder under the data directory, which is resolved again on each access.
    /// </summary>
    public static string DiagnosticsDirectory =>
        Path.Combine(DataDirectory, "diagnostics");

    public static string BuildBugReportMailtoUri()
    {
        var body =
            "Hi,\n\n" +
            "I found an issue in ClingNote.\n\n" +
            "What happened:\n\n\n" +
            "What I expected:\n\n\n" +
            "Steps to reproduce:\n\n\n" +
            "---\n" +
            $"ClingNote version: {DisplayVersion}\n" +
            $"Windows: {Environment.OSVersion.VersionString}";

        // Subject and body are escaped with EscapeDataString, so spaces become %20 and newlines
        // %0A, keeping the multi-line template inside one valid mailto query.
        return $"mailto:{SupportEmail}?subject={Uri.EscapeDataString("ClingNote Bug Report")}&body={Uri.EscapeDataString(body)}";
    }
}
