namespace Roost.Windows.WindowTracking;

public enum ForegroundCaptureKind
{
    /// <summary>No foreground window, or it could not be read.</summary>
    None = 0,
    /// <summary>Another program's window is in the foreground.</summary>
    ExternalObserved = 1,
    /// <summary>One of NoteRoost's own windows is in the foreground.</summary>
    NoteRoostForeground = 2
}

/// <summary>What was in the foreground; <see cref="Window"/> is set for external windows.</summary>
public sealed record ForegroundCapture(ForegroundCaptureKind Kind, ExternalWindowSnapshot? Window = null);

/// <summary>Reads the foreground window and lists the other programs' windows.</summary>
public interface IExternalWindowCaptureService
{
    ForegroundCapture CaptureForegroundWindow();

    /// <summary>Visible, suitable top-level windows of other programs, topmost first.</summary>
    IReadOnlyList<ExternalWindowSnapshot> ListExternalWindows();

    /// <summary>True while the captured window still exists and belongs to the same process.</summary>
    bool IsWindowValid(ExternalWindowSnapshot window);
}

public sealed class ExternalForegroundChangedEventArgs(ExternalWindowSnapshot window) : EventArgs
{
    public ExternalWindowSnapshot Window { get; } = window;
}

/// <summary>Raises an event when another program's window becomes the current work.</summary>
public interface IForegroundWindowTracker : IDisposable
{
    event EventHandler<ExternalForegroundChangedEventArgs>? ExternalForegroundChanged;

    void Start();
}

public enum ForegroundSignalSource
{
    /// <summary>The first reading when tracking starts.</summary>
    Start = 0,
    /// <summary>The system reported a new foreground window.</summary>
    ForegroundEvent = 1,
    /// <summary>The foreground window's title changed (another document or tab).</summary>
    TitleChange = 2
}

public enum ForegroundSignalDisposition
{
    /// <summary>A new suitable external target: the change event was raised.</summary>
    Transition = 0,
    /// <summary>The same target as before.</summary>
    Unchanged = 1,
    /// <summary>NoteRoost itself is in the foreground; the last external target stays current.</summary>
    NoteRoostForeground = 2,
    /// <summary>No window, or one that cannot own notes (a shell surface, an untitled window).</summary>
    Ignored = 3
}

/// <summary>Every foreground reading with its verdict, for the diagnostic log.</summary>
public sealed class ForegroundSignalObservedEventArgs(
    ForegroundSignalSource source,
    ForegroundCaptureKind captureKind,
    ForegroundSignalDisposition disposition,
    ExternalWindowSnapshot? capturedWindow,
    ExternalWindowSnapshot? baselineBefore,
    ExternalWindowSnapshot? baselineAfter,
    string reason) : EventArgs
{
    public ForegroundSignalSource Source { get; } = source;
    public ForegroundCaptureKind CaptureKind { get; } = captureKind;
    public ForegroundSignalDisposition Disposition { get; } = disposition;
    public ExternalWindowSnapshot? CapturedWindow { get; } = capturedWindow;
    /// <summary>The current external target before this reading.</summary>
    public ExternalWindowSnapshot? BaselineBefore { get; } = baselineBefore;
    /// <summary>The current external target after this reading.</summary>
    public ExternalWindowSnapshot? BaselineAfter { get; } = baselineAfter;
    /// <summary>
    /// This is derived from Disposition, so every Transition reading reports the change event as
    /// raised.
    /// </summary>
    public bool TransitionEventRaised => Disposition == ForegroundSignalDisposition.Transition;
    public string Reason { get; } = reason;
}

public interface IForegroundTrackingDiagnostics
{
    event EventHandler<ForegroundSignalObservedEventArgs>? ForegroundSignalObserved;
}

/// <summary>
/// Decides what one foreground reading means: a suitable external window that differs from the
/// current target (handle, process, normalized title or file) is a transition; NoteRoost's own
/// windows, shell surfaces and untitled windows leave the current target as it is.
/// </summary>
public static class ForegroundTransitionPolicy
{
    public static ForegroundSignalObservedEventArgs Evaluate(
        ExternalWindowSnapshot? baseline,
        ForegroundCapture capture,
        ForegroundSignalSource source)
    {
        ArgumentNullException.ThrowIfNull(capture);
        var window = capture.Window;
        // Arm order matters. The suitability arm comes before SameTarget, and a null window is
        // never suitable, so the window is non-null in the later arms.
        var (disposition, reason) = capture.Kind switch
        {
            ForegroundCaptureKind.NoteRoostForeground =>
                (ForegroundSignalDisposition.NoteRoostForeground, "NoteRoost is in the foreground."),
            ForegroundCaptureKind.ExternalObserved when !ExternalWindowSuitability.IsSuitableExternalWindow(window) =>
                (ForegroundSignalDisposition.Ignored, "The window cannot own notes."),
            ForegroundCaptureKind.ExternalObserved when SameTarget(baseline, window!) =>
                (ForegroundSignalDisposition.Unchanged, "The current target is unchanged."),
            ForegroundCaptureKind.ExternalObserved =>
                (ForegroundSignalDisposition.Transition, "Another window became the current work."),
            _ => (ForegroundSignalDisposition.Ignored, "No foreground window could be read."),
        };
        // Only a transition moves the baseline. NoteRoost in front, ignored windows and failed
        // reads all keep the last external target, so going to NoteRoost and back to the same
        // window reads as Unchanged.
        var after = disposition == ForegroundSignalDisposition.Transition ? window : baseline;
        return new ForegroundSignalObservedEventArgs(source, capture.Kind, disposition, window, baseline, after, reason);
    }

    /// <summary>
    /// A null baseline is never the same target, so the first suitable reading is always a
    /// transition. Titles compare after normalization, so adding or removing an unsaved marker is
    /// no change. File paths compare case-insensitively.
    /// </summary>
    private static bool SameTarget(ExternalWindowSnapshot? left, ExternalWindowSnapshot right) =>
        left is not null
        && left.NativeHandle == right.NativeHandle
        && left.ProcessId == right.ProcessId
        && string.Equals(left.NormalizedWindowTitle, right.NormalizedWindowTitle, StringComparison.Ordinal)
        && string.Equals(left.ResolvedFilePath, right.ResolvedFilePath, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Where a destination in the attach picker comes from.</summary>
public enum AttachmentDestinationSource
{
    OpenWork = 0,
    SavedContext = 1,
    General = 2
}

/// <summary>What the attach picker is choosing a destination for.</summary>
public enum AttachmentDestinationPurpose
{
    CreateNote = 0,
    MoveNote = 1
}
