/*
 * Runs a full-text note search inside one read-only store session. The query is parsed, the search
 * index proposes scored candidate notes, and those notes are loaded and narrowed by lifecycle
 * state, scope and time window. Each remaining note becomes a ranked result built from its matched
 * terms, index units and preview, and the results are ordered by relevance or by newest update,
 * then cut to the limit. An empty query returns before any session opens, and an empty stage
 * returns an empty array before the next store call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Roost.Core.Models;
using Roost.Core.Persistence;
using Roost.Core.Search;

namespace Roost.Data.Services;

public sealed class NoteDeepSearchService
{
    private const int DefaultLimit = 50;

    private readonly IRoostDataStore _store;

    public NoteDeepSearchService(IRoostDataStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Unpacks the request into the parameter overload; a null request throws before any store
    /// access.
    /// </summary>
    public Task<IReadOnlyList<NoteSearchResult>> SearchAsync(
        NoteSearchRequest request,
        int limit = DefaultLimit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SearchAsync(
            request.Query,
            request.Scope,
            request.Sort,
            request.TimeFilter,
            request.IncludeArchived,
            limit,
            cancellationToken);
    }

    public async Task<IReadOnlyList<NoteSearchResult>> SearchAsync(
        string? rawQuery,
        NoteSearchScope scope = NoteSearchScope.All,
        NoteSearchSortMode sort = NoteSearchSortMode.Relevance,
        NoteSearchTimeFilter timeFilter = NoteSearchTimeFilter.AnyTime,
        bool includeArchived = false,
        int limit = DefaultLimit,
        CancellationToken cancellationToken = default)
    {
        // An empty parsed query short-circuits here, so no session is opened for blank input.
        var query = NoteSearchQuery.Parse(rawQuery);
        if (query.IsEmpty)
        {
            return Array.Empty<NoteSearchResult>();
        }

        await using var session = await _store.OpenSessionAsync(writable: false, cancellationToken)
            .ConfigureAwait(false);

        // The candidate pool is eight times the limit, bounded to 500..4000, so filtering still
        // leaves enough notes: limit 50 gives 400, raised to 500; limit 1000 gives 8000, capped at
        // 4000; a negative limit also lands on 500. A limit above int.MaxValue / 8 overflows and
        // throws OverflowException.
        var candidates = await session.SearchIndex.FindCandidatesAsync(
                query.CandidateMatchExpression,
                Math.Clamp(checked(limit * 8), 500, 4000),
                cancellationToken)
            .ConfigureAwait(false);

        if (candidates.Count == 0)
        {
            return Array.Empty<NoteSearchResult>();
        }

        // Candidates map note ids to scores; only their keys are loaded here, and the scores are
        // reused later as bm25Score.
        var notes = await session.Notes.ListByIdsAsync(candidates.Keys.ToArray(), cancellationToken)
            .ConfigureAwait(false);

        // Trashed notes are always dropped and archived ones are kept only with includeArchived;
        // the lazy scope filter is materialised once because the time filter works on a list.
        var filtered = ApplyTimeFilter(
            ApplyScope(
                    notes.Where(note => note.LifecycleState != NoteLifecycleState.Trash
                        && (includeArchived || note.LifecycleState != NoteLifecycleState.Archived)),
                    scope)
                .ToList(),
            timeFilter);

        if (filtered.Count == 0)
        {
            return Array.Empty<NoteSearchResult>();
        }

        // Units and term matches are fetched only for notes that passed every filter, not for all
        // candidates.
        var noteIds = filtered.Select(note => note.Id).ToArray();
        var units = await session.SearchIndex.GetUnitsForNotesAsync(noteIds, cancellationToken)
            .ConfigureAwait(false);
        // A lookup returns an empty sequence for a missing key, so a note with no units gets an
        // empty list instead of an exception.
        var unitsByNote = units.ToLookup(unit => unit.NoteId);

        var termMatches = await session.SearchIndex.FindTermMatchesAsync(query.Terms, noteIds, cancellationToken)
            .ConfigureAwait(false);

        var results = new List<NoteSearchResult>(filtered.Count);
        foreach (var note in filtered)
        {
            // Case-insensitive, so one query term matched in different casings counts once.
            var matchedTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (term, noteIdsForTerm) in termMatches)
            {
                if (noteIdsForTerm.Contains(note.Id))
                {
                    matchedTerms.Add(term);
                }
            }

            var noteUnits = unitsByNote[note.Id].ToList();
            var preview = noteUnits
                .FirstOrDefault(unit => unit.UnitType == NoteSearchUnitType.Preview)?.SearchText;
            // A note with no candidate score falls back to 0.
            var bm25Score = candidates.TryGetValue(note.Id, out var score) ? score : 0d;

            results.Add(NoteSearchRanker.BuildResult(
                noteId: note.Id,
                title: note.Title ?? "Untitled Note",
                hasContextIdentity: note.ContextId.HasValue,
                preview: preview,
                isArchived: note.LifecycleState == NoteLifecycleState.Archived,
                createdUtc: note.CreatedUtc,
                updatedUtc: note.UpdatedUtc,
                query: query,
                matchedTerms: matchedTerms,
                units: noteUnits,
                bm25Score: bm25Score));
        }

        // Newest sorts by UpdatedUtc descending; every other mode sorts by the ranker's score.
        // Either way, ties put non-archived results first because false orders before true.
        var ordered = sort == NoteSearchSortMode.Newest
            ? results
                .OrderByDescending(result => result.UpdatedUtc)
                .ThenBy(result => result.IsArchived)
            : results
                .OrderByDescending(NoteSearchRanker.ComputeScore)
                .ThenBy(result => result.IsArchived);

        // The returned count is held to 1..500 whatever limit was passed: 0 returns at most 1
        // result, 2000 at most 500.
        return ordered
            .Take(Math.Clamp(limit, 1, 500))
            .ToList();
    }

    /// <summary>
    /// InboxOnly keeps notes without a context, ContextsOnly keeps notes with one, and any other
    /// scope passes everything through.
    /// </summary>
    private static IEnumerable<RoostNote> ApplyScope(IEnumerable<RoostNote> notes, NoteSearchScope scope)
    {
        return scope switch
        {
            NoteSearchScope.InboxOnly => notes.Where(note => !note.ContextId.HasValue),
            NoteSearchScope.ContextsOnly => notes.Where(note => note.ContextId.HasValue),
            _ => notes
        };
    }

    private static List<RoostNote> ApplyTimeFilter(List<RoostNote> notes, NoteSearchTimeFilter filter)
    {
        if (filter == NoteSearchTimeFilter.AnyTime)
        {
            return notes;
        }

        var now = DateTimeOffset.UtcNow;
        // All thresholds are in UTC: Today starts at UTC midnight of the current UTC date,
        // ThisYear at 1 January UTC, and the 7- and 30-day windows count back from the current
        // instant; an unknown filter uses MinValue, which keeps every note.
        var threshold = filter switch
        {
            NoteSearchTimeFilter.Today => new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero),
            NoteSearchTimeFilter.Last7Days => now.AddDays(-7),
            NoteSearchTimeFilter.Last30Days => now.AddDays(-30),
            NoteSearchTimeFilter.ThisYear => new DateTimeOffset(now.Year, 1, 1, 0, 0, 0, TimeSpan.Zero),
            _ => DateTimeOffset.MinValue
        };

        return notes.Where(note => note.UpdatedUtc >= threshold).ToList();
    }
}
