using System.Collections.Concurrent;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public enum IndexState
{
    Ready,

    /// <summary>
    /// An older format, or the search catalogue is missing or older; the next refresh rebuilds it.
    /// </summary>
    Stale,

    /// <summary>
    /// The index file cannot be read.
    /// </summary>
    Damaged
}

/// <summary>
/// The header of a root's saved index.
/// </summary>
public sealed class IndexFile
{
    public IndexState State { get; init; }
}

/// <summary>
/// A root's tree held in memory and shared: read or change Root (for example through a
/// MutableIndexTree over it) only while holding Gate.
/// </summary>
public sealed class MutableIndexRoot
{
    public object Gate { get; } = new();
    public ScanNode Root { get; init; } = new();
    public DateTime SavedUtc { get; set; }
}

/// <summary>
/// One saved index per configured root (the full tree) plus its flat search catalogue (the
/// "sidecar"), under LocalApplicationData\FolderSpaceDetective\Indexes unless another directory is
/// given; and the in-memory trees and catalogues shared by the window, the live monitor and the
/// all-index snapshot.
/// </summary>
public sealed class IndexStore
{
    private const int IndexMagic = 0x49445346;
    private const int CatalogMagic = 0x43445346;
    private const int FormatVersion = 1;
    private const int CompactionThreshold = 16384;

    private readonly string _directory;
    private readonly ConcurrentDictionary<string, MutableIndexRoot> _mutableRoots = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Catalog> _catalogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    // One save at a time, so a cached root's save cannot land after a fresh tree's (SaveAsync).
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public IndexStore(string? directory = null)
    {
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderSpaceDetective", "Indexes");
    }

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

    public bool Exists(string rootPath) => File.Exists(IndexPath(NormalizePath(rootPath)));

    /// <summary>
    /// Null when the root has no index or its path is not valid. Ready needs the current format
    /// for both the index and its catalogue; an older or missing catalogue is Stale.
    /// </summary>
    public async Task<IndexFile?> LoadHeaderAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        string? key = TryNormalizePath(rootPath);
        if (key is null || !File.Exists(IndexPath(key)))
        {
            return null;
        }

