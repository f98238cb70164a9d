/*
 * Builds the settings text for the last automatic backup, converting both timestamps to local time
 * so "Today" follows the local calendar day rather than the UTC day.
 */
namespace NoteRoost.Services;

internal static class AutomaticBackupSettingsPresentation
{
    internal const int FailureWarningThreshold = 2;

    internal static string DescribeLastBackup(DateTimeOffset? lastBackupUtc, DateTimeOffset now)
    {
        if (lastBackupUtc is null)
            return "No automatic backup yet.";

        var local = lastBackupUtc.Value.ToLocalTime();
        var localNow = now.ToLocalTime();
        return local.Date == localNow.Date
            ? $"Last backup: Today, {local:h:mm tt}"
            : $"Last backup: {local:MMM d, yyyy h:mm tt}";
    }
}
