/*
 * Supports incremental quick search display. It filters the rows already shown with a compiled
 * query and decides whether a new query merely appends space-separated terms to a completed one.
 * It also tells whether a fresh result set matches what is already on screen.
 */
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public static class QuickSearchPresentation
{
    public static IReadOnlyList<ScanNode> NarrowPathRows(IEnumerable<ScanNode> visible, string query)
    {
        // The query is compiled once into a predicate, and the result is copied to an array so
        // later changes to the source do not alter it.
        Func<ScanNode, bool> matches = SearchQueryMatcher.Compile(query);
        return visible.Where(matches).ToArray();
    }

    public static bool IsAdditionalFilter(string? completedQuery, string? newQuery)
    {
        if (string.IsNullOrWhiteSpace(completedQuery) || string.IsNullOrWhiteSpace(newQuery))
        {
            return false;
        }

        string prefix = completedQuery.TrimEnd();
        // The prefix must be followed by a space: "foo" to "foo bar" qualifies, "foo" to "foobar"
        // does not.
        if (!newQuery.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (SearchQueryMatcher.GetPickSelection(newQuery) != null
            || SearchQueryMatcher.HasPerModifier(newQuery)
            || SearchQueryMatcher.HasUnsupportedPerGrouping(newQuery))
        {
            return false;
        }

        // An odd quote count leaves a quote open in the prefix, so the added text could belong to
        // that quoted phrase.
        int quoteCount = prefix.Count(c => c == '"');
        if (quoteCount % 2 != 0)
        {
            return false;
        }

        return true;
    }

    public static bool AreSameRows(IEnumerable<ScanNode> visible, IReadOnlyList<ScanNode> incoming)
    {
        // Rows are matched by path regardless of order; a duplicate visible path, or more visible
        // rows than incoming ones, fails early.
        var byPath = new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase);
        foreach (ScanNode node in visible)
        {
            if (!byPath.TryAdd(node.FullPath, node))
            {
                return false;
            }

            if (byPath.Count > incoming.Count)
            {
                return false;
            }
        }

        if (byPath.Count != incoming.Count)
        {
            return false;
        }

        foreach (ScanNode row in incoming)
        {
            // Every displayed field must match exactly, except ParentPath, which ignores case like
            // the path key.
            if (!byPath.TryGetValue(row.FullPath, out ScanNode? existing)
                || existing.Name != row.Name
                || existing.IsDirectory != row.IsDirectory
                || existing.HasSizeMetadata != row.HasSizeMetadata
                || existing.SizeBytes != row.SizeBytes
                || existing.LastModified != row.LastModified
                || existing.FileCount != row.FileCount
                || existing.FolderCount != row.FolderCount
                || existing.PercentOfParent != row.PercentOfParent
                || existing.Note != row.Note
                || existing.RuleMatchReason != row.RuleMatchReason
                || !string.Equals(existing.ParentPath, row.ParentPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }
}
