/*
 * Turns one candidate note's index data into a display result and a sort score. BuildResult splits
 * each query term into words and counts the terms found in the title. It cuts up to three snippets
 * from Body units and falls back to the preview when none match. FindHits finds word-start matches
 * widened to whole words, Excerpt cuts a window around the first of them, and ComputeScore ranks
 * by the stored counts and bm25.
 */
using System.Globalization;

namespace Roost.Core.Search;

/// <summary>Builds Deep Search results from index hits (match counts, snippets) and ranks them.</summary>
public static class NoteSearchRanker
{
    private const int MaxSnippets = 3;
    /// <summary>
    /// Characters kept before the first hit and the overall window length, before both are snapped
    /// to spaces.
    /// </summary>
    private const int SnippetLead = 60;
    private const int SnippetLength = 180;
    private const string Ellipsis = "…";
    /// <summary>
    /// IgnoreNonSpace drops diacritics from the comparison, so the word cafe matches café.
    /// </summary>
    private const CompareOptions MatchOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>
    /// Builds the result of one candidate note. <paramref name="matchedTerms"/> holds the query terms the index
    /// found in the note; <paramref name="units"/> are its indexed units, from which the snippets are cut.
    /// </summary>
    public static NoteSearchResult BuildResult(
        Guid noteId,
        string title,
        bool hasContextIdentity,
        string? preview,
        bool isArchived,
        DateTimeOffset createdUtc,
        DateTimeOffset updatedUtc,
        NoteSearchQuery query,
        IReadOnlySet<string> matchedTerms,
        IReadOnlyList<NoteSearchUnitRecord> units,
        double bm25Score)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(matchedTerms);
        ArgumentNullException.ThrowIfNull(units);
        title ??= string.Empty;

        var termWords = query.Terms.Select(term => NoteSearchQuery.SplitWords(term.Term)).ToArray();
        // A term counts only when each of its words starts a word of the title. For the term road
        // map and the title Roadmap draft, road hits but map sits inside Roadmap, so the count
        // stays 0.
        var titleMatchCount = termWords.Count(words =>
            words.Length > 0 && words.All(word => FindHits(title, [[word]]).Count > 0));
        // Without a context identity the name stays null, even when a Context unit exists.
        var contextDisplayName = hasContextIdentity
            ? units.FirstOrDefault(unit => unit.UnitType == NoteSearchUnitType.Context)?.SearchText
            : null;

