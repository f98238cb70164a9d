/*
 * Holds the light and dark palettes and switches between them at run time. Apply chooses dark or
 * light, reading the Windows app mode from the registry for any theme other than Dark or Light. It
 * rebuilds the frozen brush set in _active and writes the chosen palette into the application
 * resources. ThemeChanged is raised only when the choice differs from ActiveIsDark. Brush prefers
 * whatever the application resources hold and falls back to _active, so it also works when no
 * Application is running.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Roost.Core.Models;
using MediaBrush = System.Windows.Media.Brush;

namespace NoteRoost.Services;

/// <summary>
/// The app's light and dark palettes. <see cref="Apply"/> picks one (System follows the Windows app mode),
/// writes its brushes into the application resources, so DynamicResource users follow, and raises
/// <see cref="ThemeChanged"/>; <see cref="Brush"/> reads the active brush for code that paints directly.
/// </summary>
public static class ThemeResources
{
    /// <summary>
    /// Per-user key whose AppsUseLightTheme value SystemUsesDarkApps reads.
    /// </summary>
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Both palettes hold the same keys. Apply writes only the chosen palette's keys, so a key
    /// present in just one palette would keep the other theme's value in the resources.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Color> Light = new Dictionary<string, Color>
    {
        ["ShellBackgroundBrush"] = Color.FromRgb(0xF3, 0xF1, 0xEE),
        ["PaneBackgroundBrush"] = Color.FromRgb(0xF8, 0xF7, 0xF5),
        ["ContentBackgroundBrush"] = Colors.White,
        ["CardBackgroundBrush"] = Colors.White,
        ["PrimaryTextBrush"] = Color.FromRgb(0x1F, 0x1F, 0x1F),
        ["SecondaryTextBrush"] = Color.FromRgb(0x48, 0x48, 0x48),
        ["MutedTextBrush"] = Color.FromRgb(0x60, 0x60, 0x60),
        ["ShellPaneDividerBrush"] = Color.FromRgb(0xBE, 0xBE, 0xBE),
        ["DocumentText"] = Color.FromRgb(0x1F, 0x1F, 0x1F),
        ["DocumentCodeBackground"] = Color.FromRgb(0xF3, 0xF5, 0xF6),
        ["DocumentTableBorder"] = Color.FromRgb(0xBE, 0xBE, 0xBE),
        ["DocumentHeaderBackground"] = Color.FromRgb(0xEE, 0xF0, 0xF2),
        ["WarmSurfaceBrush"] = Color.FromRgb(0xFA, 0xF8, 0xF5),
        ["WarmSurfaceRaisedBrush"] = Colors.White,
        ["WarmSurfaceHoverBrush"] = Color.FromRgb(0xEF, 0xEB, 0xE6),
        ["WarmHairlineBrush"] = Color.FromRgb(0xE2, 0xDD, 0xD6),
        ["WarmTextSecondaryColor"] = Color.FromRgb(0x6B, 0x65, 0x5E),
    };

    private static readonly IReadOnlyDictionary<string, Color> Dark = new Dictionary<string, Color>
    {
        ["ShellBackgroundBrush"] = Color.FromRgb(0x1E, 0x1E, 0x1E),
        ["PaneBackgroundBrush"] = Color.FromRgb(0x25, 0x25, 0x26),
        ["ContentBackgroundBrush"] = Color.FromRgb(0x2B, 0x2B, 0x2B),
        ["CardBackgroundBrush"] = Color.FromRgb(0x30, 0x30, 0x30),
        ["PrimaryTextBrush"] = Color.FromRgb(0xEC, 0xEC, 0xEC),
        ["SecondaryTextBrush"] = Color.FromRgb(0xC4, 0xC4, 0xC4),
        ["MutedTextBrush"] = Color.FromRgb(0x9A, 0x9A, 0x9A),
        ["ShellPaneDividerBrush"] = Color.FromRgb(0x44, 0x44, 0x44),
        ["DocumentText"] = Color.FromRgb(0xEC, 0xEC, 0xEC),
        ["DocumentCodeBackground"] = Color.FromRgb(0x33, 0x36, 0x3A),
        ["DocumentTableBorder"] = Color.FromRgb(0x55, 0x55, 0x55),
        ["DocumentHeaderBackground"] = Color.FromRgb(0x38, 0x3B, 0x40),
        ["WarmSurfaceBrush"] = Color.FromRgb(0x26, 0x24, 0x22),
        ["WarmSurfaceRaisedBrush"] = Color.FromRgb(0x30, 0x2D, 0x2A),
        ["WarmSurfaceHoverBrush"] = Color.FromRgb(0x3A, 0x36, 0x32),
        ["WarmHairlineBrush"] = Color.FromRgb(0x48, 0x44, 0x3F),
        ["WarmTextSecondaryColor"] = Color.FromRgb(0xB5, 0xAE, 0xA6),
    };

    /// <summary>
    /// Starts as the light set to match ActiveIsDark's default of false. It also backs Brush for
    /// keys whose resource isn't a brush: Brush("WarmTextSecondaryColor") finds a Color resource,
    /// the cast yields null, and the brush comes from here.
    /// </summary>
    private static Dictionary<string, MediaBrush> _active = Freeze(Light);

    /// <summary>Raised after <see cref="Apply"/> switched the palette.</summary>
    public static event EventHandler? ThemeChanged;

    /// <summary>True while the dark palette is active.</summary>
    public static bool ActiveIsDark { get; private set; }

    /// <summary>Activates the palette of <paramref name="theme"/>; System follows the Windows app mode.</summary>
    public static void Apply(WorkspaceTheme theme)
    {
        var dark = theme switch
        {
            WorkspaceTheme.Dark => true,
            WorkspaceTheme.Light => false,
            _ => SystemUsesDarkApps(),
        };
        // Computed before ActiveIsDark changes. Resources are rewritten on every call, but a first
        // Apply(Light) at start sets them without raising ThemeChanged.
        var changed = dark != ActiveIsDark;
        ActiveIsDark = dark;
        _active = Freeze(dark ? Dark : Light);
        var resources = Application.Current?.Resources;
        if (resources is not null)
        {
            foreach (var (key, color) in dark ? Dark : Light)
                resources[key] = key.EndsWith("Color", StringComparison.Ordinal) ? color : _active[key];
        }

        if (changed)
            ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The active brush for <paramref name="key"/>: the application resource when set, else the palette's.</summary>
    public static MediaBrush? Brush(string key)
        => Application.Current?.TryFindResource(key) as MediaBrush
            ?? (_active.TryGetValue(key, out var brush) ? brush : null);

    private static bool SystemUsesDarkApps()
    {
        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // A value of 0 means apps use dark mode; a missing key, a missing value or a value
            // that isn't an int counts as light.
            return personalize?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable key falls back to the light palette instead of making Apply fail.
            return false;
        }
    }

    private static Dictionary<string, MediaBrush> Freeze(IReadOnlyDictionary<string, Color> palette)
        => palette.ToDictionary(pair => pair.Key, pair =>
        {
            MediaBrush brush = new SolidColorBrush(pair.Value);
            // Frozen brushes are immutable and usable from any thread; each Apply builds new ones
            // instead of changing brushes already handed out.
            brush.Freeze();
            return brush;
        });
}
