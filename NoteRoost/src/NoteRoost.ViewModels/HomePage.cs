namespace NoteRoost.ViewModels;

/// <summary>A page of the home window: a library section, the current work, recovery, search or settings.</summary>
public enum HomePage
{
    CurrentContext,
    AllNotes,
    GeneralNotes,
    AttachedNotes,
    PinnedToDesktop,
    Archived,
    Trash,
    Recovery,
    Search,
    Settings
}
