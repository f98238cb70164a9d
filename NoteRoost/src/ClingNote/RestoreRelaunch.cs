/*
 * Builds a start descriptor for running the given executable again and launches it, reporting
 * failure as a false result plus an exception in the out parameter. CreateCurrentProcessStartInfo
 * returns null for a blank or nonexistent path, and TryStartCurrentProcess turns that null, a null
 * from Process.Start and three caught exception types into failures.
 */
using System.Diagnostics;
using System.IO;

namespace NoteRoost.Services;

internal static class RestoreRelaunch
{
    internal static ProcessStartInfo CreateCurrentProcessStartInfo(string processPath, string baseDirectory)
    {
        // GetFullPath resolves a relative path against the current working directory before the
        // existence check.
        var executablePath = string.IsNullOrWhiteSpace(processPath)
            ? null
            : Path.GetFullPath(processPath);
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return null;
        }

        // If baseDirectory does not exist, the working directory falls back to the executable's
        // own folder.
        return new ProcessStartInfo(executablePath)
        {
            WorkingDirectory = Directory.Exists(baseDirectory)
                ? baseDirectory
                : Path.GetDirectoryName(executablePath),
            UseShellExecute = false
        };
    }

    internal static bool TryStartCurrentProcess(string processPath, string baseDirectory, out Exception error)
    {
        try
        {
            var startInfo = CreateCurrentProcessStartInfo(processPath, baseDirectory);
            if (startInfo == null)
            {
                error = new InvalidOperationException("The current ClingNote executable could not be resolved for restart.");
                return false;
            }

            // Process.Start can return null without throwing, so this case is checked separately
            // from the catch below.
            if (Process.Start(startInfo) == null)
            {
                error = new InvalidOperationException("Windows did not start the restored ClingNote process.");
                return false;
            }

            error = null;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception
            or UnauthorizedAccessException)
        {
            // Only these three exception types become a false result; any other exception, such as
            // an argument error from GetFullPath, still reaches the caller.
            error = ex;
            return false;
        }
    }
}
