/*
 * Declares the dialogs and notifications that note and attachment actions rely on. Six members
 * have no body and must be implemented. All the others have defaults that decline, cancel, keep
 * for later or return null, so an implementer that leaves them alone makes those flows act as if
 * the user said no. NoopDisposable is the do-nothing handle returned by the default preparing-note
 * indicator.
 */
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

/// <summary>Shows user-facing dialogs and notifications for note and attachment actions.</summary>
public interface IUserPromptService
{
    bool ConfirmArchive(string displayTitle);

    bool ConfirmMoveToTrash(string displayTitle);

    bool ConfirmPermanentDelete(string displayTitle);

    bool ConfirmAttachment(string windowTitle, string applicationExecutable);

    /// <summary>Presents ownable top-level windows for explicit note attachment selection.</summary>
    ExternalWindowSnapshot? PickOpenWindow(IReadOnlyList<ExternalWindowSnapshot> windows);

    void ShowMessage(string message);

    /// <summary>Presents Open Work, Saved Contexts, and General choices for attachment setup.</summary>
    AttachmentDestinationOption? PickAttachmentDestination(AttachmentDestinationRequest request) => null;

    /// <summary>Presents destination recovery choices and returns the chosen durable action.</summary>
    ViewModels.ContextRecoveryDialogDecision ShowContextRecovery(
        ViewModels.ContextRecoveryDialogViewModel model) =>
        ViewModels.ContextRecoveryDialogDecision.Cancelled;

    bool ConfirmDeleteVersion(string displayTitle, string versionLabel) => false;

    bool ConfirmEmbeddedLifecycle(string displayTitle, string action, int otherParentCount) => false;

    bool ReviewRecovery(int pendingRecoveryCount) => false;

    /// <summary>
    /// The default defers recovery instead of discarding either preview.
    /// </summary>
    RecoveryChoice ChooseRecovery(
        string displayTitle,
        string persistedPreview,
        string recoveryPreview,
        int pendingRecoveryCount = 1) =>
        RecoveryChoice.KeepForLater;

    ExternalFileConflictChoice ShowExternalFileConflict(string filePath) => ExternalFileConflictChoice.Cancel;

    bool ShowExternalFileMissing(string filePath) => false;

    bool ConfirmLargeImport(string fileName, long fileSizeBytes, int lineCount) => false;

    /// <summary>
    /// The default completes at once with the shared no-op handle, so a caller's dispose at the end
    /// of preparation does nothing.
    /// </summary>
    Task<IDisposable> ShowPreparingNoteAsync() => Task.FromResult<IDisposable>(NoopDisposable.Instance);

    bool ConfirmImportUnsupportedDirectOpen(string fileName) => false;

    bool ShowRelinkNotVerified(string message) => false;

    ViewModels.ForceRelinkChoice ShowForceRelinkOffer(string message) => ViewModels.ForceRelinkChoice.Cancel;

    bool ShowForceRelinkSecondConfirmation(string message) => false;

    bool ShowFileLinkRecoveryOffer(string displayName, string path) => false;

    string? PickFileForRelink(string previousPath) => null;

    bool ConfirmDeactivateDevice() => false;

    string? ShowActivateLicenseDialog() => null;

    /// <summary>
    /// The default answers the reminder by continuing on the free option.
    /// </summary>
    LaunchLicenseReminderResponse ShowLaunchLicenseReminder(LaunchLicenseReminderPrompt prompt) =>
        LaunchLicenseReminderResponse.ContinueFree;
}

/// <summary>
/// A single shared instance with a private constructor; Dispose does nothing, so disposing it any
/// number of times is harmless.
/// </summary>
internal sealed class NoopDisposable : IDisposable
{
    public static readonly NoopDisposable Instance = new();

    private NoopDisposable()
    {
    }

    public void Dispose()
    {
    }
}