        // MatchedTermCount checks each query term's Term string against matchedTerms, so the
        // caller's set must hold the same term text.
        return new NoteSearchResult(
            noteId,
            title,
            isArchived,
            hasContextIdentity,
            contextDisplayName,
            createdUtc,
            updatedUtc,
            query.Terms.Count(term => matchedTerms.Contains(term.Term)),
            query.Terms.Count,
            titleMatchCount,
            bm25Score,
            BuildSnippets(units, preview, termWords));
    }

    /// <summary>
    /// Relevance score, higher is better: matched terms first, then terms in the title, then bm25
    /// (negative, lower is better; folded into [0, 1) so it only breaks ties).
    /// </summary>
    public static double ComputeScore(NoteSearchResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A NaN, infinite or positive bm25 gives relevance 0. Worked case: two matched terms, one
        // of them in the title, and bm25 -3 give 2000 + 10 + 3/4 = 2010.75. With at most 16 terms
        // the title part stays at or under 160, so one more matched term always outweighs it.
        var relevance = double.IsFinite(result.Bm25Score) ? Math.Max(0d, -result.Bm25Score) : 0d;
        return result.MatchedTermCount * 1000d + result.TitleMatchCount * 10d + relevance / (1d + relevance);
    }

    private static IReadOnlyList<NoteSearchSnippet> BuildSnippets(
        IReadOnlyList<NoteSearchUnitRecord> units,
        string? preview,
        string[][] termWords)
    {
        // Whitespace is collapsed before matching, so hit offsets index the same text that Excerpt
        // cuts. Units that hit the most distinct terms come first.
        var snippets = units
            .Where(unit => unit.UnitType == NoteSearchUnitType.Body)
            .Select(unit => CollapseWhitespace(unit.SearchText))
            .Select(text => (Text: text, Hits: FindHits(text, termWords)))
            .Where(item => item.Hits.Count > 0)
            .OrderByDescending(item => item.Hits.Select(hit => hit.Term).Distinct().Count())
            .Take(MaxSnippets)
            .Select(item => Excerpt(item.Text, item.Hits))
            .ToList();

        if (snippets.Count == 0 && !string.IsNullOrWhiteSpace(preview))
        {
            var text = CollapseWhitespace(preview);
            snippets.Add(Excerpt(text, FindHits(text, termWords)));
        }

        return snippets;
    }

    /// <summary>Occurrences of the terms' words at word starts (case and accent blind), each widened to the whole word.</summary>
    private static List<Hit> FindHits(string text, IReadOnlyList<string[]> termWords)
    {
        var hits = new List<Hit>();
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        for (var term = 0; term < termWords.Count; term++)
        {
            foreach (var word in termWords[term])
            {
                var from = 0;
                while (from < text.Length)
                {
                    // matchLength is the length matched in the text, which can differ from the
                    // word's length when accents are ignored.
                    var found = compare.IndexOf(text.AsSpan(from), word, MatchOptions, out var matchLength);
                    if (found < 0)
                    {
                        break;
                    }

                    var start = from + found;
                    from = start + Math.Max(matchLength, 1);
                    // Matches inside a word are skipped: map is not a hit in roadmap.
                    if (start > 0 && char.IsLetterOrDigit(text[start - 1]))
                    {
                        continue;
                    }

                    // Widening to the end of the word makes a search for note highlight all of
                    // notebook.
                    var end = start + matchLength;
                    while (end < text.Length && char.IsLetterOrDigit(text[end]))
                    {
                        end++;
                    }

                    hits.Add(new Hit(start, end - start, term));
                }
            }
        }

        hits.Sort((left, right) => left.Start.CompareTo(right.Start));
        return hits;
    }

    /// <summary>Cuts a window of the text around the first hit, on word boundaries, and shifts the hits into it.</summary>
    private static NoteSearchSnippet Excerpt(string text, List<Hit> hits)
    {
        var anchor = hits.Count > 0 ? hits[0].Start : 0;
        var anchorEnd = hits.Count > 0 ? hits[0].Start + hits[0].Length : 0;

        // Worked case: a first hit at 100 gives start 40, and a space at 43 moves start to 44 so
        // the window begins on a word.
        var start = Math.Max(0, anchor - SnippetLead);
        if (start > 0)
        {
            var space = text.IndexOf(' ', start);
            if (space >= 0 && space < anchor)
            {
                start = space + 1;
            }
        }

        var end = Math.Min(text.Length, start + SnippetLength);
        if (end < text.Length)
        {
            // The end is pulled back to the last space only when doing so still keeps the whole
            // anchor hit.
            var space = text.LastIndexOf(' ', end);
            if (space > anchorEnd)
            {
                end = space;
            }
        }

        end = Math.Max(end, anchorEnd);
        var prefix = start > 0 ? Ellipsis : string.Empty;
        // Only hits fully inside the window are kept, shifted by the window start and by the
        // one-character leading ellipsis.
        var highlights = hits
            .Where(hit => hit.Start >= start && hit.Start + hit.Length <= end)
            .Select(hit => new NoteSearchHighlightSpan(hit.Start - start + prefix.Length, hit.Length))
            .ToList();
        return new NoteSearchSnippet(
            prefix + text[start..end] + (end < text.Length ? Ellipsis : string.Empty),
            highlights);
    }

    private static string CollapseWhitespace(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private readonly record struct Hit(int Start, int Length, int Term);
}
