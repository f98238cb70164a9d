/*
 * Opens a URL with the system's default handler through the shell, ignoring blank input and
 * swallowing any launch error, so callers get no failure signal.
 */
using System.Diagnostics;

namespace NoteRoost.Services;

public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}
