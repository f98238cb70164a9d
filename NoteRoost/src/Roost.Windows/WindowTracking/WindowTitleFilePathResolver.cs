using System.Text.RegularExpressions;

namespace Roost.Windows.WindowTracking;

/// <summary>
/// Finds a full file path in a window title ("C:\docs\plan.txt - Notepad++", "*\\server\share\a.md - Editor")
/// and vouches for it only when that file exists. The longest existing path wins.
/// </summary>
public sealed partial class WindowTitleFilePathResolver(Func<string, bool>? fileExists = null) : IExternalWindowFilePathResolver
{
    private static readonly char[] TrailingMarkers = [' ', '*', '●', '•'];

    /// <summary>
    /// The existence check can be replaced, so tests need no real files.
    /// </summary>
    private readonly Func<string, bool> _fileExists = fileExists ?? File.Exists;

    public TrustedExternalFilePath? Resolve(ExternalWindowSnapshot window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var title = window.VisibleWindowTitle ?? string.Empty;
        foreach (Match start in PathStart().Matches(title))
        {
            // A path ends at the end of the title or before a space; try the longest first.
            for (var end = title.Length; end > start.Index + 3; end--)
            {
                // Only ends at the end of the title or before a space are tried. For "C:\docs\my
                // plan.txt - Notepad", the candidates are the whole title, then "C:\docs\my
                // plan.txt -", then "C:\docs\my plan.txt". The loop bound keeps each candidate at
                // least four characters long, as in "C:\a".
                if (end < title.Length && title[end] != ' ')
                    continue;
                // Trailing unsaved markers are dropped, so "C:\a.txt *" is checked as "C:\a.txt".
                var candidate = title[start.Index..end].TrimEnd(TrailingMarkers);
                if (TryTrust(candidate) is { } trusted)
                    return trusted;
            }
        }
        return null;
    }

    private TrustedExternalFilePath? TryTrust(string candidate)
    {
        // The root comes from the match; a file name must follow the last separator.
        if (candidate.EndsWith('\\') || candidate.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            || candidate.IndexOfAny(['<', '>', '"', '|', '?']) >= 0)
            return null;
        // An existence check that throws counts as no file.
        try
        {
            return _fileExists(candidate) ? new TrustedExternalFilePath(candidate, FilePathSource.WindowTitle) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A drive-letter root ("C:\") not inside a word, or a UNC root ("\\server\share\").</summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])[A-Za-z]:\\|\\\\[^\\\s]+\\[^\\\s]+\\")]
    private static partial Regex PathStart();
}
