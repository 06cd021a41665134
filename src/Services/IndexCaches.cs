using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// One scan-index folder row as an immutable cache value.
/// </summary>
/// <param name="Node">File-scan node for this folder.</param>
/// <param name="SavedUtc">UTC timestamp of the folder-index file containing this folder.</param>
public sealed record IndexedFolderCacheEntry(ScanNode Node, DateTime SavedUtc);

/// <summary>
/// Immutable all-index snapshot that consumers can share instead of rebuilding the indexed data.
/// </summary>
/// <param name="Items">UI/search projection rows over the cache-owned folder nodes. Do not mutate.</param>
/// <param name="FoldersByPath">Normalized path to cache-owned file-scan folder nodes.</param>
/// <param name="IndexedRootCount">Distinct scanned roots present in the snapshot.</param>
/// <param name="NewestSavedUtc">Newest index timestamp, or null when empty.</param>
/// <param name="FileBytes">Aggregate file bytes.</param>
/// <param name="FileCount">Aggregate file count.</param>
/// <param name="FolderCount">Folder count.</param>
/// <param name="RuleMatchBytes">Exact rule-matched file bytes.</param>
/// <param name="RuleMatchCount">Exact rule-matched file count.</param>
public sealed record AllIndexedSearchSnapshot(
    IReadOnlyList<ScanNode> Items,
    IReadOnlyDictionary<string, IndexedFolderCacheEntry> FoldersByPath,
    int IndexedRootCount,
    DateTime? NewestSavedUtc,
    long FileBytes,
    long FileCount,
    long FolderCount,
    long RuleMatchBytes,
    long RuleMatchCount)
{
    /// <summary>
    /// Resolves a path back to its cache-owned folder entry. Returns false when the path
    /// is not in the snapshot or cannot be normalized.
    /// </summary>
    public bool TryGetFolder(string path, out IndexedFolderCacheEntry? entry)
    {
        // Set before the try so the out value is defined on every path, including the catch.
        entry = null;
        try
        {
            // The lookup key must be normalized the same way the dictionary keys were, or
            // different spellings of the same folder would miss.
            var normalized = IndexStore.NormalizePath(path);
            if (FoldersByPath.TryGetValue(normalized, out var cached))
            {
                // Returns the snapshot's own entry, not a copy; its node is shared with other
                // consumers and must not be mutated.
                entry = cached;
                return true;
            }
        }
        catch
        {
            // Paths that cannot be normalized are treated as not found.
        }

        // Reached both on a miss and after a normalization failure, with entry still null.
        return false;
    }
}
