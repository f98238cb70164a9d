namespace Roost.Core.Search;

/// <summary>A Deep Search request as the home window builds it.</summary>
public sealed record NoteSearchRequest(
    string? Query,
    NoteSearchScope Scope,
    NoteSearchSortMode Sort,
    NoteSearchTimeFilter TimeFilter,
    bool IncludeArchived);

/// <summary>Which notes a search looks at.</summary>
public enum NoteSearchScope
{
    /// <summary>
    /// Both general notes and notes attached to a context.
    /// </summary>
    All = 0,
    /// <summary>General notes only (no context).</summary>
    InboxOnly = 1,
    /// <summary>Notes attached to a context only.</summary>
    ContextsOnly = 2
}

/// <summary>Order of search results.</summary>
public enum NoteSearchSortMode
{
    Relevance = 0,
    Newest = 1
}

/// <summary>Restricts results by the note's last update.</summary>
public enum NoteSearchTimeFilter
{
    /// <summary>
    /// No restriction on the update time.
    /// </summary>
    AnyTime = 0,
    Today = 1,
    Last7Days = 2,
    Last30Days = 3,
    ThisYear = 4
}
