using NoteRoost.Services;
using static Roost.Windows.WindowTracking.NativeMethods;

namespace Roost.Windows.WindowTracking;

/// <summary>Captures top-level windows of other programs through user32, with the file each shows.</summary>
public sealed class WindowsExternalWindowCaptureService : IExternalWindowCaptureService
{
    private readonly IExternalWindowFilePathResolver _filePathResolver =
        new CompositeFilePathResolver(new WindowTitleFilePathResolver());

    public ForegroundCapture CaptureForegroundWindow()
    {
        var foreground = GetForegroundWindow();
        if (foreground == 0)
            return new ForegroundCapture(ForegroundCaptureKind.None);
        // The window is identified by the root of its parent chain. When GetAncestor fails, the
        // foreground handle itself is used.
        var root = GetAncestor(foreground, GaRoot) is var ancestor and not 0 ? ancestor : foreground;
        GetWindowThreadProcessId(root, out var processId);
        if (processId == 0)
            return new ForegroundCapture(ForegroundCaptureKind.None);
        // NoteRoost's own windows are reported without reading their executable or title.
        if (processId == (uint)Environment.ProcessId)
            return new ForegroundCapture(ForegroundCaptureKind.NoteRoostForeground);
        return Capture(root, processId) is { } window
            ? new ForegroundCapture(ForegroundCaptureKind.ExternalObserved, window)
            : new ForegroundCapture(ForegroundCaptureKind.None);
    }

    public IReadOnlyList<ExternalWindowSnapshot> ListExternalWindows()
    {
        var handles = new List<nint>();
        // The callback only collects handles. All per-window queries and file checks run
        // afterwards, in the enumeration's top-to-bottom z-order.
        EnumWindows((hwnd, _) =>
        {
            handles.Add(hwnd);
            return true;
        }, 0);

        var windows = new List<ExternalWindowSnapshot>();
        foreach (var hwnd in handles)
        {
            // Hidden, owned, cloaked and tool windows are skipped, so only visible, unowned
            // top-level windows are listed.
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != 0 || IsCloaked(hwnd)
                || (GetWindowLongPtr(hwnd, GwlExStyle) & WsExToolWindow) != 0)
                continue;
            GetWindowThreadProcessId(hwnd, out var processId);
            if (processId == 0 || processId == (uint)Environment.ProcessId)
                continue;
            if (Capture(hwnd, processId) is { } window && ExternalWindowSuitability.IsSuitableExternalWindow(window))
                windows.Add(window);
        }
        return windows;
    }

    public bool IsWindowValid(ExternalWindowSnapshot window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!IsWindow(window.NativeHandle) || !IsWindowVisible(window.NativeHandle))
            return false;
        GetWindowThreadProcessId(window.NativeHandle, out var processId);
        // A handle that now belongs to another process's window does not count as the captured
        // window.
        return processId == (uint)window.ProcessId;
    }

    private ExternalWindowSnapshot? Capture(nint hwnd, uint processId)
    {
        if (ProcessExecutableName(processId) is not { } executable)
            return null;
        var window = new ExternalWindowSnapshot(
            hwnd, (int)processId, executable, WindowText(hwnd), WindowClassName: ClassName(hwnd));
        // The resolver sees the window without a file path, and the result is a copy with the path
        // set.
        return window with { TrustedFilePath = _filePathResolver.Resolve(window) };
    }
}
