using System.Windows.Input;

namespace NoteRoost.Views;

/// <summary>
/// Defines workspace-wide navigation shortcuts independently of WPF controls.
/// </summary>
public static class WorkspaceNavigationShortcutPolicy
{
    /// <summary>
    /// Display text for the PageDown/PageUp cases in Resolve. Update it if those gestures change.
    /// </summary>
    public const string ContextCycleGestureText = "Ctrl+PgDn / Ctrl+PgUp";

    /// <summary>
    /// Resolves raw WPF key and modifier data into one bounded application intent.
    /// </summary>
    public static WorkspaceNavigationAction Resolve(
        Key key,
        ModifierKeys modifiers)
    {
        // Modifiers must match exactly, so Ctrl+Alt+Tab or Ctrl+Shift+PageDown resolve to None.
        return key switch
        {
            Key.Tab when modifiers == ModifierKeys.Control
                => WorkspaceNavigationAction.NextNote,
            Key.Tab when modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                => WorkspaceNavigationAction.PreviousNote,
            Key.PageDown when modifiers == ModifierKeys.Control
                => WorkspaceNavigationAction.NextWork,
            Key.PageUp when modifiers == ModifierKeys.Control
                => WorkspaceNavigationAction.PreviousWork,
            _ => WorkspaceNavigationAction.None
        };
    }
}
