/*
 * Wraps one search result for display, passing its fields through and formatting labels for the
 * note kind, the created and modified dates in local time, and the matched-term count.
 */
using Roost.Core.Search;

namespace NoteRoost.ViewModels;

/// <summary>A result row with its containing general or attached note context.</summary>
public sealed class NoteSearchResultViewModel
{
    public NoteSearchResultViewModel(NoteSearchResult result)
    {
        Result = result;
    }

    public NoteSearchResult Result { get; }
    public Guid NoteId => Result.NoteId;
    public string Title => Result.Title;
    public bool IsArchived => Result.IsArchived;
    /// <summary>
    /// Attached results show their context name, or "Unknown" when it is null.
    /// </summary>
    public string KindLabel => Result.IsAttached
        ? $"Attached · {Result.ContextDisplayName ?? "Unknown"}"
        : "General Note";
    public string CreatedLabel => $"Created {Result.CreatedUtc.LocalDateTime:MMM d}";
    public string ModifiedLabel => $"Modified {Result.UpdatedUtc.LocalDateTime:MMM d}";
    /// <summary>
    /// Pluralizes on the total only, e.g. 2 of 3 gives "2/3 terms matched" and 1 of 1 gives "1/1
    /// term matched".
    /// </summary>
    public string MatchLabel =>
        $"{Result.MatchedTermCount}/{Result.TotalTermCount} term{(Result.TotalTermCount == 1 ? "" : "s")} matched";
    public IReadOnlyList<NoteSearchSnippet> Snippets => Result.Snippets;
}
