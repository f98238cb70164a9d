namespace Roost.Core.Search;

/// <summary>
/// A search-box query split into terms: words, or "quoted phrases" kept together. Each term becomes an
/// FTS5 prefix phrase (<c>"term"*</c>), so any typed punctuation or stray quote yields a valid MATCH expression.
/// </summary>
public sealed class NoteSearchQuery
{
    /// <summary>Cap on terms taken from one query: each term costs one index lookup.</summary>
    internal const int MaxTerms = 16;

    /// <summary>
    /// Shared result for blank or term-less input; its CandidateMatchExpression is the empty
    /// string, since joining no tokens gives "".
    /// </summary>
    private static readonly NoteSearchQuery Empty = new([]);

    private NoteSearchQuery(IReadOnlyList<NoteSearchQueryTerm> terms)
    {
        Terms = terms;
        // Terms are ORed, so a note matching any one term is a candidate. For example, foo and "a
        // b" give "foo"* OR "a b"*.
        CandidateMatchExpression = string.Join(" OR ", terms.Select(term => term.FtsToken));
    }

    /// <summary>Distinct terms (case-insensitive), in typed order.</summary>
    public IReadOnlyList<NoteSearchQueryTerm> Terms { get; }

    /// <summary>FTS5 MATCH expression that finds notes containing any term; empty when <see cref="IsEmpty"/>.</summary>
    public string CandidateMatchExpression { get; }

    public bool IsEmpty => Terms.Count == 0;

    public static NoteSearchQuery Parse(string? rawQuery)
    {
        if (string.IsNullOrWhiteSpace(rawQuery))
        {
            return Empty;
        }

        var terms = new List<NoteSearchQueryTerm>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        // At most MaxTerms distinct terms are kept; anything typed after the sixteenth is ignored.
        while (index < rawQuery.Length && terms.Count < MaxTerms)
        {
            if (char.IsWhiteSpace(rawQuery[index]))
            {
                index++;
                continue;
            }

            string piece;
            if (rawQuery[index] == '"')
            {
                // A phrase runs to the closing quote; an unclosed quote takes the rest of the input.
                var close = rawQuery.IndexOf('"', index + 1);
                var end = close < 0 ? rawQuery.Length : close;
                piece = rawQuery[(index + 1)..end];
                // Resume after the closing quote, or end the scan when there is none.
                index = close < 0 ? rawQuery.Length : close + 1;
            }
            else
            {
                var end = index;
                // A bare word also stops at a quote, so foo"bar" yields the term foo and then the
                // phrase bar.
                while (end < rawQuery.Length && !char.IsWhiteSpace(rawQuery[end]) && rawQuery[end] != '"')
                {
                    end++;
                }

                piece = rawQuery[index..end];
                index = end;
            }

            // Whitespace runs inside a phrase collapse to one space, so "a   b" and "a b" count as
            // the same term.
            var term = string.Join(' ', piece.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // Pure punctuation has no token for the FTS5 tokenizer and would match nothing.
            if (term.Any(char.IsLetterOrDigit) && seen.Add(term))
            {
                terms.Add(new NoteSearchQueryTerm(term, ToFtsToken(term)));
            }
        }

        // Return the shared Empty when every piece was punctuation-only or a duplicate.
        return terms.Count == 0 ? Empty : new NoteSearchQuery(terms);
    }

    /// <summary>An FTS5 string (inner quotes doubled) matched as a phrase whose last word is a prefix.</summary>
    internal static string ToFtsToken(string term) => "\"" + term.Replace("\"", "\"\"") + "\"*";

    /// <summary>The words of a term as the index tokenizer would split them (letter/digit runs).</summary>
    internal static string[] SplitWords(string text)
    {
        var words = new List<string>();
        var start = -1;
        // The loop runs one step past the end so a word that ends the text is flushed. For
        // example, "ab-c" gives ["ab", "c"].
        for (var i = 0; i <= text.Length; i++)
        {
            var isWordChar = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (isWordChar && start < 0)
            {
                start = i;
            }
            else if (!isWordChar && start >= 0)
            {
                words.Add(text[start..i]);
                start = -1;
            }
        }

        return words.ToArray();
    }
}
