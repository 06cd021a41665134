using System.Collections.Concurrent;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Folder suggestions for the path box: folders of the current scan and, when allowed, of the
/// saved indexes, matched and ranked by the path-box query (FolderPathQueryMatcher), with excluded
/// folders left out.
/// </summary>
public sealed class FolderPathAutocompleteService
{
    private const string CurrentScanSource = "Current scan";
    private const string SavedIndexSource = "Saved index";

    private readonly IndexStore _indexStore;

    /// <summary>
    /// The folders of each saved index by normalized root, read from its search catalogue.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<FolderIndexEntry>> _savedFolders = new(StringComparer.OrdinalIgnoreCase);

    public FolderPathAutocompleteService(IndexStore indexStore)
    {
        _indexStore = indexStore;
    }

    /// <summary>
    /// At most limit suggestions, best first; a folder in both the scan and a saved index is
    /// listed once, from the scan.
    /// </summary>
    public async Task<IReadOnlyList<FolderPathSuggestion>> SearchAsync(string query, ScanNode? currentRoot, IEnumerable<IndexedFolderSettings> indexedFolders, bool useSavedIndexes, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, int limit, CancellationToken cancellationToken)
    {
        var compiled = FolderPathQueryMatcher.Compile(query);
        var exclusions = PathExclusionService.NormalizeExcludedFolders(excludedFolders);
        var candidates = new List<(string Path, long Size, string Source)>();
        if (currentRoot is not null)
        {
            candidates.AddRange(await Task.Run(
                () => currentRoot.DescendantsAndSelf().Where(x => x.IsDirectory).Select(x => (x.FullPath, x.SizeBytes, CurrentScanSource)).ToList(),
                cancellationToken));
        }

        if (useSavedIndexes)
        {
            foreach (var folders in await LoadSavedFoldersAsync(indexedFolders, cancellationToken))
            {
                candidates.AddRange(folders.Select(x => (x.FullPath, x.SizeBytes, SavedIndexSource)));
            }
        }

        return await Task.Run(() =>
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scored = new List<(FolderPathSuggestion Suggestion, int Score)>();
            int checkedCount = 0;
            foreach (var (path, size, source) in candidates)
            {
                if ((checkedCount++ & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (compiled.TryScore(path, out int score)
                    && !PathExclusionService.IsExcluded(path, exclusions, excludeWindowsRecycleBin)
                    && seen.Add(path))
                {
                    scored.Add((new FolderPathSuggestion(path, size, source), score));
                }
            }

            return scored
                .OrderBy(x => x.Score)
                .ThenBy(x => x.Suggestion.FullPath, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .Select(x => x.Suggestion)
                .ToList();
        }, cancellationToken);
    }

    public async Task WarmSavedIndexCacheAsync(IEnumerable<IndexedFolderSettings> folders, CancellationToken cancellationToken = default)
    {
        await LoadSavedFoldersAsync(folders, cancellationToken);
    }

    /// <summary>
    /// Called after an index is saved, so the next search reads the folders again.
    /// </summary>
    public void InvalidateCaches() => _savedFolders.Clear();

    private async Task<List<IReadOnlyList<FolderIndexEntry>>> LoadSavedFoldersAsync(IEnumerable<IndexedFolderSettings> folders, CancellationToken cancellationToken)
    {
        var result = new List<IReadOnlyList<FolderIndexEntry>>();
        foreach (var folder in folders.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Path)))
        {
            string root;
            try { root = IndexStore.NormalizePath(folder.Path); }
            catch { continue; }
            if (!_savedFolders.TryGetValue(root, out var entries))
            {
                var catalog = _indexStore.Exists(root) ? await _indexStore.LoadSearchCatalogAsync(root, cancellationToken) : null;
                if (catalog is null) continue;
                entries = catalog.Items.Where(x => x.IsDirectory).Select(x => new FolderIndexEntry(x.FullPath, x.SizeBytes)).ToList();
                _savedFolders[root] = entries;
            }

            result.Add(entries);
        }

        return result;
    }
}
