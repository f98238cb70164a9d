namespace NoteRoost.Services;

/// <summary>What one run of the automatic update policy did.</summary>
public enum AutomaticUpdateOutcome
{
    /// <summary>
    /// The outcome's name is written into the update log line, so renaming a member changes that
    /// text.
    /// </summary>
    StoreManaged,
    Disabled,
    NotDue,
    CheckFailed,
    UpToDate,
    DownloadAlreadyReady,
    DownloadReady,
    DownloadFailed
}

/// <summary>What the startup attempt to apply a ready update decided.</summary>
public enum StartupAutoApplyOutcome
{
    StoreManaged,
    NoReadyUpdate,
    NotNewer,
    Disabled,
    PreviouslyFailed,
    RevalidationFailed,
    HandoffStarted,
    HandoffFailed
}

/// <summary>The timer behind <see cref="AutomaticUpdateScheduler"/>.</summary>
internal interface IAutomaticUpdateSchedule : IDisposable;
