namespace Roost.Core.Search;

/// <summary>One Deep Search hit.</summary>
/// <param name="TitleMatchCount">How many query terms occur in the title.</param>
/// <param name="Bm25Score">FTS5 bm25 of the note's best unit: negative, lower is better; 0 when unknown.</param>
public sealed record NoteSearchResult(
    Guid NoteId,
    string Title,
    bool IsArchived,
    bool IsAttached,
    string? ContextDisplayName,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    int MatchedTermCount,
    int TotalTermCount,
    int TitleMatchCount,
    double Bm25Score,
    IReadOnlyList<NoteSearchSnippet> Snippets);

/// <summary>An excerpt of matching note text with the ranges to highlight.</summary>
public sealed record NoteSearchSnippet(string Text, IReadOnlyList<NoteSearchHighlightSpan> Highlights);

/// <summary>A highlighted range in a snippet's text.</summary>
public sealed record NoteSearchHighlightSpan(int Start, int Length);
