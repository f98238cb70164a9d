namespace NoteRoost.Services;

/// <summary>Whether Windows starts the app at sign-in, and who decides it.</summary>
public enum WindowsStartupState
{
    Disabled,
    Enabled,
    DisabledByUser,
    DisabledByPolicy,
    EnabledByPolicy,
    UnavailableInIsolatedProfile
}
