/*
 * Tests the Windows-side services. It covers reading a file path from an editor's window title,
 * gathering file evidence from disk, and deciding which foreground changes count as a new target.
 * It also covers finding a moved or renamed file again by its native id, resolving a process
 * instance, and restoring note windows onto monitors. Window builds snapshots that differ only in
 * executable, title and class. ContentIdAcquisition wraps the real acquisition service so each
 * test file carries a native id the test controls, and that id follows the file through moves.
 */
using NoteRoost.Services;
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Roost.Windows.FileIdentity;
using Roost.Windows.Placement;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Tests;

public sealed class WindowsSideTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, which Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("roost-windows-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The handle and process values are fixed, so snapshots compare equal when executable, title
    /// and class match.
    /// </summary>
    private static ExternalWindowSnapshot Window(string exe, string title, string? windowClass = null) =>
        new(0x1234, 4321, exe, title, WindowClassName: windowClass);

    [Fact]
    public void EditorWindowYieldsFileObservationAndCandidate_UnsuitableWindowsAreRefused()
    {
        // Capture: the composite asks each resolver; the title names an existing file.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { @"C:\docs\plan.txt" };
        // The first resolver rejects every path, so resolution falls through to the second, which
        // accepts only the path in existing.
        var resolver = new CompositeFilePathResolver(
            new WindowTitleFilePathResolver(_ => false), new WindowTitleFilePathResolver(existing.Contains));
        // The title has a leading asterisk and a " - Notepad++" suffix; the path C:\docs\plan.txt
        // is taken from between them.
        var raw = Window("notepad++.exe", "*C:\\docs\\plan.txt - Notepad++");
        var window = raw with { TrustedFilePath = resolver.Resolve(raw) };
        Assert.Equal((@"C:\docs\plan.txt", FilePathSource.WindowTitle), (window.ResolvedFilePath, window.FilePathSource));
        // The candidate keeps the raw title as its second value; its third value drops the leading
        // asterisk.
        Assert.Equal(new("notepad++.exe", "*C:\\docs\\plan.txt - Notepad++", @"C:\docs\plan.txt - Notepad++"), window.ToCandidate());

        // The coordinator acquires evidence for the trusted path.
        var path = Path.Combine(_root, "plan.txt");
        File.WriteAllText(path, "plan");
        var acquisition = new WindowsFileIdentityAcquisitionService();
        // Points the trusted path at a real temporary file so evidence can be read from disk.
        var observed = window with { TrustedFilePath = new TrustedExternalFilePath(path, FilePathSource.WindowTitle) };
        var observation = acquisition.Acquire(observed.ResolvedFilePath!)!;
        Assert.Equal(FileExistenceState.Exists, observation.Acquisition.Existence.Value);
        // Size 4 is the byte count of "plan" as written by File.WriteAllText in UTF-8.
        Assert.Equal(4L, observation.Recognition.Size.Value);
        // A path that does not exist still yields a snapshot, marked Missing, not null.
        Assert.Equal(FileExistenceState.Missing, acquisition.Acquire(Path.Combine(_root, "gone.txt"))!.Acquisition.Existence.Value);

        // Foreground: a new editor window is a transition; NoteRoost and shell surfaces keep the target.
        var start = ForegroundTransitionPolicy.Evaluate(null, new(ForegroundCaptureKind.ExternalObserved, window), ForegroundSignalSource.Start);
        Assert.True(start.TransitionEventRaised);
        // The same window whose title only lost the leading asterisk is Unchanged, not a new
        // target.
        var same = ForegroundTransitionPolicy.Evaluate(window, new(ForegroundCaptureKind.ExternalObserved, window with { VisibleWindowTitle = "C:\\docs\\plan.txt - Notepad++" }), ForegroundSignalSource.TitleChange);
        Assert.Equal(ForegroundSignalDisposition.Unchanged, same.Disposition);
        // When NoteRoost itself comes to the foreground, the previous external window stays the
        // baseline.
        var own = ForegroundTransitionPolicy.Evaluate(window, new(ForegroundCaptureKind.NoteRoostForeground), ForegroundSignalSource.ForegroundEvent);
        Assert.Equal((ForegroundSignalDisposition.NoteRoostForeground, window), (own.Disposition, own.BaselineAfter));
        // Each of these must be Ignored with the baseline kept: NoteRoost's own process, Program
        // Manager, the Shell_TrayWnd class, SearchHost, and a whitespace-only title.
        foreach (var unsuitable in new[]
                 {
                     Window("NoteRoost.exe", "Home"), Window("explorer.exe", "Program Manager"),
                     Window("explorer.exe", "Taskbar", "Shell_TrayWnd"), Window("SearchHost.exe", "Search"), Window("code.exe", "  "),
                 })
        {
            var signal = ForegroundTransitionPolicy.Evaluate(window, new(ForegroundCaptureKind.ExternalObserved, unsuitable), ForegroundSignalSource.ForegroundEvent);
            Assert.Equal((ForegroundSignalDisposition.Ignored, window), (signal.Disposition, signal.BaselineAfter));
        }
        // explorer.exe with no class and an ordinary title is suitable, so explorer is not refused
        // outright.
        Assert.True(ExternalWindowSuitability.IsSuitableExternalWindow("explorer.exe", null, "Documents"));
    }

    [Fact]
    public void MovedOrRenamedFileIsFoundByItsIdAndAMissingOneIsGone_AProcessInstanceIsStable()
    {
        var acquisition = new ContentIdAcquisition();
        var oldPath = Path.Combine(_root, "project", "drafts", "plan.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(oldPath)!);
        // ContentIdAcquisition turns this content into native id 7; other.txt gets 8, so it cannot
        // match.
        File.WriteAllText(oldPath, "7");
        File.WriteAllText(Path.Combine(_root, "project", "drafts", "other.txt"), "8");
        var stored = acquisition.Acquire(oldPath)!;
        var recovery = new WindowsFileContinuityRecovery(acquisition);

        // Renamed inside a renamed sibling folder.
        Directory.CreateDirectory(Path.Combine(_root, "project", "final"));
        var newPath = Path.Combine(_root, "project", "final", "plan-v2.txt");
        File.Move(oldPath, newPath);
        // Deleting drafts leaves the file only under final with a new name, so recovery has to
        // look beyond the old folder.
        Directory.Delete(Path.Combine(_root, "project", "drafts"), recursive: true);
        var found = recovery.TryRecover(stored);
        // The recovered snapshot is the file at the new path that still carries id 7.
        Assert.Equal(newPath, found?.Identity.NormalizedPath.Value);
        Assert.Equal(FileIdentityPolicyClassification.MoveOrRenameConfirmed, FileIdentityPolicyEvaluator.Evaluate(stored, found).Classification);

        File.Delete(newPath);
        // After the delete no file carries the id, and recovery returns null.
        Assert.Null(recovery.TryRecover(stored));

        // Liveness: the same process resolves to the same instance, so its temporary entries live on.
        var probe = new WindowsTargetLivenessProbe();
        // Resolving the current process twice gives equal instances.
        Assert.Equal(probe.ResolveProcessInstance(Environment.ProcessId), probe.ResolveProcessInstance(Environment.ProcessId));
    }

    [Fact]
    public void PlacementRestoresOntoItsMonitorOrFullyOntoTheNearestWorkArea()
    {
        // The primary work area is 40 pixels shorter than its bounds; the right monitor spans x
        // from 1920 to 3200.
        MonitorArea primary = new(@"\\.\DISPLAY1", new(0, 0, 1920, 1080), new(0, 0, 1920, 1040));
        MonitorArea right = new(@"\\.\DISPLAY2", new(1920, 0, 1280, 1024), new(1920, 0, 1280, 1024));
        var placement = new NoteWindowPlacement { Left = 2000, Top = 100, Width = 300, Height = 200, MonitorDeviceName = right.DeviceName };
        var display = new NoteDisplaySettings();

        // The saved rectangle, x 2000 to 2300, lies inside the right monitor, so it is returned
        // unchanged.
        Assert.Equal(new RestoredWindowPlacement(2000, 100, 300, 200, right.DeviceName),
            NotePlacementCalculator.Restore(placement, display, [primary, right]));
        // With only the primary present, the window is moved so its right edge meets 1920: 1920 -
        // 300 = 1620.
        Assert.Equal(new RestoredWindowPlacement(1620, 100, 300, 200, primary.DeviceName),
            NotePlacementCalculator.Restore(placement, display, [primary]));

        // Off every screen and taller than the work area: shrunk and moved fully inside.
        var lost = new NoteWindowPlacement { Left = -5000, Top = 900, Width = 400, Height = 2000, MonitorDeviceName = @"\\.\DISPLAY9" };
        // The height of 2000 is cut to the 1040 work-area height and the position is clamped to
        // 0,0, so the window lies fully on the primary.
        Assert.Equal(new RestoredWindowPlacement(0, 0, 400, 1040, primary.DeviceName),
            NotePlacementCalculator.Restore(lost, display, [primary, right]));

        // Anchored notes keep their corner and offsets on the saved monitor.
        var anchored = new NoteDisplaySettings { ScreenAnchor = ScreenAnchor.BottomRight, HorizontalAnchorOffset = 16, VerticalAnchorOffset = 24 };
        // The BottomRight anchor on the right monitor gives x = 3200 - 300 - 16 = 2884 and y =
        // 1024 - 200 - 24 = 800.
        Assert.Equal(new RestoredWindowPlacement(3200 - 300 - 16, 1024 - 200 - 24, 300, 200, right.DeviceName),
            NotePlacementCalculator.Restore(placement, anchored, [primary, right]));

        // Spanning x 1800 to 2100, the rectangle covers 120 pixels of the primary and 180 of the
        // right monitor; the right monitor's name is returned.
        Assert.Equal(right.DeviceName, NotePlacementCalculator.FindMonitorDeviceName(new(1800, 0, 300, 200), [primary, right]));
        // A rectangle that touches neither monitor yields null.
        Assert.Null(NotePlacementCalculator.FindMonitorDeviceName(new(-900, -900, 100, 100), [primary, right]));
    }

    /// <summary>Real evidence plus a native id read from the file's content, which moves with the file like an NTFS id.</summary>
    private sealed class ContentIdAcquisition : IFileIdentityAcquisitionService
    {
        /// <summary>
        /// The real service supplies existence, size and the other evidence.
        /// </summary>
        private readonly WindowsFileIdentityAcquisitionService _inner = new();

        public FileIdentitySnapshot? Acquire(string path)
        {
            var evidence = _inner.Acquire(path);
            // Null results and missing files pass through unchanged, so recovery sees a deleted
            // file as gone.
            if (evidence is null || !File.Exists(path))
                return evidence;
            // The file content is parsed as the id's second value, with 7 as its first.
            var id = new NativeFileId(7, ulong.Parse(File.ReadAllText(path)));
            // Only the native id is replaced; the rest of the real evidence is kept.
            return evidence with { Identity = evidence.Identity with { NativeFileId = FileEvidence<NativeFileId>.Present(id) } };
        }
    }
}
