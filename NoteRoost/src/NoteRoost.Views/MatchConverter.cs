using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NoteRoost.Views;

/// <summary>
/// True when the bound value matches the converter parameter (compared by text, so an enum value matches its
/// name), or, with no parameter, when the bound value is <c>true</c>. <see cref="Invert"/> negates the answer;
/// <see cref="ToVisibility"/> gives Visible/Collapsed instead of a bool. One-way only.
/// </summary>
public sealed class MatchConverter : IValueConverter
{
    public bool Invert { get; set; }

    public bool ToVisibility { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The comparison is ordinal on ToString, so the parameter "Dark" matches an enum value
        // Dark but not "dark".
        var match = parameter is null
            ? value is true
            : string.Equals(value?.ToString(), parameter.ToString(), StringComparison.Ordinal);
        if (Invert)
            match = !match;
        return ToVisibility ? (match ? Visibility.Visible : Visibility.Collapsed) : match;
    }

    /// <summary>
    /// Binding.DoNothing leaves the source untouched if this converter is used in a two-way
    /// binding.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
