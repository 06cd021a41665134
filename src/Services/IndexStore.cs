using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public enum IndexState
{
    Missing,
    Ready,
    Stale
}

public sealed class IndexFile
{
    public IndexState State { get; init; }
}

public sealed class MutableIndexRoot
{
    public object Gate { get; } = new();
    public ScanNode Root { get; init; } = new();
    public DateTime SavedUtc { get; set; }
}

public sealed class IndexStore
{
    public IndexStore(string? directory = null) { }
    /// <summary>
    /// A full path without trailing separators, except that a volume root keeps its own ("C:\\").
    /// Throws on a path that is not valid.
    /// </summary>
    public static string NormalizePath(string path)
    {
        string full = Path.GetFullPath(path.Trim().Trim('"'));
        string? root = Path.GetPathRoot(full);
        string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return !string.IsNullOrEmpty(root) && trimmed.Length < root.Length ? root : trimmed;
    }

    /// <summary>
    /// True when path is parent or lies below it, by whole segments and ignoring case.
    /// </summary>
    public static bool IsSameOrParent(string parent, string path)
    {
        string normalizedParent = NormalizePath(parent);
        string normalizedPath = NormalizePath(path);
        if (string.Equals(normalizedParent, normalizedPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string prefix = Path.EndsInDirectorySeparator(normalizedParent) ? normalizedParent : normalizedParent + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
    public bool Exists(string rootPath) => throw new NotImplementedException();
    public Task<IndexFile?> LoadHeaderAsync(string rootPath, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SaveAsync(ScanNode root, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IndexLoadResult?> TryLoadBestAsync(string path, IEnumerable<IndexedFolderSettings> configured, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<IndexLoadResult>> LoadConfiguredRootsAsync(IEnumerable<IndexedFolderSettings> configured, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<MutableIndexRoot?> GetMutableRootAsync(string rootPath, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public bool TryGetCachedMutableRoot(string rootPath, out MutableIndexRoot? cached) => throw new NotImplementedException();
    public Task<SearchCatalogLoadResult?> LoadSearchCatalogAsync(string rootPath, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SaveSearchCatalogAsync(ScanNode root, DateTime savedUtc, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<ScanNode>?> SearchCatalogAsync(string rootPath, string query, CancellationToken cancellationToken, int maxResults, bool excludeWindowsRecycleBin, Func<ScanNode, bool>? candidateFilter, Func<ScanNode, string?>? matchRule) => throw new NotImplementedException();
    public Task<IReadOnlyList<ScanNode>?> SearchCatalogAsync(string rootPath, IndexFile header, IReadOnlyCollection<CleanupRule> rules, IEnumerable<string>? excludedFolders, string query, CancellationToken cancellationToken, bool excludeWindowsRecycleBin, Func<ScanNode, string?> matchRule, int maxResults, Func<ScanNode, bool>? candidateFilter) => throw new NotImplementedException();
    public bool IsSearchCatalogDirty(string rootPath) => throw new NotImplementedException();
    public void ApplySearchCatalogDelta(string rootPath, IReadOnlyCollection<ScanNode> upserts, IReadOnlyCollection<string> removedPaths) => throw new NotImplementedException();
    public void ScheduleSearchCatalogCompactionIfNeeded(string rootPath) => throw new NotImplementedException();
    public void ReleaseRecentRootsExcept(IEnumerable<string> rootsToKeep) => throw new NotImplementedException();
    public Task<IndexLoadResult?> TrySnapshotCachedPathAsync(string path, IEnumerable<IndexedFolderSettings> configured, bool includeDescendants) => throw new NotImplementedException();
    public Task WarmSearchAcceleratorsAsync(IEnumerable<IndexedFolderSettings> folders, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
