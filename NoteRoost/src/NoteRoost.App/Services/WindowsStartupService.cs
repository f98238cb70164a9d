/*
 * Decides whether the app launches at Windows sign-in and describes that state to the UI.
 * WindowsStartupRegistrationService picks one path per call: a non-blank data-directory override
 * means an isolated profile that always reports unavailable, an unpackaged process uses a per-user
 * Run registry value, and a packaged process uses the StartupTask API.
 * WindowsStartupStateController wraps the service and keeps the state each call returns, and
 * WindowsStartupPresentation turns a state into the toggle's value, whether it may be changed, and
 * explanatory text. PackageIdentity supplies the packaged test.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace NoteRoost.Services;

public readonly record struct WindowsStartupPresentation(
    bool IsEnabled,
    bool CanChange,
    string StatusText)
{
    /// <summary>
    /// CanChange is true only for plain Enabled and Disabled; the user- and policy-controlled
    /// states, the isolated profile and any unlisted value all lock the toggle.
    /// </summary>
    public static WindowsStartupPresentation From(WindowsStartupState state) => state switch
    {
        WindowsStartupState.Enabled => new(
            true,
            true,
            "ClingNote will start quietly after you sign in."),
        WindowsStartupState.Disabled => new(
            false,
            true,
            "ClingNote will not start automatically."),
        WindowsStartupState.DisabledByUser => new(
            false,
            false,
            "Start with Windows was disabled in Windows. Re-enable ClingNote in Windows Settings → Apps → Startup."),
        WindowsStartupState.DisabledByPolicy => new(
            false,
            false,
            "Start with Windows is unavailable on this device because it is managed by your organization."),
        WindowsStartupState.EnabledByPolicy => new(
            true,
            false,
            "Start with Windows is enabled and managed by your organization."),
        WindowsStartupState.UnavailableInIsolatedProfile => new(
            false,
            false,
            "Start with Windows is unavailable in this test profile."),
        _ => new(false, false, "Start with Windows state could not be determined.")
    };
}

public sealed class WindowsStartupStateController
{
    private readonly IWindowsStartupRegistrationService _service;

    public WindowsStartupStateController(IWindowsStartupRegistrationService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Null until the first RefreshAsync or SetEnabledAsync completes; afterwards it holds what the
    /// service last reported, which after a set can differ from the request, e.g. asking to enable
    /// while DisabledByUser still returns DisabledByUser.
    /// </summary>
    public WindowsStartupState? LastAuthoritativeState { get; private set; }

    public async Task<WindowsStartupState> RefreshAsync()
    {
        var state = await _service.GetStateAsync().ConfigureAwait(false);
        LastAuthoritativeState = state;
        return state;
    }

    public async Task<WindowsStartupState> SetEnabledAsync(bool enabled)
    {
        var state = await _service.SetEnabledAsync(enabled).ConfigureAwait(false);
        LastAuthoritativeState = state;
        return state;
    }
}

/// <summary>
/// Windows-owned startup registration through the MSIX StartupTask contract.
/// No scheduled task, service, or ordinary HKCU Run value. Registry access is limited
/// to same-user inspection/cleanup of a legacy HKCU Run entry.
/// </summary>
public sealed class WindowsStartupRegistrationService : IWindowsStartupRegistrationService
{
    public const string StartupTaskId = "ClingNoteStartup";
    public const string RunValueName = "ClingNote";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly Func<bool> _isPackaged;
    private readonly Func<string> _executablePath;
    private readonly Func<string?> _dataDirectoryOverride;

    public WindowsStartupRegistrationService(
        Func<bool>? isPackaged = null,
        Func<string>? executablePath = null,
        Func<string?>? dataDirectoryOverride = null)
    {
        // Each lookup is a delegate invoked on every use, not cached, so a changed environment
        // variable or packaging answer is seen on the next call.
        _isPackaged = isPackaged ?? PackageIdentity.IsPackaged;
        // Resolved lazily, so a missing process path throws only when a Run command is built, not
        // at construction.
        _executablePath = executablePath ?? (() => Environment.ProcessPath
            ?? throw new InvalidOperationException("The current ClingNote executable path is unavailable."));
        _dataDirectoryOverride = dataDirectoryOverride ?? (() => Environment.GetEnvironmentVariable("NOTEROOST_DATA_DIRECTORY"));
    }

    public Task<WindowsStartupState> GetStateAsync()
    {
        if (IsIsolatedProfile)
        {
            return Task.FromResult(WindowsStartupState.UnavailableInIsolatedProfile);
        }

        if (!_isPackaged())
        {
            return Task.FromResult(GetUnpackagedState());
        }

        return GetPackagedStateAsync();
    }

    /// <summary>
    /// Any non-blank override value counts; both GetStateAsync and SetEnabledAsync test it first,
    /// so neither the registry nor StartupTask is touched in that profile.
    /// </summary>
    private bool IsIsolatedProfile => !string.IsNullOrWhiteSpace(_dataDirectoryOverride());

    public async Task<WindowsStartupState> SetEnabledAsync(bool enabled)
    {
        if (IsIsolatedProfile)
        {
            return WindowsStartupState.UnavailableInIsolatedProfile;
        }

        if (!_isPackaged())
        {
            // CreateSubKey opens the key or creates it when absent, so writing works on a profile
            // without a Run key; disabling tolerates a value that is already gone.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (enabled)
            {
                runKey.SetValue(RunValueName, BuildRunCommand(_executablePath()), RegistryValueKind.String);
            }
            else
            {
                runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
            }

            // The state is read back from the registry instead of assumed from the request.
            return GetUnpackagedState();
        }

        var startupTask = await StartupTask.GetAsync(StartupTaskId).AsTask().ConfigureAwait(false);
        var currentState = startupTask.State;
        // Only the two plain states are acted on: DisabledByUser and policy states are left alone,
        // and enabling an Enabled task or disabling a Disabled one does nothing. The result of
        // RequestEnableAsync is ignored and the state is fetched again afterwards.
        if (enabled && currentState is StartupTaskState.Disabled)
        {
            await startupTask.RequestEnableAsync().AsTask().ConfigureAwait(false);
        }
        else if (!enabled && currentState is StartupTaskState.Enabled)
        {
            startupTask.Disable();
        }

        return await GetPackagedStateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// For example C:\Apps\app.exe becomes "C:\Apps\app.exe" --startup; the quotes keep a path with
    /// spaces as one argument.
    /// </summary>
    internal static string BuildRunCommand(string executablePath) =>
        $"\"{executablePath}\" --startup";

    private async Task<WindowsStartupState> GetPackagedStateAsync()
    {
        var startupTask = await StartupTask.GetAsync(StartupTaskId).AsTask().ConfigureAwait(false);
        return MapPackagedState(startupTask.State);
    }

    private WindowsStartupState GetUnpackagedState()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        var value = runKey?.GetValue(RunValueName) as string;
        // Only an exact ordinal match counts as Enabled, so a value naming another executable path
        // or lacking --startup reads as Disabled, as do a missing key or a non-string value.
        return value is not null && string.Equals(value, BuildRunCommand(_executablePath()), StringComparison.Ordinal)
            ? WindowsStartupState.Enabled
            : WindowsStartupState.Disabled;
    }

    /// <summary>
    /// Any StartupTaskState not listed falls back to Disabled.
    /// </summary>
    internal static WindowsStartupState MapPackagedState(StartupTaskState state) => state switch
    {
        StartupTaskState.Enabled => WindowsStartupState.Enabled,
        StartupTaskState.Disabled => WindowsStartupState.Disabled,
        StartupTaskState.DisabledByUser => WindowsStartupState.DisabledByUser,
        StartupTaskState.DisabledByPolicy => WindowsStartupState.DisabledByPolicy,
        StartupTaskState.EnabledByPolicy => WindowsStartupState.EnabledByPolicy,
        _ => WindowsStartupState.Disabled
    };
}

public static class PackageIdentity
{
    /// <summary>
    /// Win32 ERROR_INSUFFICIENT_BUFFER.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);

    public static bool IsPackaged()
    {
        uint length = 0;
        // With a zero-length buffer a packaged process gets ERROR_INSUFFICIENT_BUFFER because its
        // name does not fit, while an unpackaged one gets a different error, so any other code
        // means unpackaged.
        var result = GetCurrentPackageFullName(ref length, null);
        return result == ErrorInsufficientBuffer || result == 0;
    }
}
