namespace NoteRoost.Services;

/// <summary>Checks the update feed once, by hand or for the automatic policy.</summary>
public interface IManualUpdateCheckService
{
    Task<ManualUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
}

public enum ManualUpdateCheckState
{
    UpToDate,
    UpdateAvailable,
    CheckFailed,
    /// <summary>
    /// Store installs get their updates from the Store, not the feed.
    /// </summary>
    StoreManaged
}
