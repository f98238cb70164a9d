namespace NoteRoost.Views;

public static class NoteFontSizeCycle
{
    /// <summary>
    /// The discrete font sizes offered to users. The first size is the note's initial
    /// and fresh default size; the cycle advances through this list and wraps to the start.
    /// </summary>
    public static IReadOnlyList<double> Sizes { get; } = [13, 17, 20];

    /// <summary>Returns the next size in the cycle for a possibly mixed typing value.</summary>
    public static double Next(object? currentValue)
    {
        // A mixed or non-numeric value is not a double, so the cycle restarts at the default size.
        if (currentValue is not double current)
        {
            return Sizes[0];
        }

        // The tolerance absorbs floating point drift. An unlisted size such as 15 restarts at 13,
        // and 20 wraps back to 13.
        var index = Sizes.ToList().FindIndex(size => Math.Abs(size - current) < 0.01);
        return index < 0
            ? Sizes[0]
            : Sizes[(index + 1) % Sizes.Count];
    }

    public static string Display(object? currentValue) => currentValue switch
    {
        double size when size is >= 6 and <= 96 => Math.Round(size).ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => Sizes[0].ToString(System.Globalization.CultureInfo.InvariantCulture)
    };
}
