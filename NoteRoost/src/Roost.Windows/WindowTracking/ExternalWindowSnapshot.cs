using System.Text;
using Roost.Core.Matching;

namespace Roost.Windows.WindowTracking;

/// <summary>How a window's file path was learned.</summary>
public enum FilePathSource
{
    /// <summary>A full path in the window title that names an existing file.</summary>
    WindowTitle = 0
}

/// <summary>A file path that a resolver vouches for: rooted, normalized and existing when resolved.</summary>
public sealed record TrustedExternalFilePath(string Path, FilePathSource Source);

/// <summary>Finds the file a window shows.</summary>
public interface IExternalWindowFilePathResolver
{
    TrustedExternalFilePath? Resolve(ExternalWindowSnapshot window);
}

/// <summary>
/// A top-level window of another program as captured at one moment: handle, process, title,
/// window class and, when a resolver vouched for one, the file it shows.
/// </summary>
public sealed record ExternalWindowSnapshot(
    nint NativeHandle,
    int ProcessId,
    string ProcessExecutableName,
    string VisibleWindowTitle,
    TrustedExternalFilePath? TrustedFilePath = null,
    string? WindowClassName = null)
{
    /// <summary>The title without unsaved-change markers and repeated white space.</summary>
    public string NormalizedWindowTitle => NormalizeTitle(VisibleWindowTitle);

    public bool HasTrustedFilePath => TrustedFilePath is not null;

    public string? ResolvedFilePath => TrustedFilePath?.Path;

    public FilePathSource? FilePathSource => TrustedFilePath?.Source;

    /// <summary>What the Context matchers see of this window.</summary>
    public WindowContextCandidate ToCandidate() =>
        new(ProcessExecutableName, VisibleWindowTitle, NormalizedWindowTitle);

    /// <summary>Trims, collapses white space and drops the editors' unsaved markers ("*", "●", "•") at either end.</summary>
    public static string NormalizeTitle(string? title)
    {
        var builder = new StringBuilder();
        // Splitting with null separators breaks at any white space, so tabs and runs of spaces
        // become one space. For example, "  *plan.txt \t- Editor ●" gives "plan.txt - Editor". A
        // marker inside the title stays.
        foreach (var part in (title ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            builder.Append(builder.Length > 0 ? " " : string.Empty).Append(part);
        return builder.ToString().Trim(UnsavedMarkers).Trim();
    }

    /// <summary>
    /// The space is in the set so that a marker set off by a space, as in "plan.txt ●", is removed
    /// along with it.
    /// </summary>
    private static readonly char[] UnsavedMarkers = ['*', '●', '•', ' '];
}

/// <summary>Which windows may own attached notes: other programs' titled windows, not the shell's surfaces.</summary>
public static class ExternalWindowSuitability
{
    private static readonly HashSet<string> OwnExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "NoteRoost.exe", "ClingNote.exe", "ClingNote.Updater.exe",
    };

    private static readonly HashSet<string> ShellExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "ShellExperienceHost.exe", "StartMenuExperienceHost.exe", "SearchHost.exe", "SearchApp.exe",
        "SearchUI.exe", "LockApp.exe", "TextInputHost.exe", "ShellHost.exe",
    };

    private static readonly HashSet<string> ShellWindowClasses = new(StringComparer.Ordinal)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW", "NotifyIconOverflowWindow",
        "MultitaskingViewFrame", "TaskSwitcherWnd", "XamlExplorerHostIslandWindow", "ForegroundStaging",
        "Windows.UI.Core.CoreWindow",
    };

    private static readonly HashSet<string> ExplorerShellTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Program Manager", "Task Switching", "Task View",
    };

    public static bool IsSuitableExternalWindow(string? processExecutableName, string? windowClassName, string? visibleWindowTitle)
    {
        // A window without a title or an executable name never qualifies.
        if (string.IsNullOrWhiteSpace(processExecutableName) || string.IsNullOrWhiteSpace(visibleWindowTitle))
            return false;
        // The running executable's own file name is checked too, so this process is excluded under
        // whatever name it runs as. Executable names match case-insensitively and class names
        // case-sensitively.
        if (OwnExecutables.Contains(processExecutableName)
            || string.Equals(processExecutableName, Path.GetFileName(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase)
            || ShellExecutables.Contains(processExecutableName)
            || (windowClassName is not null && ShellWindowClasses.Contains(windowClassName)))
            return false;
        // Only explorer.exe windows with these titles are excluded, and the title is trimmed
        // before the lookup. Other explorer.exe windows, such as folder windows, stay suitable.
        return !(string.Equals(processExecutableName, "explorer.exe", StringComparison.OrdinalIgnoreCase)
            && ExplorerShellTitles.Contains(visibleWindowTitle.Trim()));
    }

    /// <summary>
    /// A null snapshot is never suitable, so a capture's optional window can be passed straight in.
    /// </summary>
    internal static bool IsSuitableExternalWindow(ExternalWindowSnapshot? window) =>
        window is not null
        && IsSuitableExternalWindow(window.ProcessExecutableName, window.WindowClassName, window.VisibleWindowTitle);
}
