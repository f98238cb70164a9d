namespace NoteRoost.Services;

/// <summary>
/// Pure functions for ClingNote's visible note titles. A title is derived
/// only from the first non-blank line of a user's own body text that is not
/// a fenced-code delimiter, then single-line sanitized and capped for display.
/// </summary>
public static class NoteTitleSanitizer
{
    /// <summary>Hard cap on a rendered fallback title, before any ellipsis.</summary>
    public const int MaxLength = 64;

    /// <summary>
    /// Derive a sanitized candidate from real body text, or
    /// <see cref="string.Empty"/> if no usable line exists (e.g. only
    /// whitespace/CRLF, or only blank lines and fence delimiters) so the caller
    /// can fall back to its own untitled display instead of saving a title.
    /// </summary>
    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Normalize both CRLF and lone CR endings before splitting on LF.
        var normalized = raw!.Replace("\r\n", "\n").Replace('\r', '\n');
        string? firstLine = null;
        foreach (var line in normalized.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                // A blank line is not a title anchor.
                continue;
            }

            // A fenced-code delimiter line (``` / ~~~) is skipped too:
            // rendering it as prose would produce a title that reads as
            // meaningless to the user. Unfenced markup (plain `#`
            // headings, `>` quotes, list bullets) IS intentionally kept.
            if (IsFenceDelimiterLine(trimmed))
            {
                continue;
            }

            firstLine = trimmed;
            break;
        }

        if (firstLine is null)
        {
            return string.Empty;
        }

        // A null separator splits on any whitespace, so tabs and runs of spaces inside the line
        // become single spaces.
        var oneLine = string.Join(' ', firstLine.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        if (oneLine.Length == 0)
        {
            return string.Empty;
        }

        if (oneLine.Length <= MaxLength)
        {
            return oneLine;
        }

        // Keep MaxLength - 1 characters so the ellipsis brings the total to at most 64; e.g. a
        // 100-character line gives 63 characters, fewer after TrimEnd, plus the ellipsis.
        return oneLine[..(MaxLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Collapses raw, possibly multi-line editor text into a single-line
    /// preview by joining its whitespace-separated words; blank text gives
    /// an empty string.
    /// </summary>
    public static string CollapseForDisplay(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Unlike Sanitize, every line is kept and the length is not capped.
        return string.Join(' ', raw!.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }

    private static bool IsFenceDelimiterLine(string line)
    {
        // Reading line[0] needs a non-empty line; Sanitize passes only trimmed, non-empty lines.
        if (line[0] != '`' && line[0] != '~')
        {
            return false;
        }

        var marker = line[0];
        var count = 0;
        while (count < line.Length && line[count] == marker)
        {
            count++;
        }

        // Only the leading run of one marker counts, so a line like ```csharp is still a fence,
        // while a mixed start like `~~ is not.
        return count >= 3;
    }
}
