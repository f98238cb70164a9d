using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NoteRoost.Services;

/// <summary>
/// Gives a dialog the active theme: its background and text brushes, the dark or light native title bar
/// (following later theme switches), and, when given, the button that Enter presses.
/// </summary>
public static class DialogTheme
{
    public static void Apply(Window dialog, Button? defaultButton = null)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        // With no Application the brushes are looked up once, with white and black as fallbacks,
        // and so don't follow theme switches.
        if (Application.Current is null)
        {
            dialog.Background = ThemeResources.Brush("ContentBackgroundBrush") ?? Brushes.White;
            dialog.Foreground = ThemeResources.Brush("PrimaryTextBrush") ?? Brushes.Black;
        }
        else
        {
            // Resource references make the brushes update when the theme dictionaries change.
            dialog.SetResourceReference(Control.BackgroundProperty, "ContentBackgroundBrush");
            dialog.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        }
        if (defaultButton is not null)
            defaultButton.IsDefault = true;
        NativeWindowTheme.Apply(dialog);
    }
}
