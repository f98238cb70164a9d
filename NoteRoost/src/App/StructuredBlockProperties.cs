/*
 * Declares two attached properties, read and written through static Get/Set wrappers:
 * OriginalBlockJson, a nullable string with no change callback, and AutomaticForeground, a boolean
 * flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace NoteRoost.Services;

public static class StructuredBlockProperties
{
    public static readonly DependencyProperty OriginalBlockJsonProperty =
        DependencyProperty.RegisterAttached("OriginalBlockJson", typeof(string), typeof(StructuredBlockProperties), new FrameworkPropertyMetadata((PropertyChangedCallback?)null));

    /// <summary>
    /// Because of the Inherits option, setting this to true on a container makes descendants
    /// without their own local value read true as well; otherwise it reads false.
    /// </summary>
    public static readonly DependencyProperty AutomaticForegroundProperty =
        DependencyProperty.RegisterAttached(
            "AutomaticForeground",
            typeof(bool),
            typeof(StructuredBlockProperties),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static string? GetOriginalBlockJson(DependencyObject value) => (string?)value.GetValue(OriginalBlockJsonProperty);
    public static void SetOriginalBlockJson(DependencyObject value, string? json) => value.SetValue(OriginalBlockJsonProperty, json);
    public static bool GetAutomaticForeground(DependencyObject value) => (bool)value.GetValue(AutomaticForegroundProperty);
    public static void SetAutomaticForeground(DependencyObject value, bool state) => value.SetValue(AutomaticForegroundProperty, state);
}
