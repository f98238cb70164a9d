namespace NoteRoost.ViewModels;

/// <summary>How the library orders notes and their groups.</summary>
public enum LibrarySortMode
{
    ModifiedNewest,
    ModifiedOldest,
    CreatedNewest,
    CreatedOldest,
    TitleAscending,
    TitleDescending
}
