namespace NoteRoost.PlatformServices;

/// <summary>Whether the home window follows the current work, is browsing, or keeps its view.</summary>
public enum FollowMode
{
    Following,
    Browsing,
    KeepThisView
}
