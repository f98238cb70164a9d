/*
 * Holds one profile's saved shell layout as a mutable class whose initialisers are the values a
 * fresh profile starts with. It also keeps a per-context record of open tabs and split layout,
 * held in the profile's ContextSessions list. The WorkspaceTheme enum numbers its members
 * explicitly.
 */
namespace Roost.Core.Models;

/// <summary>
/// Persisted workspace and shell layout of a profile (WorkspaceState table, one row per profile).
/// </summary>
public sealed class WorkspaceState
{
    /// <summary>
    /// Used both as the initial ProfileId and as the default argument of
    /// IWorkspaceStateRepository.GetAsync, so a state built without a profile id is the one read
    /// back by a call that passes none.
    /// </summary>
    public const string DefaultProfileId = "default";

    public string ProfileId { get; set; } = DefaultProfileId;
    public List<Guid> OpenTabIds { get; set; } = [];
    public Guid? ActiveTabId { get; set; }
    public Guid? SplitNoteId { get; set; }
    public double SplitRatio { get; set; } = 0.5;
    public bool OutlineVisible { get; set; } = true;
    public string PanelMode { get; set; } = "outline";
    public double ZoomPercent { get; set; } = 100;
    public bool WordWrap { get; set; } = true;
    /// <summary>
    /// It has no initialiser, so the theme starts at the enum's zero value, System.
    /// </summary>
    public WorkspaceTheme Theme { get; set; }
    public double SidebarWidth { get; set; } = 250;
    public string? ActiveContextKey { get; set; }
    public List<WorkspaceContextSessionState> ContextSessions { get; set; } = [];
    /// <summary>
    /// Null until a width is set, unlike SidebarWidth, which starts at 250.
    /// </summary>
    public double? ShellLeftPaneWidth { get; set; }
    public double? ShellRightPaneWidth { get; set; }
    public bool ShellLeftPaneVisible { get; set; } = true;
    public bool ShellRightPaneVisible { get; set; } = true;
    public bool ShellNoteSwitcherVisible { get; set; }
    public bool ShellLibraryPreviewVisible { get; set; } = true;
    public string? LastVisibleLibraryPage { get; set; }
    public double? ShellLibraryRightPaneWidth { get; set; }
    public int PreTrialProReminderCount { get; set; }
    public bool PreTrialProRemindersSuppressed { get; set; }
    public int PostTrialProReminderCount { get; set; }
    public bool PostTrialProRemindersSuppressed { get; set; }
    public bool AutomaticBackupsEnabled { get; set; } = true;
    public int AutomaticBackupFailureCount { get; set; }
    public DateTimeOffset? LastAutomaticBackupFailureUtc { get; set; }
    /// <summary>
    /// Set to the time the object is constructed, not the time it is saved.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The workspace tabs and layout kept for one context (stored in ContextSessionsJson).
/// </summary>
public sealed class WorkspaceContextSessionState
{
    public string ContextKey { get; set; } = string.Empty;
    public Guid? ContextId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public List<Guid> OpenTabIds { get; set; } = [];
    public Guid? ActiveTabId { get; set; }
    public Guid? SplitNoteId { get; set; }
    public double SplitRatio { get; set; } = 0.5;
    public bool SidebarVisible { get; set; } = true;
    public double SidebarWidth { get; set; } = 250;
}

public enum WorkspaceTheme
{
    System = 0,
    Light = 1,
    Dark = 2
}
