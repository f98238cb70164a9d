namespace Roost.Data.Services;

/// <summary>What an automatic backup check did.</summary>
public enum AutomaticBackupOutcome
{
    /// <summary>Automatic backups are turned off.</summary>
    Disabled,

    /// <summary>The latest automatic backup is recent enough.</summary>
    NotDue,
    /// <summary>
    /// A backup was written and automatic backups older than Retention were pruned.
    /// </summary>
    Created,

    /// <summary>The backup folder's drive lacks room for a backup.</summary>
    InsufficientSpace,
    /// <summary>
    /// Any exception other than cancellation while estimating, writing or pruning. Message carries
    /// the exception's text.
    /// </summary>
    Failed
}

public sealed record AutomaticBackupResult(
    AutomaticBackupOutcome Outcome,
    string? Message = null)
{
    public bool Created => Outcome == AutomaticBackupOutcome.Created;
}

/// <summary>
/// Decides whether an automatic backup is due (none within <see cref="Interval"/>), checks free space,
/// writes it through <see cref="NoteRoostProfileBackupService"/> and prunes automatic backups older than
/// <see cref="Retention"/>.
/// </summary>
public sealed class AutomaticBackupPolicy
{
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    internal const long SafetyMarginBytes = 64L * 1024 * 1024;

    private readonly NoteRoostProfileBackupService _backups;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<long?> _availableBytes;

    public AutomaticBackupPolicy(
        NoteRoostProfileBackupService backups,
        Func<DateTimeOffset>? clock = null,
        Func<long?>? availableBytes = null)
    {
        _backups = backups ?? throw new ArgumentNullException(nameof(backups));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _availableBytes = availableBytes ?? AvailableBytesOnBackupDrive;
    }

    public async Task<AutomaticBackupResult> TryCreateIfDueAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        if (!enabled)
            return new AutomaticBackupResult(AutomaticBackupOutcome.Disabled);

        var now = _clock();
        // With no earlier automatic backup the check is due at once. With a one-day Interval, a
        // latest backup 23 hours back is not due.
        if (_backups.GetLatestAutomaticBackupUtc() is { } latest && now - latest < Interval)
            return new AutomaticBackupResult(AutomaticBackupOutcome.NotDue);

        try
        {
            var needed = _backups.EstimateAutomaticBackupBytes(SafetyMarginBytes);
            // Unknown free space (null) does not block the backup. Only a known shortfall does.
            if (_availableBytes() is { } available && available < needed)
            {
                return new AutomaticBackupResult(
                    AutomaticBackupOutcome.InsufficientSpace,
                    Message: $"An automatic backup needs about {needed / (1024 * 1024) + 1} MB of free space.");
            }

            await _backups.CreateAutomaticBackupAsync(now, cancellationToken).ConfigureAwait(false);
            // Pruning runs only after a successful write, so a failed backup never removes older
            // ones. The cutoff is now minus 30 days.
            _backups.PruneExpiredAutomaticBackups(now - Retention);
            return new AutomaticBackupResult(AutomaticBackupOutcome.Created);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and reaches the caller instead of being
            // reported as Failed.
            return new AutomaticBackupResult(AutomaticBackupOutcome.Failed, Message: exception.Message);
        }
    }

    private long? AvailableBytesOnBackupDrive()
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(_backups.BackupDirectory));
            // A path with no root yields null, which the check treats as unknown space.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
