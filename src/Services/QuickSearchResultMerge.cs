/*
 * Combines quick search result lists into one capped list keyed by full path, ignoring case, and
 * folds any number of per-volume lists into it pairwise.
 */
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Merges qs: results from cached roots and MFT volume scans (saved endpoints win on path collisions).
/// </summary>
public static class QuickSearchResultMerge
{
    public static IReadOnlyList<ScanNode>? MergeRoot(
        IReadOnlyList<ScanNode>? saved,
        IReadOnlyList<ScanNode>? mft,
        int maxResults)
    {
        if (saved == null && mft == null)
        {
            return null;
        }

        // A maxResults of zero or less still allows one row.
        int limit = Math.Max(1, maxResults);
        var merged = new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase);

        if (saved != null)
        {
            foreach (ScanNode node in saved)
            {
                if (!string.IsNullOrWhiteSpace(node.FullPath))
                {
                    // Assignment is used, not TryAdd, so a repeated path within the saved list
                    // keeps its last occurrence without raising the count.
                    merged[node.FullPath] = node;
                }

                if (merged.Count >= limit)
                {
                    return merged.Values.ToArray();
                }
            }
        }

        if (mft != null)
        {
            foreach (ScanNode node in mft)
            {
                // Rows with blank paths are dropped, and an MFT row never replaces one already
                // present.
                if (string.IsNullOrWhiteSpace(node.FullPath) || merged.ContainsKey(node.FullPath))
                {
                    continue;
                }

                merged[node.FullPath] = node;
                if (merged.Count >= limit)
                {
                    break;
                }
            }
        }

        return merged.Values.ToArray();
    }

    public static IReadOnlyList<ScanNode>? MergeVolumes(
        IEnumerable<IReadOnlyList<ScanNode>?> volumeMatches,
        int maxResults)
    {
        IReadOnlyList<ScanNode>? merged = null;
        foreach (IReadOnlyList<ScanNode>? rows in volumeMatches)
        {
            if (rows == null)
            {
                continue;
            }

            // The running merge is passed as the saved list, so rows from earlier volumes win
            // collisions over later ones; all-null input returns null.
            merged = MergeRoot(merged, rows, maxResults);
        }

        return merged;
    }
}
