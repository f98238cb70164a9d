/*
 * Starts the external updater for a downloaded installer. BeginHandoff first revalidates the
 * installer through InstallerReadinessService, then checks the restart path and the updater
 * executable. Only after both pass does it launch the updater with the arguments from
 * BuildUpdaterArguments, which include this process's id. Each outcome is reported as a state with
 * a message for the user.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace NoteRoost.Services;

public enum DirectUpdateApplyState
{
    /// <summary>
    /// The updater process was started.
    /// </summary>
    HandoffStarted,
    /// <summary>
    /// Revalidation did not yield a ready installer.
    /// </summary>
    NotReady,
    /// <summary>
    /// The restart path or updater file was unusable, or the process could not be started.
    /// </summary>
    LaunchFailed
}

public sealed record DirectUpdateApplyResult(DirectUpdateApplyState State, string? Message = null);

/// <summary>
/// Hands a ready installer to ClingNote.Updater: it revalidates the installer, then starts the updater with the
/// arguments its Program parses. The updater waits for this process to exit, installs and restarts ClingNote.
/// </summary>
public sealed class DirectUpdateApplyService
{
    public const string UpdaterFileName = "ClingNote.Updater.exe";
    private readonly InstallerReadinessService _readiness;
    private readonly string _updaterPath;
    /// <summary>
    /// Starts the process and reports whether one was created; it can be replaced through the
    /// constructor.
    /// </summary>
    private readonly Func<ProcessStartInfo, bool> _startProcess;

    public DirectUpdateApplyService(InstallerReadinessService readiness, string? updaterPath = null, Func<ProcessStartInfo, bool>? startProcess = null)
    {
        _readiness = readiness;
        // By default the updater is expected next to the running program, in its base directory.
        _updaterPath = updaterPath ?? Path.Combine(AppContext.BaseDirectory, UpdaterFileName);
        _startProcess = startProcess ?? StartProcess;
    }

    public DirectUpdateApplyResult BeginHandoff(SignedUpdateManifest manifest, string restartExecutable, bool quietStartup)
    {
        var ready = _readiness.Revalidate(manifest);
        // A missing installer path counts as not ready, even when the state says Ready.
        if (ready.State != InstallerReadinessState.Ready || ready.Path is null)
            return new(DirectUpdateApplyState.NotReady, "The downloaded update couldn't be verified. Download it again.");
        // The restart executable must be an absolute path.
        if (!Path.IsPathFullyQualified(restartExecutable) || !File.Exists(_updaterPath))
            return new(DirectUpdateApplyState.LaunchFailed, "The ClingNote updater couldn't be started. Reinstall ClingNote to update.");

        var start = new ProcessStartInfo(_updaterPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(_updaterPath) ?? string.Empty
        };
        // ArgumentList passes each value as a separate argument, so paths containing spaces need
        // no manual quoting.
        foreach (var argument in BuildUpdaterArguments(Environment.ProcessId, ready.Path, manifest, restartExecutable, quietStartup))
            start.ArgumentList.Add(argument);
        try
        {
            // A false return, a Win32Exception or an InvalidOperationException all fall through to
            // LaunchFailed below.
            if (_startProcess(start))
                return new(DirectUpdateApplyState.HandoffStarted, $"Installing ClingNote {manifest.Version}. ClingNote will reopen automatically.");
        }
        catch (Win32Exception) { }
        catch (InvalidOperationException) { }
        return new(DirectUpdateApplyState.LaunchFailed, "The ClingNote updater couldn't be started. Try again later.");
    }

    /// <summary>The 12 or 14 arguments ClingNote.Updater's <c>Program.TryParse</c> accepts, as ordered pairs.</summary>
    internal static IReadOnlyList<string> BuildUpdaterArguments(int processId, string installerPath, SignedUpdateManifest manifest, string restartExecutable, bool quietStartup)
    {
        // Six flag/value pairs give the 12 base arguments, and quiet startup adds one pair for 14.
        // Numbers use the invariant culture.
        var arguments = new List<string>
        {
            "--pid", processId.ToString(CultureInfo.InvariantCulture),
            "--installer", installerPath,
            "--version", manifest.Version,
            "--sha256", manifest.Installer.Sha256,
            "--size", manifest.Installer.SizeBytes.ToString(CultureInfo.InvariantCulture),
            "--restart", restartExecutable
        };
        // Passes "--startup" as the value of --restart-arg.
        if (quietStartup) arguments.AddRange(["--restart-arg", "--startup"]);
        return arguments;
    }

    private static bool StartProcess(ProcessStartInfo start)
    {
        // Disposing releases only this process's handle to the child; the updater keeps running.
        using var process = Process.Start(start);
        return process is not null;
    }
}
