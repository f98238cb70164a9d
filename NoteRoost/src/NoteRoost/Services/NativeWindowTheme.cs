/*
 * Keeps each window's native title bar matching the app's dark or light theme through DWM. Apply
 * registers a window once in a weak table and hooks theme changes, SourceInitialized for when the
 * handle appears, and Closed to unhook everything. A repeat call only reapplies the current theme.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NoteRoost.Services;

/// <summary>
/// Applies the process-wide app theme to native window chrome.
/// </summary>
internal static class NativeWindowTheme
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int value,
        int size);

    /// <summary>
    /// Values passed to DwmSetWindowAttribute; the second is tried only when the first call reports
    /// failure.
    /// </summary>
    private const int DarkModeAttribute = 20;
    private const int LegacyDarkModeAttribute = 19;

    /// <summary>
    /// The weak table does not keep windows alive, while the stored delegates stay reachable for as
    /// long as their window is.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Registration> Registrations = new();

    public static void Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (Registrations.TryGetValue(window, out _))
        {
            ApplyCurrent(window);
            return;
        }

        // The update is queued on the window's dispatcher rather than run inside the raising call.
        EventHandler themeChanged = (_, _) => window.Dispatcher.BeginInvoke(
            new Action(() => ApplyCurrent(window)));
        // Before the handle exists, ApplyCurrent does nothing, so this applies the theme once the
        // native window is created.
        EventHandler sourceInitialized = (_, _) => ApplyCurrent(window);
        EventHandler? closed = null;
        // Declared as null first so the lambda can refer to itself and unsubscribe.
        closed = (_, _) =>
        {
            ThemeResources.ThemeChanged -= themeChanged;
            window.SourceInitialized -= sourceInitialized;
            window.Closed -= closed;
            Registrations.Remove(window);
        };

        Registrations.Add(window, new Registration
        {
            ThemeChanged = themeChanged,
            SourceInitialized = sourceInitialized,
            Closed = closed
        });

        ThemeResources.ThemeChanged += themeChanged;
        window.SourceInitialized += sourceInitialized;
        window.Closed += closed;
        ApplyCurrent(window);
    }

    private static void ApplyCurrent(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            var value = ThemeResources.ActiveIsDark ? 1 : 0;
            // A nonzero HRESULT triggers the retry with the legacy attribute.
            if (DwmSetWindowAttribute(hwnd, DarkModeAttribute, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, LegacyDarkModeAttribute, ref value, sizeof(int));
        }
        catch
        {
            // Unsupported Windows versions simply keep the native default title bar.
        }
    }

    private sealed class Registration
    {
        public required EventHandler ThemeChanged { get; init; }
        public required EventHandler SourceInitialized { get; init; }
        public required EventHandler Closed { get; init; }
    }
}
