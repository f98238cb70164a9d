namespace NoteRoost.Services;

/// <summary>Opens a web address in the user's browser.</summary>
public interface IBrowserLauncher
{
    void OpenUrl(string url);
}
