/*
 * Ranks scan nodes by last-modified time and picks the window of ranks a search selection asks
 * for, either across all matches or separately for each file name. While results stream in,
 * AddCandidate keeps a small list sorted with the selection's comparer and trimmed toward EndRank
 * entries, so only nodes that could still rank survive. AddCandidatePerName does the same inside
 * one bucket per name. ApplyFinalSelection then cuts the StartRank..EndRank window from a sorted
 * list, and ApplyPerNameSelection runs both steps per name before merging. Describe renders the
 * selection as text such as "2nd–4th newest".
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public static class SearchResultPicker
{
    /// <summary>
    /// The cap is EndRank because a node ranked beyond it can never fall inside the final
    /// StartRank..EndRank window.
    /// </summary>
    public static int CandidateLimit(SearchQueryMatcher.SearchPickSelection selection)
    {
        return selection.EndRank;
    }

    public static void AddCandidate(List<ScanNode> candidates, ScanNode node, SearchQueryMatcher.SearchPickSelection selection)
    {
        var comparer = ComparerFor(selection);
        // BinarySearch needs the list already ordered by this same comparer, which holds while
        // every insertion goes through this method; a negative result is the bitwise complement of
        // the insertion point.
        var index = candidates.BinarySearch(node, comparer);
        if (index < 0)
        {
            index = ~index;
        }

        candidates.Insert(index, node);
        var limit = CandidateLimit(selection);
        // One node is inserted per call, so dropping the last, worst-ranked entry restores the
        // cap; e.g. with EndRank 3 and three held nodes, a newer fourth lands in place and the
        // oldest of the four is removed.
        if (candidates.Count > limit)
        {
            candidates.RemoveAt(candidates.Count - 1);
        }
    }

    public static void AddCandidatePerName(
        Dictionary<string, List<ScanNode>> candidatesByName,
        ScanNode node,
        SearchQueryMatcher.SearchPickSelection selection)
    {
        // Names are matched with the dictionary's own comparer, which the caller chooses.
        if (!candidatesByName.TryGetValue(node.Name, out var list))
        {
            list = new List<ScanNode>(Math.Max(1, CandidateLimit(selection)));
            candidatesByName[node.Name] = list;
        }

        AddCandidate(list, node, selection);
    }

    /// <summary>
    /// Buckets are concatenated in dictionary enumeration order without re-sorting, so callers
    /// needing ranked output must sort afterwards.
    /// </summary>
    public static List<ScanNode> FlattenPerNameCandidates(Dictionary<string, List<ScanNode>> candidatesByName)
    {
        var result = new List<ScanNode>();
        foreach (var list in candidatesByName.Values)
        {
            result.AddRange(list);
        }

        return result;
    }

    public static List<ScanNode> ApplyPerNameSelection(IEnumerable<ScanNode> candidates, SearchQueryMatcher.SearchPickSelection selection)
    {
        // Names differing only in case share one bucket.
        var byName = new Dictionary<string, List<ScanNode>>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in candidates)
        {
            AddCandidatePerName(byName, node, selection);
        }

        var result = new List<ScanNode>();
        foreach (var list in byName.Values)
        {
            // Each bucket is already cut down to EndRank, so this slice picks ranks
            // StartRank..EndRank within that one name.
            result.AddRange(ApplyFinalSelection(list, selection));
        }

        // Sorting the merged slices restores a single order across all names.
        result.Sort(ComparerFor(selection));
        return result;
    }

    public static List<ScanNode> ApplyFinalSelection(IEnumerable<ScanNode> candidates, SearchQueryMatcher.SearchPickSelection selection)
    {
        var sorted = candidates.ToList();
        sorted.Sort(ComparerFor(selection));
        // Ranks are 1-based: StartRank 2 and EndRank 4 give skip 1 and take 3, returning the 2nd,
        // 3rd and 4th nodes.
        var skip = selection.StartRank - 1;
        var take = selection.EndRank - selection.StartRank + 1;
        if (skip >= sorted.Count)
        {
            return new List<ScanNode>();
        }

        return sorted.Skip(skip).Take(take).ToList();
    }

    public static string Describe(SearchQueryMatcher.SearchPickSelection selection)
    {
        // OldestFirst wins whatever the ranks are.
        if (selection.OldestFirst)
        {
            return "oldest";
        }

        if (selection.StartRank == 1 && selection.EndRank == 1)
        {
            return "newest";
        }

        if (selection.StartRank == selection.EndRank)
        {
            return Ordinal(selection.StartRank) + " newest";
        }

        return Ordinal(selection.StartRank) + "–" + Ordinal(selection.EndRank) + " newest";
    }

    private static IComparer<ScanNode> ComparerFor(SearchQueryMatcher.SearchPickSelection selection)
        => selection.OldestFirst ? OldestFirstComparer.Instance : NewestFirstComparer.Instance;

    private static string Ordinal(int value)
    {
        // Endings 11 to 13 always take "th": 112 gives "112th", while 22 gives "22nd".
        var lastTwo = value % 100;
        if (lastTwo >= 11 && lastTwo <= 13)
        {
            return value + "th";
        }

        return (value % 10) switch
        {
            1 => value + "st",
            2 => value + "nd",
            3 => value + "rd",
            _ => value + "th"
        };
    }

    private sealed class NewestFirstComparer : IComparer<ScanNode>
    {
        public static readonly NewestFirstComparer Instance = new();

        /// <summary>
        /// Null nodes sort after every node, and a later LastModified sorts first.
        /// </summary>
        public int Compare(ScanNode? x, ScanNode? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return 1;
            }

            if (y is null)
            {
                return -1;
            }

            var byDate = y.LastModified.CompareTo(x.LastModified);
            if (byDate != 0)
            {
                return byDate;
            }

            // Breaking date ties by path gives a stable order, so BinarySearch placement and
            // slices repeat across runs.
            return StringComparer.OrdinalIgnoreCase.Compare(x.FullPath, y.FullPath);
        }
    }

    private sealed class OldestFirstComparer : IComparer<ScanNode>
    {
        public static readonly OldestFirstComparer Instance = new();

        /// <summary>
        /// Same null handling as the newest-first comparer, but an earlier LastModified sorts
        /// first.
        /// </summary>
        public int Compare(ScanNode? x, ScanNode? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return 1;
            }

            if (y is null)
            {
                return -1;
            }

            var byDate = x.LastModified.CompareTo(y.LastModified);
            if (byDate != 0)
            {
                return byDate;
            }

            return StringComparer.OrdinalIgnoreCase.Compare(x.FullPath, y.FullPath);
        }
    }
}
