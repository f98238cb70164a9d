namespace NoteRoost.ViewModels;

/// <summary>The kind of an entry in a note's outline.</summary>
public enum WorkspaceStructureItemKind
{
    Heading,
    EmbeddedNote,
    Unsectioned
}
