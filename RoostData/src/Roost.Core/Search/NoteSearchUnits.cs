namespace Roost.Core.Search;

/// <summary>Kind of a searchable unit of a note (NoteSearchUnits.UnitType).</summary>
public enum NoteSearchUnitType
{
    /// <summary>
    /// The ranker reads Context units for the display name and Body units for snippets; Title and
    /// Preview are not read there.
    /// </summary>
    Title = 0,
    Context = 1,
    Body = 2,
    Preview = 3
}

/// <summary>A unit of text to index for a note.</summary>
public sealed record NoteSearchUnitEntry(string UnitId, NoteSearchUnitType UnitType, string SearchText);

/// <summary>An indexed unit as read back from the index.</summary>
public sealed record NoteSearchUnitRecord(Guid NoteId, string UnitId, NoteSearchUnitType UnitType, string SearchText);

/// <summary>One term of a parsed query: its text and its FTS5-safe token.</summary>
public sealed record NoteSearchQueryTerm(string Term, string FtsToken);
