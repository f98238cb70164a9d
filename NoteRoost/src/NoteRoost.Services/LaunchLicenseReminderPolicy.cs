using Roost.Core.Models;

namespace NoteRoost.Services;

/// <summary>Which reminder the launch prompt is: before any trial, or after the trial ended.</summary>
public enum LaunchLicenseReminderPhase
{
    /// <summary>Free, no trial started yet: counted in the pre-trial counters.</summary>
    PreTrial,
    /// <summary>The trial has expired: counted in the post-trial counters.</summary>
    RenewalWarning
}

/// <summary>What the user chose in the launch reminder: the prompt's primary button is
/// <see cref="LearnMore"/> before a trial (the coordinator starts the trial) and <see cref="RenewNow"/>
/// after it (the coordinator opens the Pro upgrade).</summary>
public enum LaunchLicenseReminderAction
{
    ContinueFree,
    LearnMore,
    RenewNow
}

/// <summary>The text and options of one launch reminder.</summary>
public sealed record LaunchLicenseReminderPrompt(
    LaunchLicenseReminderPhase Phase,
    int Ordinal,
    bool ShowPermanentOptOut,
    string Title,
    string Body,
    string? SupportingText,
    string PrimaryButtonText,
    string? SecondaryButtonText);

/// <summary>
/// Decides whether a launch shows a Pro reminder, from the license mode and the reminder counters kept in
/// <see cref="WorkspaceState"/>. Trial and Pro are never reminded; Free (before a trial) and Expired get at most
/// <see cref="MaxRemindersPerPhase"/> reminders each, none once the user opted out, and the opt-out is offered
/// from the second reminder on. Pure: the caller shows the prompt and updates the counters.
/// </summary>
public static class LaunchLicenseReminderPolicy
{
    /// <summary>
    /// Counted per phase, so a user can see up to three pre-trial reminders and later up to three
    /// post-trial ones.
    /// </summary>
    public const int MaxRemindersPerPhase = 3;

    /// <summary>
    /// Returns null when no reminder is due. It only reads the counters; the caller advances them
    /// after showing the prompt.
    /// </summary>
    public static LaunchLicenseReminderPrompt? Create(LicenseState state, WorkspaceState workspace)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(workspace);
        // The ordinal is the stored count plus one. With a count of 2 the third reminder shows,
        // and at 3 none does. A Free user who has already started a trial gets nothing, because
        // the trial flag is checked first.
        return state.Mode switch
        {
            LicenseMode.Free when !state.HasEverStartedTrial && !workspace.PreTrialProRemindersSuppressed
                                  && workspace.PreTrialProReminderCount < MaxRemindersPerPhase =>
                PreTrial(workspace.PreTrialProReminderCount + 1),
            LicenseMode.Expired when !workspace.PostTrialProRemindersSuppressed
                                     && workspace.PostTrialProReminderCount < MaxRemindersPerPhase =>
                Renewal(workspace.PostTrialProReminderCount + 1),
            _ => null
        };
    }

    /// <summary>
    /// The first reminder offers no permanent opt-out; ordinals 2 and 3 do.
    /// </summary>
    private static LaunchLicenseReminderPrompt PreTrial(int ordinal) => new(
        LaunchLicenseReminderPhase.PreTrial,
        ordinal,
        ShowPermanentOptOut: ordinal > 1,
        "Try ClingNote Pro",
        "With Context Following, the notes attached to a file or window appear when you return to it. " +
        "Try it free for 14 days with ClingNote Pro.",
        "Your notes stay available in Free; nothing is locked away.",
        "Start free trial",
        "Continue with Free");

    private static LaunchLicenseReminderPrompt Renewal(int ordinal) => new(
        LaunchLicenseReminderPhase.RenewalWarning,
        ordinal,
        ShowPermanentOptOut: ordinal > 1,
        "Your ClingNote Pro trial has ended",
        "Context Following is off. Get ClingNote Pro to have attached notes follow your work again.",
        "All your notes remain yours in Free.",
        "Renew with Pro",
        "Continue with Free");
}
