// Result of the dormant-launch reminder modal. The user's click is captured
// both for the action and whether to permanently silence the reminder, so
// the caller doesn't need to read global state after the modal closes.

namespace NoteRoost.Services;

public sealed record LaunchLicenseReminderResponse(
    LaunchLicenseReminderAction Action,
    bool DontRemindAgain = false)
{
    /// <summary>
    /// Shared preset for plain dismissal; DontRemindAgain stays false.
    /// </summary>
    public static LaunchLicenseReminderResponse ContinueFree { get; } =
        new(LaunchLicenseReminderAction.ContinueFree);
}
