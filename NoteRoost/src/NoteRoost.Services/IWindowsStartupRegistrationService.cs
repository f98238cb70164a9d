namespace NoteRoost.Services;

/// <summary>Reads and changes whether Windows starts the app at sign-in.</summary>
public interface IWindowsStartupRegistrationService
{
    Task<WindowsStartupState> GetStateAsync();

    /// <summary>
    /// Returns the state after the change; callers read it instead of assuming it.
    /// </summary>
    Task<WindowsStartupState> SetEnabledAsync(bool enabled);
}
