using Roost.Core.Models;

namespace Roost.Windows.Placement;

/// <summary>A window rectangle in device-independent pixels.</summary>
public sealed record WindowBounds(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;
}

/// <summary>Where a note window opens, and on which monitor.</summary>
public sealed record RestoredWindowPlacement(double Left, double Top, double Width, double Height, string? MonitorDeviceName);

/// <summary>A screen-anchored note's distance from its anchor corner.</summary>
public sealed record AnchorOffsets(double Horizontal, double Vertical);

/// <summary>One monitor: its device name, its whole area and its work area (without the taskbar).</summary>
public sealed record MonitorArea(string DeviceName, WindowBounds Bounds, WindowBounds WorkArea);

/// <summary>Restores note windows onto the monitors that are present.</summary>
public interface INotePlacementService
{
    /// <summary>The monitor that holds most of the bounds, or null when none does.</summary>
    string? FindMonitorDeviceName(WindowBounds bounds);

    RestoredWindowPlacement Restore(NoteWindowPlacement placement, NoteDisplaySettings displaySettings);
}

/// <summary>
/// Placement arithmetic on given monitor rectangles. A note returns to the monitor it was saved
/// on when that monitor is present, else to the monitor that holds most of it, else to the
/// nearest one; it is then moved (and if need be shrunk) to lie fully in that work area. A
/// screen-anchored note sits at its anchor corner of the work area, its offsets inside.
/// </summary>
public static class NotePlacementCalculator
{
    public const double MinimumWidth = 120;
    public const double MinimumHeight = 60;

    public static RestoredWindowPlacement Restore(
        NoteWindowPlacement placement,
        NoteDisplaySettings displaySettings,
        IReadOnlyList<MonitorArea> monitors)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(displaySettings);
        var saved = new WindowBounds(
            placement.Left,
            placement.Top,
            Math.Max(MinimumWidth, placement.Width),
            Math.Max(MinimumHeight, placement.Height));
        if (monitors.Count == 0)
            return new RestoredWindowPlacement(saved.Left, saved.Top, saved.Width, saved.Height, placement.MonitorDeviceName);

        var monitor = monitors.FirstOrDefault(item =>
                string.Equals(item.DeviceName, placement.MonitorDeviceName, StringComparison.OrdinalIgnoreCase))
            ?? MostOverlapping(saved, monitors)
            ?? monitors.MinBy(item => Distance(Center(saved), item.WorkArea))!;
        var work = monitor.WorkArea;
        var width = Math.Min(saved.Width, work.Width);
        var height = Math.Min(saved.Height, work.Height);
        var (left, top) = displaySettings.ScreenAnchor switch
        {
            ScreenAnchor.TopLeft => (work.Left + displaySettings.HorizontalAnchorOffset, work.Top + displaySettings.VerticalAnchorOffset),
            ScreenAnchor.TopRight => (work.Right - width - displaySettings.HorizontalAnchorOffset, work.Top + displaySettings.VerticalAnchorOffset),
            ScreenAnchor.BottomLeft => (work.Left + displaySettings.HorizontalAnchorOffset, work.Bottom - height - displaySettings.VerticalAnchorOffset),
            ScreenAnchor.BottomRight => (work.Right - width - displaySettings.HorizontalAnchorOffset, work.Bottom - height - displaySettings.VerticalAnchorOffset),
            _ => (saved.Left, saved.Top),
        };
        return new RestoredWindowPlacement(
            Math.Clamp(left, work.Left, work.Right - width),
            Math.Clamp(top, work.Top, work.Bottom - height),
            width,
            height,
            monitor.DeviceName);
    }

    public static string? FindMonitorDeviceName(WindowBounds bounds, IReadOnlyList<MonitorArea> monitors) =>
        MostOverlapping(bounds, monitors)?.DeviceName;

    private static MonitorArea? MostOverlapping(WindowBounds bounds, IReadOnlyList<MonitorArea> monitors) =>
        monitors
            .Select(monitor => (Monitor: monitor, Area: Overlap(bounds, monitor.Bounds)))
            .Where(item => item.Area > 0)
            .OrderByDescending(item => item.Area)
            .Select(item => item.Monitor)
            .FirstOrDefault();

    private static double Overlap(WindowBounds a, WindowBounds b) =>
        Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left))
        * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

    private static (double X, double Y) Center(WindowBounds bounds) => (bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

    private static double Distance((double X, double Y) point, WindowBounds area)
    {
        var dx = Math.Max(0, Math.Max(area.Left - point.X, point.X - area.Right));
        var dy = Math.Max(0, Math.Max(area.Top - point.Y, point.Y - area.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
