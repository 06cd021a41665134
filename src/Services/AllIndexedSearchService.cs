/*
 * Builds a searchable snapshot of every node under the enabled, indexed folders, with size, file,
 * folder and rule-match totals. With exactly one usable root, it gets a flat node list from one of
 * three places: the cached tree when the catalog is flagged dirty, the saved search catalog, or
 * the mutable root, which is then saved as a catalog. It then drops excluded nodes, rebuilds
 * totals for folders that contain an exclusion, and tags rule matches. If that path yields no
 * list, or there are several roots, it loads every configured root, prunes each tree, applies
 * rules, and merges nodes by path, keeping the most recently saved copy. Sizes are summed only
 * from files, with negative sizes counted as zero.
 */
using System.Linq;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class AllIndexedSearchService
{
    private readonly IndexStore _indexStore;

    public AllIndexedSearchService(IndexStore indexStore)
    {
        _indexStore = indexStore;
    }

    public async Task<AllIndexedSearchSnapshot> LoadAsync(
        IEnumerable<IndexedFolderSettings> configuredFolders,
        IReadOnlyList<CleanupRule> rules,
        IEnumerable<string>? excludedFolders = null,
        bool excludeWindowsRecycleBin = false,
        CancellationToken cancellationToken = default)
    {
        var exclusions = PathExclusionService.NormalizeExcludedFolders(excludedFolders);
        var configured = configuredFolders.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Path)).ToList();
        var configuredRoots = configured
            .Select(x =>
            {
                // Paths that fail normalization become empty and are filtered out below, so one
                // bad setting does not abort the load.
                try { return IndexStore.NormalizePath(x.Path); }
                catch { return string.Empty; }
            })
            .Where(x => !string.IsNullOrWhiteSpace(x) && _indexStore.Exists(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Fast path for a single root; if no node list is obtained here, control falls through to
        // the merge path below.
        if (configuredRoots.Count == 1)
        {
            IReadOnlyList<ScanNode>? indexedNodes = null;
            DateTime indexedSavedUtc = DateTime.MinValue;
            long indexedFolderCapacityHint = 16;

            var rootPath = configuredRoots[0];
            // When the catalog is flagged dirty and a cached mutable tree exists, the tree is
            // flattened while its Gate lock is held, and the lock is released before the other
            // fields are read.
            if (_indexStore.IsSearchCatalogDirty(rootPath) && _indexStore.TryGetCachedMutableRoot(rootPath, out var cachedRoot) && cachedRoot is not null)
            {
                lock (cachedRoot.Gate)
                    indexedNodes = cachedRoot.Root.DescendantsAndSelf().ToList();
                indexedSavedUtc = cachedRoot.SavedUtc;
                indexedFolderCapacityHint = Math.Max(16, cachedRoot.Root.FolderCount + 1);
            }
            else
            {
                var indexed = await _indexStore.LoadSearchCatalogAsync(rootPath, cancellationToken);
                if (indexed is not null)
                {
                    indexedNodes = indexed.Items;
                    indexedSavedUtc = indexed.SavedUtc;
                    // The catalog gives no folder count, so capacity is estimated as one folder
                    // per five items, with a floor of 16; for example, 1000 items give 200.
                    indexedFolderCapacityHint = Math.Max(16, indexed.Items.Count / 5);
                }
                else
                {
                    // With no saved catalog, the full tree is loaded and flattened, then written
                    // back as a catalog so a later call can take the catalog branch.
                    var migrated = await _indexStore.GetMutableRootAsync(rootPath, cancellationToken);
                    if (migrated is not null)
                    {
                        lock (migrated.Gate)
                            indexedNodes = migrated.Root.DescendantsAndSelf().ToList();
                        indexedSavedUtc = migrated.SavedUtc;
                        indexedFolderCapacityHint = Math.Max(16, migrated.Root.FolderCount + 1);
                        await _indexStore.SaveSearchCatalogAsync(migrated.Root, migrated.SavedUtc, cancellationToken);
                    }
                }
            }

            if (indexedNodes is not null)
            {
                long totalSize = 0;
                long fileCount = 0;
                long folderCount = 0;
                long ruleSize = 0;
                long ruleCount = 0;
                var nodes = new List<ScanNode>(indexedNodes.Count);
                var matchRule = RuleMatcher.Compile(rules);
                var effectiveExclusions = exclusions.ToList();
                if (excludeWindowsRecycleBin)
                    effectiveExclusions.Add(Path.Combine(configuredRoots[0], "$Recycle.Bin"));
                // Directories that are, or contain, an exclusion path have their size and counts
                // rebuilt from visible nodes, because their stored totals still include the
                // excluded content.
                var matchedFolderPaths = indexedNodes
                    .Where(x => x.IsDirectory && effectiveExclusions.Any(ex => IsSameOrParentSafe(x.FullPath, ex)))
                    .Select(x => x.FullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var totals = matchedFolderPaths
                    .ToDictionary(x => x, _ => (size: 0L, files: 0L, folders: 0L), StringComparer.OrdinalIgnoreCase);
                // The long hint is clamped to int range first, and the capacity is then capped at
                // 524288 entries.
                var indexedFolders = new Dictionary<string, IndexedFolderCacheEntry>(
                    Math.Min((int)Math.Min(int.MaxValue, indexedFolderCapacityHint), 524288),
                    StringComparer.OrdinalIgnoreCase);
                var visibleNodes = new List<ScanNode>(indexedNodes.Count);
                ulong scanCursor = 0;
                foreach (var node in indexedNodes)
                {
                    // Cancellation is checked once every 4096 nodes, whenever the low 12 bits of
                    // the counter are zero.
                    if ((scanCursor++ & 0xFFF) == 0)
                        cancellationToken.ThrowIfCancellationRequested();
                    if (exclusions.Count > 0 || excludeWindowsRecycleBin)
                    {
                        if (PathExclusionService.IsExcluded(node.FullPath, exclusions, excludeWindowsRecycleBin))
                            continue;
                    }

                    visibleNodes.Add(node);
                    // Each visible node below a matched folder adds to that folder's totals, and
                    // the folder itself is skipped so it does not count itself. For example, with
                    // C:\a\tmp excluded, a 10-byte file C:\a\x adds 1 file and 10 bytes to C:\a.
                    foreach (var folder in matchedFolderPaths)
                    {
                        if (!IsSameOrParentSafe(folder, node.FullPath) ||
                            string.Equals(folder, node.FullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // The tuple is a value copy, so it is written back to the dictionary after
                        // the increments.
                        var total = totals[folder];
                        if (node.IsDirectory)
                            total.folders++;
                        else
                        {
                            total.files++;
                            total.size += Math.Max(0, node.SizeBytes);
                        }
                        totals[folder] = total;
                    }
                }

                scanCursor = 0;
                foreach (var visibleNode in visibleNodes)
                {
                    if ((scanCursor++ & 0xFFF) == 0)
                        cancellationToken.ThrowIfCancellationRequested();
                    ScanNode node = visibleNode;
                    // Matched folders are replaced by a new ScanNode carrying the recomputed
                    // totals, which leaves the indexed node itself unchanged.
                    if (visibleNode.IsDirectory && totals.TryGetValue(visibleNode.FullPath, out var total))
                    {
                        node = new ScanNode
                        {
                            Name = visibleNode.Name,
                            FullPath = visibleNode.FullPath,
                            IsDirectory = true,
                            SizeBytes = total.size,
                            FileCount = total.files,
                            FolderCount = total.folders,
                            LastModified = visibleNode.LastModified,
                            Note = visibleNode.Note,
                            Parent = visibleNode.Parent,
                            PercentOfParent = visibleNode.PercentOfParent
                        };
                    }

                    node.RuleMatchReason = matchRule(node);
                    nodes.Add(node);

                    if (node.IsDirectory)
                    {
                        folderCount++;
                        // Folders whose totals were recomputed are kept out of the indexed-folder
                        // cache.
                        if (!totals.ContainsKey(node.FullPath))
                            indexedFolders[node.FullPath] = new IndexedFolderCacheEntry(node, indexedSavedUtc);
                    }
                    else
                    {
                        fileCount++;
                        totalSize += Math.Max(0, node.SizeBytes);
                    }

                    if (node.IsRuleMatch)
                    {
                        ruleCount++;
                        ruleSize += Math.Max(0, node.SizeBytes);
                    }
                }

                return new AllIndexedSearchSnapshot(
                    nodes,
                    indexedFolders,
                    1,
                    indexedSavedUtc,
                    totalSize,
                    fileCount,
                    folderCount,
                    ruleSize,
                    ruleCount);
            }
        }

        // Merge path, reached with several roots, with none, or when the single-root path found no
        // index data.
        var indexedRoots = await _indexStore.LoadConfiguredRootsAsync(configured, cancellationToken);
        var rootsToMerge = new List<IndexLoadResult>();
        var bestNodesByPath = new Dictionary<string, (ScanNode Node, DateTime SavedUtc)>(StringComparer.OrdinalIgnoreCase);
        foreach (var loaded in indexedRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Roots rejected by ApplyToTree are skipped and do not count toward the merged root
            // total.
            if (!PathExclusionService.ApplyToTree(loaded.Root, exclusions, excludeWindowsRecycleBin))
                continue;

            rootsToMerge.Add(loaded);
            RuleMatcher.Apply(loaded.Root, rules);

            ulong mergeScanCursor = 0;
            foreach (var node in loaded.Root.DescendantsAndSelf())
            {
                if ((mergeScanCursor++ & 0xFFF) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                // Because of >=, a later root with an equal or newer save time replaces the stored
                // node for the same path, so overlapping roots yield one node per path.
                if (!bestNodesByPath.TryGetValue(node.FullPath, out var existing) || loaded.SavedUtc >= existing.SavedUtc)
                    bestNodesByPath[node.FullPath] = (node, loaded.SavedUtc);
            }
        }

        long totalSizeBytes = 0;
        long fileCountValue = 0;
        long folderCountValue = 0;
        long ruleSizeBytes = 0;
        long ruleCountValue = 0;
        var nodesValue = new List<ScanNode>(bestNodesByPath.Count);
        var indexedFoldersValue = new Dictionary<string, IndexedFolderCacheEntry>(
            Math.Min(bestNodesByPath.Count, 524288),
            StringComparer.OrdinalIgnoreCase);

        foreach (var pair in bestNodesByPath)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var node = pair.Value.Node;
            nodesValue.Add(node);
            if (node.IsDirectory)
            {
                folderCountValue++;
                indexedFoldersValue[pair.Key] = new IndexedFolderCacheEntry(node, pair.Value.SavedUtc);
            }
            else
            {
                fileCountValue++;
                totalSizeBytes += Math.Max(0, node.SizeBytes);
            }

            if (node.IsRuleMatch)
            {
                ruleCountValue++;
                ruleSizeBytes += Math.Max(0, node.SizeBytes);
            }
        }

        return new AllIndexedSearchSnapshot(
            nodesValue,
            indexedFoldersValue,
            rootsToMerge.Count,
            rootsToMerge.Count == 0 ? null : rootsToMerge.Max(x => x.SavedUtc),
            totalSizeBytes,
            fileCountValue,
            folderCountValue,
            ruleSizeBytes,
            ruleCountValue);
    }

    /// <summary>
    /// Any exception from the path comparison is treated as "not related".
    /// </summary>
    private static bool IsSameOrParentSafe(string parent, string path)
    {
        try { return IndexStore.IsSameOrParent(parent, path); }
        catch { return false; }
    }
}
