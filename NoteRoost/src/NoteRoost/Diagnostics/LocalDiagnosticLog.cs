/*
 * Appends timestamped diagnostic lines to noteroost.log in the given data directory, in UTC
 * round-trip format, adding a formatted exception description when one is passed. Write swallows
 * every failure, so logging never throws to its callers.
 */
using System.Globalization;

namespace NoteRoost.Services;

public sealed class LocalDiagnosticLog
{
    private readonly string _path;
    private readonly object _sync = new();

    public LocalDiagnosticLog(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _path = System.IO.Path.Combine(dataDirectory, "noteroost.log");
    }

    public string Path => _path;

    public void Write(string message, Exception? exception = null)
    {
        try
        {
            var text = $"{DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)} {message}";
            if (exception is not null)
            {
                text += Environment.NewLine + DiagnosticPrivacyFormatter.DescribeException(exception);
            }

            // The lock serializes appends from this instance so concurrent entries do not
            // interleave in the file.
            lock (_sync)
            {
                File.AppendAllText(_path, text + Environment.NewLine);
            }
        }
        catch
        {
            // Diagnostics must never become a second failure path.
        }
    }
}
