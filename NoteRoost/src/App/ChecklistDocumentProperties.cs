/*
 * Declares two boolean attached properties, IsChecklist and IsChecked, that any DependencyObject
 * can carry, read and written through static Get/Set wrappers around GetValue and SetValue; both
 * default to false.
 */
using System.Windows;

namespace NoteRoost.Services;

public static class ChecklistDocumentProperties
{
    public static readonly DependencyProperty IsChecklistProperty = DependencyProperty.RegisterAttached(
        "IsChecklist",
        typeof(bool),
        typeof(ChecklistDocumentProperties),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Stored independently of IsChecklist, so nothing here stops an element from being checked
    /// while its IsChecklist is false.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.RegisterAttached(
        "IsChecked",
        typeof(bool),
        typeof(ChecklistDocumentProperties),
        new FrameworkPropertyMetadata(false));

    public static bool GetIsChecklist(DependencyObject value) => (bool)value.GetValue(IsChecklistProperty);

    public static void SetIsChecklist(DependencyObject value, bool state) => value.SetValue(IsChecklistProperty, state);

    public static bool GetIsChecked(DependencyObject value) => (bool)value.GetValue(IsCheckedProperty);

    public static void SetIsChecked(DependencyObject value, bool state) => value.SetValue(IsCheckedProperty, state);
}
