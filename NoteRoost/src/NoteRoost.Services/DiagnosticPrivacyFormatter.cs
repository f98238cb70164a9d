using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NoteRoost.Services;

/// <summary>
/// Formats exceptions and window titles for the local diagnostic log without their user content: exception
/// messages (which may hold paths or note text) and titles are left out, titles kept only as length and hash.
/// </summary>
public static class DiagnosticPrivacyFormatter
{
    /// <summary>Type, HResult and stack of the exception and its inner exceptions, without messages.</summary>
    public static string DescribeException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var text = new StringBuilder();
        // Follows InnerException only. For an AggregateException that is just its first inner
        // exception.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (text.Length > 0)
            {
                text.AppendLine().Append("---> ");
            }

            text.Append(current.GetType().FullName)
                .Append(" (HResult 0x").Append(current.HResult.ToString("X8", CultureInfo.InvariantCulture)).Append(')');
            // An exception that was never thrown has no stack, so only its type line is written.
            if (current.StackTrace is { } stack)
            {
                text.AppendLine().Append(stack);
            }
        }

        return text.ToString();
    }

    /// <summary>"len=N hash=XXXXXXXX" for a title, "(none)" for an empty one.</summary>
    public static string DescribeWindowTitle(string? title)
    {
        // Both null and "" give "(none)". A whitespace-only title is hashed.
        if (string.IsNullOrEmpty(title))
        {
            return "(none)";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(title));
        // The first 4 bytes of SHA-256 give 8 hex characters. len is the UTF-16 character count.
        return $"len={title.Length} hash={Convert.ToHexString(hash, 0, 4)}";
    }
}