        return await Task.Run(() =>
        {
            try
            {
                int? indexVersion = ReadVersion(IndexPath(key), IndexMagic);
                int? catalogVersion = File.Exists(CatalogPath(key)) ? ReadVersion(CatalogPath(key), CatalogMagic) : null;
                return new IndexFile
                {
                    State = indexVersion is null ? IndexState.Damaged
                        : indexVersion == FormatVersion && catalogVersion == FormatVersion ? IndexState.Ready
                        : IndexState.Stale
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new IndexFile { State = IndexState.Damaged };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the full tree and its search catalogue for root.FullPath, and makes the catalogue
    /// the one later searches read.
    /// </summary>
    public async Task SaveAsync(ScanNode root, CancellationToken cancellationToken = default)
    {
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            await WriteIndexAsync(root, cancellationToken);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Saves a cached root's tree only while it is still the one cached for its path: once a
    /// fresh tree of that root has been saved (a rescan), this tree is out of date and nothing is
    /// written (false).
    /// </summary>
    public async Task<bool> SaveAsync(MutableIndexRoot mutable, CancellationToken cancellationToken = default)
    {
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            if (!_mutableRoots.TryGetValue(NormalizePath(mutable.Root.FullPath), out var cached) || !ReferenceEquals(cached, mutable))
            {
                return false;
            }

            await WriteIndexAsync(mutable.Root, cancellationToken);
            return true;
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private async Task WriteIndexAsync(ScanNode root, CancellationToken cancellationToken)
    {
        string key = NormalizePath(root.FullPath);
        var (cached, catalog, generation, rows) = Capture(key, root);
        var savedUtc = DateTime.UtcNow;
        await WriteAsync(IndexPath(key), IndexMagic, key, savedUtc, rows, cancellationToken);
        await WriteAsync(CatalogPath(key), CatalogMagic, key, savedUtc, rows, cancellationToken);
        if (cached is not null)
        {
            cached.SavedUtc = savedUtc;
        }
        else
        {
            // Another tree was saved, so a cached one for this root is out of date.
            _mutableRoots.TryRemove(key, out _);
        }

        SetCatalog(catalog, rows, savedUtc, generation);
    }

    /// <summary>
    /// Loads the saved tree of the deepest enabled configured root holding path and returns the
    /// folder at path, detached from its parent.
    /// </summary>
    public async Task<IndexLoadResult?> TryLoadBestAsync(string path, IEnumerable<IndexedFolderSettings> configured, CancellationToken cancellationToken = default)
    {
        string target = NormalizePath(path);
        foreach (string key in EnabledRoots(configured).Where(x => IsSameOrParent(x, target) && Exists(x)).OrderByDescending(x => x.Length))
        {
            var loaded = await ReadTreeAsync(key, cancellationToken);
            var node = loaded is null ? null : FindNode(loaded.Value.Root, target);
            if (node is not null)
            {
                node.Parent = null;
                return new IndexLoadResult(node, key, loaded!.Value.SavedUtc);
            }
        }

        return null;
    }

    /// <summary>
    /// One tree per enabled configured root with an index, each the caller's own copy: a cached
    /// mutable root is copied under its gate, any other is read from disk.
    /// </summary>
    public async Task<IReadOnlyList<IndexLoadResult>> LoadConfiguredRootsAsync(IEnumerable<IndexedFolderSettings> configured, CancellationToken cancellationToken = default)
    {
        var results = new List<IndexLoadResult>();
        foreach (string key in EnabledRoots(configured))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_mutableRoots.TryGetValue(key, out var cached))
            {
                ScanNode copy;
                lock (cached.Gate) copy = Copy(cached.Root, deep: true);
                results.Add(new IndexLoadResult(copy, key, cached.SavedUtc));
            }
            else if (Exists(key) && await ReadTreeAsync(key, cancellationToken) is { } loaded)
            {
                results.Add(new IndexLoadResult(loaded.Root, key, loaded.SavedUtc));
            }
        }

        return results;
    }

    /// <summary>
    /// The shared in-memory tree of a root, read from its index once and then kept until released.
    /// Null when the root has no readable index.
    /// </summary>
    public async Task<MutableIndexRoot?> GetMutableRootAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        string key = NormalizePath(rootPath);
        if (_mutableRoots.TryGetValue(key, out var cached))
        {
            return cached;
        }

        await _loadGate.WaitAsync(cancellationToken);
        try
        {
            if (_mutableRoots.TryGetValue(key, out cached))
            {
                return cached;
            }

            var loaded = Exists(key) ? await ReadTreeAsync(key, cancellationToken) : null;
            if (loaded is null)
            {
                return null;
            }

            cached = new MutableIndexRoot { Root = loaded.Value.Root, SavedUtc = loaded.Value.SavedUtc };
            _mutableRoots[key] = cached;
            return cached;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    public bool TryGetCachedMutableRoot(string rootPath, out MutableIndexRoot? cached)
    {
        cached = null;
        string? key = TryNormalizePath(rootPath);
        return key is not null && _mutableRoots.TryGetValue(key, out cached);
    }

    /// <summary>
    /// Copies of the catalogue rows with any live changes applied, linked into their tree;
    /// null when the root has no catalogue.
    /// </summary>
    public async Task<SearchCatalogLoadResult?> LoadSearchCatalogAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        var catalog = await GetCatalogAsync(NormalizePath(rootPath), cancellationToken);
        return catalog is null ? null : new SearchCatalogLoadResult(Linked(Effective(catalog)), catalog.SavedUtc);
    }

    /// <summary>
    /// Rows are kept flat (live changes come as loose rows), so each copy is linked to the copy of
    /// its parent folder by path, children largest first as the scanner keeps them.
    /// </summary>
    private static List<ScanNode> Linked(IReadOnlyList<ScanNode> rows)
    {
        var copies = rows.Select(x => Copy(x, deep: false, withChildren: false)).ToList();
        var folders = new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase);
        foreach (ScanNode node in copies.Where(x => x.IsDirectory))
        {
            folders.TryAdd(node.FullPath, node);
        }

        // A stable sort keeps the saved order between rows of equal size.
        foreach (ScanNode node in copies.OrderByDescending(x => x.SizeBytes))
        {
            if (folders.TryGetValue(node.ParentPath, out var parent))
            {
                node.Parent = parent;
                parent.Children.Add(node);
            }
        }

        return copies;
    }

    /// <summary>
    /// The cached mutable root that root is (if any), the root's catalogue with its generation
    /// before the copy, and the copied rows.
    /// </summary>
    private (MutableIndexRoot? Cached, Catalog Catalog, long Generation, List<(ScanNode Node, int Parent)> Rows) Capture(string key, ScanNode root)
    {
        var cached = _mutableRoots.TryGetValue(key, out var found) && ReferenceEquals(found.Root, root) ? found : null;
        var catalog = _catalogs.GetOrAdd(key, _ => new Catalog());
        long generation;
        lock (catalog.Gate) generation = catalog.Generation;
        List<(ScanNode Node, int Parent)> rows;
        lock (cached?.Gate ?? new object()) rows = Snapshot(root);
        return (cached, catalog, generation, rows);
    }

    public async Task SaveSearchCatalogAsync(ScanNode root, DateTime savedUtc, CancellationToken cancellationToken = default)
    {
        string key = NormalizePath(root.FullPath);
        var (cached, catalog, generation, rows) = Capture(key, root);
        await WriteAsync(CatalogPath(key), CatalogMagic, key, savedUtc, rows, cancellationToken);
        SetCatalog(catalog, rows, savedUtc, generation);
    }

    /// <summary>
    /// The per-root search of Quick Search. Null when the root's index is not Ready or it has no
    /// catalogue. Without pick: at most maxResults rows in catalogue order; with pick: the
    /// candidates SearchResultPicker needs for the final choice across roots. Exclusions come in
    /// through candidateFilter; matchRule, when given, sets each row's rule match.
    /// </summary>
    public async Task<IReadOnlyList<ScanNode>?> SearchCatalogAsync(string rootPath, string query, CancellationToken cancellationToken, int maxResults, bool excludeWindowsRecycleBin, Func<ScanNode, bool>? candidateFilter, Func<ScanNode, string?>? matchRule)
    {
        IndexFile? header = await LoadHeaderAsync(rootPath, cancellationToken);
        var catalog = header?.State == IndexState.Ready ? await GetCatalogAsync(NormalizePath(rootPath), cancellationToken) : null;
        if (catalog is null)
        {
            return null;
        }

        var items = Effective(catalog);
        var matches = SearchQueryMatcher.Compile(query);
        var pick = SearchQueryMatcher.GetPickSelection(query);
        bool perName = pick is not null && SearchQueryMatcher.UsesPerNameGrouping(query);
        return await Task.Run(() =>
        {
            var result = new List<ScanNode>();
            var byName = new Dictionary<string, List<ScanNode>>(StringComparer.OrdinalIgnoreCase);
            int scanned = 0;
            foreach (ScanNode node in items)
            {
                if ((scanned++ & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (!matches(node)
                    || (excludeWindowsRecycleBin && PathExclusionService.IsInWindowsRecycleBin(node.FullPath))
                    || (candidateFilter is not null && !candidateFilter(node)))
                {
                    continue;
                }

                if (pick is null)
                {
                    result.Add(node);
                    if (result.Count >= maxResults) break;
                }
                else if (perName)
                {
                    SearchResultPicker.AddCandidatePerName(byName, node, pick);
                }
                else
                {
                    SearchResultPicker.AddCandidate(result, node, pick);
                }
            }

            // Rows go out as copies, so a caller setting RuleMatchReason leaves the catalogue alone.
            var chosen = perName ? SearchResultPicker.FlattenPerNameCandidates(byName) : result;
            return chosen
                .Select(node =>
                {
                    var row = Copy(node, deep: false, withChildren: false);
                    if (matchRule is not null) row.RuleMatchReason = matchRule(row);
                    return row;
                })
                .ToList();
        }, cancellationToken);
    }

    public bool IsSearchCatalogDirty(string rootPath)
    {
        string? key = TryNormalizePath(rootPath);
        return key is not null && _catalogs.TryGetValue(key, out var catalog) && catalog.Dirty;
    }

    /// <summary>
    /// Live changes for later searches and loads: upserts add or replace rows by path, and each
    /// removed path takes its whole subtree with it. The catalogue is dirty until saved again.
    /// </summary>
    public void ApplySearchCatalogDelta(string rootPath, IReadOnlyCollection<ScanNode> upserts, IReadOnlyCollection<string> removedPaths)
    {
        var catalog = _catalogs.GetOrAdd(NormalizePath(rootPath), _ => new Catalog());
        lock (catalog.Gate)
        {
            foreach (string removed in removedPaths)
            {
                string prefix = TryNormalizePath(removed) ?? removed;
                foreach (string path in catalog.Upserts.Keys.Where(x => IsSameOrParent(prefix, x)).ToList())
                {
                    catalog.Upserts.Remove(path);
                }

                catalog.Removed.Add(prefix);
            }

            foreach (ScanNode node in upserts)
            {
                catalog.Upserts[node.FullPath] = Copy(node, deep: false, withChildren: false);
            }

            catalog.Changes += upserts.Count + removedPaths.Count;
            catalog.Generation++;
            catalog.Dirty = true;
        }
    }

    /// <summary>
    /// Once enough live changes have built up, folds them into the catalogue and rewrites its file
    /// in the background, the same idea as MutableIndexTree's snapshot rebuild.
    /// </summary>
    public void ScheduleSearchCatalogCompactionIfNeeded(string rootPath)
    {
        string? key = TryNormalizePath(rootPath);
        if (key is null || !_catalogs.TryGetValue(key, out var catalog))
        {
            return;
        }

        long generation;
        lock (catalog.Gate)
        {
            if (!catalog.Dirty || catalog.Items is null || catalog.Changes < CompactionThreshold || catalog.Compacting)
            {
                return;
            }

            catalog.Compacting = true;
            generation = catalog.Generation;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                var rows = Effective(catalog).Select(x => (x, -1)).ToList();
                await WriteAsync(CatalogPath(key), CatalogMagic, key, catalog.SavedUtc, rows, CancellationToken.None);
                SetCatalog(catalog, rows, catalog.SavedUtc, generation);
            }
            catch
            {
                // The changes stay in memory; the next save writes them.
            }
            finally
            {
                lock (catalog.Gate) catalog.Compacting = false;
            }
        });
    }

    /// <summary>
    /// Drops the cached full trees of every root not in rootsToKeep; catalogues stay cached.
    /// </summary>
    public void ReleaseRecentRootsExcept(IEnumerable<string> rootsToKeep)
    {
        var keep = new HashSet<string>(rootsToKeep.Select(TryNormalizePath).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (string key in _mutableRoots.Keys.Where(x => !keep.Contains(x)).ToList())
        {
            _mutableRoots.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// A copy of the folder at path, with its whole subtree, from a cached in-memory root of an
    /// enabled configured folder. includeDescendants names the view chosen, but the window may
    /// switch views without loading again, so the copy holds what either view shows. Null when no
    /// cached root holds it.
    /// </summary>
    public Task<IndexLoadResult?> TrySnapshotCachedPathAsync(string path, IEnumerable<IndexedFolderSettings> configured, bool includeDescendants)
    {
        string? target = TryNormalizePath(path);
        var roots = EnabledRoots(configured).ToList();
        return Task.Run(() =>
        {
            if (target is null)
            {
                return null;
            }

            foreach (string key in roots.Where(x => IsSameOrParent(x, target)).OrderByDescending(x => x.Length))
            {
                if (!_mutableRoots.TryGetValue(key, out var cached))
                {
                    continue;
                }

                lock (cached.Gate)
                {
                    var node = FindNode(cached.Root, target);
                    if (node is not null)
                    {
                        return new IndexLoadResult(Copy(node, deep: true), key, cached.SavedUtc);
                    }
                }
            }

            return null;
        });
    }

    /// <summary>
    /// Loads the search catalogues of the enabled roots so the first search need not read them.
    /// </summary>
    public async Task WarmSearchAcceleratorsAsync(IEnumerable<IndexedFolderSettings> folders, CancellationToken cancellationToken = default)
    {
        foreach (string key in EnabledRoots(folders))
        {
            try
            {
                await GetCatalogAsync(key, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A root whose catalogue cannot be read is simply not warmed.
            }
        }
    }

    private async Task<Catalog?> GetCatalogAsync(string key, CancellationToken cancellationToken)
    {
        var catalog = _catalogs.GetOrAdd(key, _ => new Catalog());
        if (catalog.Items is not null)
        {
            return catalog;
        }

        var loaded = File.Exists(CatalogPath(key)) ? await ReadAsync(CatalogPath(key), CatalogMagic, cancellationToken) : null;
        if (loaded is null)
        {
            return null;
        }

        lock (catalog.Gate)
        {
            if (catalog.Items is null)
            {
                catalog.Items = loaded.Value.Nodes;
                catalog.SavedUtc = loaded.Value.SavedUtc;
            }
        }

        return catalog;
    }

    /// <summary>
    /// The rows hidden by neither a removed path nor a newer upsert, then the upserts.
    /// </summary>
    private static IReadOnlyList<ScanNode> Effective(Catalog catalog)
    {
        IReadOnlyList<ScanNode> items;
        Dictionary<string, ScanNode> upserts;
        List<string> removed;
        lock (catalog.Gate)
        {
            items = (IReadOnlyList<ScanNode>?)catalog.Items ?? Array.Empty<ScanNode>();
            if (catalog.Upserts.Count == 0 && catalog.Removed.Count == 0)
            {
                return items;
            }

            upserts = new Dictionary<string, ScanNode>(catalog.Upserts, StringComparer.OrdinalIgnoreCase);
            removed = catalog.Removed.ToList();
        }

        return items
            .Where(x => !upserts.ContainsKey(x.FullPath) && !removed.Any(prefix => IsSameOrParent(prefix, x.FullPath)))
            .Concat(upserts.Values)
            .ToList();
    }

    /// <summary>
    /// Live changes made after generation was taken are not in rows, so they are kept.
    /// </summary>
    private static void SetCatalog(Catalog catalog, List<(ScanNode Node, int Parent)> rows, DateTime savedUtc, long generation)
    {
        lock (catalog.Gate)
        {
            catalog.Items = rows.Select(x => x.Node).ToList();
            catalog.SavedUtc = savedUtc;
            if (catalog.Generation == generation)
            {
                catalog.Upserts.Clear();
                catalog.Removed.Clear();
                catalog.Changes = 0;
                catalog.Dirty = false;
            }
        }
    }

    private static ScanNode? FindNode(ScanNode root, string target)
    {
        ScanNode? node = root;
        while (node is not null && !string.Equals(node.FullPath, target, StringComparison.OrdinalIgnoreCase))
        {
            node = node.Children.FirstOrDefault(x => x.IsDirectory && IsSameOrParent(x.FullPath, target));
        }

        return node;
    }

    private static ScanNode Copy(ScanNode source, bool deep, bool withChildren = true)
    {
        var copy = new ScanNode
        {
            Name = source.Name,
            FullPath = source.FullPath,
            IsDirectory = source.IsDirectory,
            SizeBytes = source.SizeBytes,
            FileCount = source.FileCount,
            FolderCount = source.FolderCount,
            LastModified = source.LastModified,
            Note = source.Note,
            PercentOfParent = source.PercentOfParent,
            RuleMatchReason = source.RuleMatchReason,
            HasSizeMetadata = source.HasSizeMetadata
        };
        if (withChildren)
        {
            foreach (ScanNode child in source.Children)
            {
                var childCopy = Copy(child, deep, deep);
                childCopy.Parent = copy;
                copy.Children.Add(childCopy);
            }
        }

        return copy;
    }

    /// <summary>
    /// Flat copies in pre-order, each with the index of its parent row (-1 for the root).
    /// </summary>
    private static List<(ScanNode Node, int Parent)> Snapshot(ScanNode root)
    {
        var rows = new List<(ScanNode Node, int Parent)>();
        var stack = new Stack<(ScanNode Node, int Parent)>();
        stack.Push((root, -1));
        while (stack.Count > 0)
        {
            var (node, parent) = stack.Pop();
            int index = rows.Count;
            rows.Add((Copy(node, deep: false, withChildren: false), parent));
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                stack.Push((node.Children[i], index));
            }
        }

        return rows;
    }

    private async Task<(ScanNode Root, DateTime SavedUtc)?> ReadTreeAsync(string key, CancellationToken cancellationToken)
    {
        var loaded = await ReadAsync(IndexPath(key), IndexMagic, cancellationToken);
        if (loaded is null || loaded.Value.Nodes.Count == 0)
        {
            return null;
        }

        var (nodes, parents, savedUtc) = loaded.Value;
        for (int i = 1; i < nodes.Count; i++)
        {
            // Parent is not saved with a node, so the links are made again here.
            ScanNode parent = nodes[parents[i]];
            nodes[i].Parent = parent;
            parent.Children.Add(nodes[i]);
        }

        return (nodes[0], savedUtc);
    }

    private async Task WriteAsync(string path, int magic, string key, DateTime savedUtc, List<(ScanNode Node, int Parent)> rows, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_directory);
        // Written to a unique temporary file and moved into place only when complete, as
        // FastNtfsIndex does, so a reader never sees half a file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await Task.Run(() =>
            {
                using var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.SequentialScan);
                using var writer = new BinaryWriter(file, System.Text.Encoding.UTF8, leaveOpen: true);
                writer.Write(magic);
                writer.Write(FormatVersion);
                writer.Write(key);
                writer.Write(savedUtc.Ticks);
                writer.Write(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    if ((i & 8191) == 0) cancellationToken.ThrowIfCancellationRequested();
                    var (node, parent) = rows[i];
                    writer.Write(parent);
                    writer.Write(node.Name);
                    writer.Write(node.FullPath);
                    writer.Write(node.IsDirectory);
                    writer.Write(node.SizeBytes);
                    writer.Write(node.FileCount);
                    writer.Write(node.FolderCount);
                    writer.Write(node.LastModified.ToBinary());
                    writer.Write(node.Note ?? string.Empty);
                    writer.Write(node.PercentOfParent);
                    writer.Write(node.RuleMatchReason ?? string.Empty);
                    writer.Write(node.HasSizeMetadata);
                }

                writer.Flush();
                file.Flush(true);
            }, cancellationToken);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Null when the file is not of this kind or version, or is cut short.
    /// </summary>
    private static Task<(List<ScanNode> Nodes, int[] Parents, DateTime SavedUtc)?> ReadAsync(string path, int magic, CancellationToken cancellationToken)
        => Task.Run<(List<ScanNode>, int[], DateTime)?>(() =>
        {
            try
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 256 * 1024, FileOptions.SequentialScan);
                using var reader = new BinaryReader(file, System.Text.Encoding.UTF8);
                if (reader.ReadInt32() != magic || reader.ReadInt32() != FormatVersion) return null;
                reader.ReadString();
                var savedUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                int count = reader.ReadInt32();
                var nodes = new List<ScanNode>(Math.Max(0, count));
                var parents = new int[Math.Max(0, count)];
                for (int i = 0; i < count; i++)
                {
                    if ((i & 8191) == 0) cancellationToken.ThrowIfCancellationRequested();
                    parents[i] = reader.ReadInt32();
                    var node = new ScanNode
                    {
                        Name = reader.ReadString(),
                        FullPath = reader.ReadString(),
                        IsDirectory = reader.ReadBoolean(),
                        SizeBytes = reader.ReadInt64(),
                        FileCount = reader.ReadInt64(),
                        FolderCount = reader.ReadInt64(),
                        LastModified = DateTime.FromBinary(reader.ReadInt64())
                    };
                    string note = reader.ReadString();
                    node.Note = note.Length == 0 ? null : note;
                    node.PercentOfParent = reader.ReadDouble();
                    string reason = reader.ReadString();
                    node.RuleMatchReason = reason.Length == 0 ? null : reason;
                    node.HasSizeMetadata = reader.ReadBoolean();
                    if (parents[i] >= i || (i > 0 && parents[i] < 0 && magic == IndexMagic)) return null;
                    nodes.Add(node);
                }

                return (nodes, parents, savedUtc);
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or InvalidDataException or ArgumentException)
            {
                return null;
            }
        }, cancellationToken);

    /// <summary>
    /// The format version, or null when the file is not of this kind.
    /// </summary>
    private static int? ReadVersion(string path, int magic)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        using var reader = new BinaryReader(file, System.Text.Encoding.UTF8);
        try
        {
            return reader.ReadInt32() == magic ? reader.ReadInt32() : null;
        }
        catch (EndOfStreamException)
        {
            return null;
        }
    }

    private IEnumerable<string> EnabledRoots(IEnumerable<IndexedFolderSettings> configured)
        => configured
            .Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Path))
            .Select(x => TryNormalizePath(x.Path))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// NormalizePath, or null for a path that is not valid.
    /// </summary>
    public static string? TryNormalizePath(string path)
    {
        try { return NormalizePath(path); }
        catch { return null; }
    }

    /// <summary>
    /// Files are named by a hash of the upper-cased root path, so any path gives a valid name.
    /// </summary>
    private string IndexPath(string key) => Path.Combine(_directory, FileKey(key) + ".index");

    private string CatalogPath(string key) => Path.Combine(_directory, FileKey(key) + ".catalog");

    private static string FileKey(string key)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key.ToUpperInvariant())))[..32];

    /// <summary>
    /// A root's catalogue rows and the live changes not yet saved into them.
    /// </summary>
    private sealed class Catalog
    {
        public object Gate { get; } = new();
        public List<ScanNode>? Items { get; set; }
        public DateTime SavedUtc { get; set; }
        public Dictionary<string, ScanNode> Upserts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Removed { get; } = new();
        public bool Dirty { get; set; }
        public bool Compacting { get; set; }
        public int Changes { get; set; }
        public long Generation { get; set; }
    }
}
