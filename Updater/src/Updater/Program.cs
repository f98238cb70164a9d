/*
 * Parses a fixed set of command-line flag pairs and takes a named mutex so that only one updater
 * runs. It then shows a progress window whose Shown event starts the update on a thread-pool task.
 * RunUpdateAsync waits for the calling process to exit, revalidates the downloaded installer, runs
 * it silently, checks the installed product version and relaunches the app. Each outcome is
 * written as a category to update-result.json beside the updater, and the window is told to close
 * or show a failure state. Exit codes are 0 for success, 1 for a failed update, 2 for bad
 * arguments and 3 when another instance holds the mutex.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NoteRoost.Services;

namespace ClingNote.Updater;

internal static class Program
{
    internal const string SingleInstanceMutexName = "ClingNote.Updater.SingleInstance";

    [STAThread]
    private static int Main(string[] args)
    {
        // Arguments are checked before the mutex is taken, so a malformed launch exits with 2
        // without blocking a valid one.
        if (!TryParse(args, out var update)) return 2;
        using var mutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew) return 3;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var window = new UpdaterProgressWindow(update.Version);
        // Stays 1 unless RunUpdateAsync returns 0 before the message loop ends.
        var exitCode = 1;
        // Starting the work from Shown means the window handle exists, so RunOnUiThread can
        // marshal calls from the pool thread through Invoke.
        window.Shown += (_, _) => _ = Task.Run(async () =>
        {
            // exitCode is assigned before CompleteAndClose ends the message loop, so Main reads 0
            // after Application.Run returns.
            exitCode = await RunUpdateAsync(update, window).ConfigureAwait(false);
            if (exitCode == 0) window.CompleteAndClose(); else window.ShowFailure();
        });
        Application.Run(window);
        return exitCode;
    }

    private static async Task<int> RunUpdateAsync(
        UpdateRequest update,
        UpdaterProgressWindow window)
    {
        // Sits next to the updater binary, and each run overwrites it with the latest category.
        var diagnosticPath = Path.Combine(AppContext.BaseDirectory, "update-result.json");
        try
        {
            // A process id that no longer exists counts as exited, so only a process still running
            // after two minutes fails here.
            if (!await WaitForProcessExitAsync(update.ProcessId, TimeSpan.FromMinutes(2))
                    .ConfigureAwait(false))
                return WriteFailure(diagnosticPath, "shutdown-timeout");
            var versionDirectory = Path.GetDirectoryName(update.InstallerPath);
            var installRoot = versionDirectory is null
                ? null : Directory.GetParent(versionDirectory)?.FullName;
            if (installRoot is null) return WriteFailure(diagnosticPath, "invalid-installer-path");

            // Revalidate the exact downloaded file and its Authenticode identity
            // immediately before elevation. Version/hash metadata alone is not
            // sufficient to establish that the file was signed by ClingNote.
            var manifest = new SignedUpdateManifest(
                SignedUpdateManifest.CurrentSchema, ProductionUpdateConfiguration.StableChannel, update.Version, DateTimeOffset.UnixEpoch,
                new UpdateInstaller("https://updates.invalid/installer",
                    update.Sha256, update.SizeBytes), null, "local", "");
            // Only the version, hash and size come from the request. Besides a Ready state, the
            // service's resolved path must equal the passed path, ignoring case, so a different
            // file under the same root is refused.
            var readiness = new InstallerReadinessService(
                new InstallationChannelService(() => false),
                new FileVersionInstallerReader(),
                new WindowsAuthenticodeVerifier(),
                installRoot).Revalidate(manifest);
            if (readiness.State != InstallerReadinessState.Ready ||
                !string.Equals(readiness.Path, update.InstallerPath, StringComparison.OrdinalIgnoreCase))
                return WriteFailure(diagnosticPath, "installer-revalidation-failed");
            window.ShowVerified();

            // Runs the installer directly and hidden, with switches for a silent install that
            // shows no message boxes and does not restart.
            var startInfo = new ProcessStartInfo(update.InstallerPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments =
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /SP-"
            };

            // A null result becomes an exception, which the catch below reports as
            // unexpected-failure.
            using var installer = Process.Start(startInfo) ??
                throw new InvalidOperationException("The installer process could not start.");
            if (!await WaitForExitAsync(installer, TimeSpan.FromMinutes(5)).ConfigureAwait(false))
            {
                // Kill errors are ignored because the tree may exit between the timeout and the
                // kill.
                try { installer.Kill(entireProcessTree: true); } catch { }
                return WriteFailure(diagnosticPath, "installer-timeout");
            }
            // A nonzero code is kept in the category; for example, exit 5 is written as
            // installer-exit-5.
            if (installer.ExitCode != 0)
                return WriteFailure(diagnosticPath,
                    "installer-exit-" + installer.ExitCode.ToString(CultureInfo.InvariantCulture));
            if (!File.Exists(update.RestartExecutable) ||
                !string.Equals(FileVersionInfo.GetVersionInfo(update.RestartExecutable).ProductVersion?.Trim(),
                    update.Version, StringComparison.Ordinal))
                return WriteFailure(diagnosticPath, "installed-version-mismatch");
            var restart = new ProcessStartInfo(update.RestartExecutable) { UseShellExecute = true };
            // Only the 14-argument form sets this, so the relaunched app gets --startup only when
            // the caller asked for it.
            if (update.RestartWithQuietStartup) restart.ArgumentList.Add("--startup");
            if (Process.Start(restart) is null)
                return WriteFailure(diagnosticPath, "restart-failed");
            WriteDiagnostic(diagnosticPath, "success");
            return 0;
        }
        catch (Exception)
        {
            return WriteFailure(diagnosticPath, "unexpected-failure");
        }
    }

    /// <summary>
    /// The token cancels after the timeout, and cancellation is reported as false while the process
    /// keeps running.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout)
    {
        using var timeoutCancellation = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutCancellation.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which is treated as
    /// already exited.
    /// </summary>
    private static async Task<bool> WaitForProcessExitAsync(int processId, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return await WaitForExitAsync(process, timeout).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    private static bool IsFourPartVersion(string value)
    {
        if (!Version.TryParse(value, out var parsed) || parsed.Revision < 0) return false;
        return value.Split('.').Length == 4;
    }

    /// <summary>
    /// Returns 1 so each call site can return the failure code in one statement.
    /// </summary>
    private static int WriteFailure(string path, string category)
    {
        WriteDiagnostic(path, category);
        return 1;
    }

    /// <summary>
    /// Write errors are swallowed so that a diagnostic that cannot be written never changes the
    /// exit code.
    /// </summary>
    private static void WriteDiagnostic(string path, string category)
    {
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                category,
                timestamp = DateTimeOffset.UtcNow
            }));
        }
        catch { }
    }

    /// <summary>
    /// Twelve arguments are six flag/value pairs. Because all six required flags must be present
    /// and keys must be unique, no unknown flag can appear, and in the 14-argument form the seventh
    /// key can only be --restart-arg.
    /// </summary>
    internal static bool TryParse(
        string[] args,
        out UpdateRequest? request)
    {
        request = null;
        // Current callers pass --restart-arg --startup on separate lines.
        // Treat the flag and its value as an ordered migration pair and
        // deliberately reject every other extra argument shape.
        if (args.Length is not 12 and not 14) return false;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Length; index += 2)
        {
            // Only even indexes must start with "--", so a value such as "--startup" at an odd
            // index is accepted; a repeated flag, compared case-insensitively, makes TryAdd fail.
            if (!args[index].StartsWith("--", StringComparison.Ordinal) ||
                !values.TryAdd(args[index], args[index + 1])) return false;
        }
        // The pid and size must be positive, both paths must be fully qualified, and the hash must
        // be exactly 64 hex digits in either case.
        if (!values.TryGetValue("--pid", out var pidText) ||
            !int.TryParse(pidText, out var pid) || pid <= 0 ||
            !values.TryGetValue("--installer", out var installer) ||
            !Path.IsPathFullyQualified(installer) ||
            !values.TryGetValue("--version", out var version) ||
            !IsFourPartVersion(version) ||
            !values.TryGetValue("--sha256", out var hash) ||
            hash.Length != 64 || !hash.All(Uri.IsHexDigit) ||
            !values.TryGetValue("--size", out var sizeText) ||
            !long.TryParse(sizeText, out var size) || size <= 0 ||
            !values.TryGetValue("--restart", out var restart) ||
            !Path.IsPathFullyQualified(restart)) return false;
        if (args.Length == 14 &&
           (!values.TryGetValue("--restart-arg", out var restartArg) ||
                !string.Equals(restartArg, "--startup", StringComparison.Ordinal)))
            return false;
        request = new UpdateRequest(
            pid, installer, version, hash,
            size, restart, args.Length == 14);
        return true;
    }

    internal sealed record UpdateRequest(
        int ProcessId,
        string InstallerPath,
        string Version,
        string Sha256,
        long SizeBytes,
        string RestartExecutable,
        bool RestartWithQuietStartup);
}

/// <summary>
/// Shows the progress state until the update task calls ShowVerified, CompleteAndClose or
/// ShowFailure, each of which is marshalled onto the UI thread.
/// </summary>
internal sealed class UpdaterProgressWindow : Form
{
    internal readonly Label _heading;
    internal readonly Label _versionLine;
    internal readonly Label _statusLine;
    internal readonly Label _footerLine1;
    internal readonly Label _footerLine2;
    internal readonly ProgressBar _progress;
    internal readonly Button _closeButton;

    public UpdaterProgressWindow(string targetVersion)
    {
        Text = "ClingNote";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With no control box the user cannot close the window mid-install; ShowFailure turns it
        // back on.
        ControlBox = false;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(400, 210);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(24, 20, 24, 20),
            BackColor = Color.White
        };
        // rows: heading, version-line, progress, status, footer1, footer spacing, footer2, button-row
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A fixed 14-pixel row holds the 8-pixel marquee bar.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 14));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A fixed 14-pixel spacer row that holds a 1-pixel panel, separating the two footer lines.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 14));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _heading = new Label
        {
            Text = "ClingNote is updating",
            Font = new Font("Segoe UI", 12.5F, FontStyle.Bold),
            AutoSize = true,
            Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _versionLine = new Label
        {
            Text = "Updating to version " + targetVersion,
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = Color.FromArgb(90, 90, 90)
        };
        _progress = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Dock = DockStyle.Top,
            Height = 8
        };
        _statusLine = new Label
        {
            Text = "Preparing update…",
            AutoSize = true,
            Dock = DockStyle.Top
        };
        _footerLine1 = new Label
        {
            Text = "This will only take a few moments.",
            AutoSize = true,
            Dock = DockStyle.Top
        };
        _footerLine2 = new Label
        {
            Text = "ClingNote will reopen automatically.",
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = Color.FromArgb(90, 90, 90)
        };
        // Hidden until ShowFailure, so the only way to dismiss the window in the normal flow is
        // the update finishing.
        _closeButton = new Button
        {
            Text = "Close",
            AutoSize = true,
            Visible = false,
            Dock = DockStyle.Right
        };
        // Closing the main form ends Application.Run, after which Main returns the current
        // exitCode.
        _closeButton.Click += (_, _) => Close();

        layout.Controls.Add(_heading, 0, 0);
        layout.Controls.Add(_versionLine, 0, 1);
        layout.Controls.Add(_progress, 0, 2);
        layout.Controls.Add(_statusLine, 0, 3);
        layout.Controls.Add(_footerLine1, 0, 4);
        layout.Controls.Add(new Panel { Height = 1, Dock = DockStyle.Top }, 0, 5);
        layout.Controls.Add(_footerLine2, 0, 6);
        // Right-to-left flow keeps the Close button at the right edge.
        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft
        };
        buttonRow.Controls.Add(_closeButton);
        layout.Controls.Add(buttonRow, 0, 7);

        Controls.Add(layout);
        AcceptButton = null;
    }

    public void ShowVerified() => RunOnUiThread(() =>
        _statusLine.Text = "This update is securely signed and verified.");

    /// <summary>
    /// Closing the form passed to Application.Run ends the message loop and lets Main return.
    /// </summary>
    public void CompleteAndClose() => RunOnUiThread(Close);

    /// <summary>
    /// The marquee is switched to a stopped, empty bar and hidden, and the window is made closable
    /// with Close focused.
    /// </summary>
    public void ShowFailure() => RunOnUiThread(() =>
    {
        _progress.Style = ProgressBarStyle.Continuous;
        _progress.Value = 0;
        _progress.Visible = false;
        _heading.Text = "ClingNote couldn't complete the update.";
        _versionLine.Visible = false;
        _statusLine.Text = "Your current version has not been intentionally removed.";
        _footerLine1.Text = "Open ClingNote again and try the update later.";
        _footerLine2.Visible = false;
        _closeButton.Visible = true;
        ControlBox = true;
        _closeButton.Focus();
    });

    /// <summary>
    /// Invoke is synchronous, so the update task waits for each UI change. Calls made before the
    /// handle exists, or on the UI thread, run directly unless the form is disposed, and disposal
    /// races during shutdown are swallowed.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        try
        {
            if (IsHandleCreated && InvokeRequired) Invoke(action);
            else if (!IsDisposed) action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }
}
