/*
 * Keeps an in-memory tree of folder and file nodes in step with live file-system changes.
 * Alongside the tree it keeps a case-insensitive path lookup and a per-extension file index. On
 * success, each public mutation detaches or attaches nodes under an already indexed parent, pushes
 * size and count deltas up the ancestor chain, and re-sorts the parent's children by size with
 * fresh percentages. It then reports the touched nodes and removed paths in a LiveIndexMutation.
 * Search enumeration reads a flat snapshot array overlaid with upserted and deleted paths, which
 * are recorded under a lock with a rising generation number. Once the overlays grow large and
 * changes have paused, a single background task rebuilds the snapshot from the lookup.
 */
using System.Collections.Concurrent;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class MutableIndexTree
{
    /// <summary>
    /// Combined count of pending upserts and deletions at which a background snapshot rebuild is
    /// requested.
    /// </summary>
    private const int SearchSnapshotRebuildThreshold = 16384;
    /// <summary>
    /// The rebuild waits until no change has been tracked for this long, so a burst of changes
    /// leads to one rebuild after it ends.
    /// </summary>
    private static readonly TimeSpan SearchSnapshotRebuildQuietPeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Keys are normalized paths compared without case, so differently cased spellings of a path
    /// reach the same node; holds every node, directories included.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScanNode> _byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an extension, with the leading dot that Path.GetExtension returns, to normalized path
    /// and file node; directories and extensionless files never appear here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ScanNode>> _filesByExtension = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards all the search snapshot fields below; the two concurrent dictionaries above are not
    /// covered by it.
    /// </summary>
    private readonly object _searchSnapshotGate = new();
    /// <summary>
    /// Replaced as a whole and never changed in place, so an enumeration holding an older array
    /// keeps a consistent view.
    /// </summary>
    private SearchSnapshotEntry[] _searchSnapshot = Array.Empty<SearchSnapshotEntry>();
    /// <summary>
    /// Nodes added or replaced since the snapshot, with the generation at which each was recorded;
    /// a path sits in at most one of this map and the deleted map.
    /// </summary>
    private readonly Dictionary<string, SearchSnapshotUpsert> _searchSnapshotUpserts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _searchSnapshotDeletedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rises on every tracked change and lets a rebuild tell which overlay entries its copy of the
    /// lookup already reflects.
    /// </summary>
    private long _searchSnapshotGeneration;
    private int _searchSnapshotChanges;
    /// <summary>
    /// UTC ticks of the last tracked change; zero after a full RebuildLookup means none since.
    /// </summary>
    private long _searchSnapshotLastMutationUtcTicks;
    /// <summary>
    /// Flag set to 1 with Interlocked while a rebuild task is running, so at most one runs at a
    /// time.
    /// </summary>
    private int _searchSnapshotRebuildScheduled;
    /// <summary>
    /// True only while RebuildLookup runs, since it builds a complete snapshot itself.
    /// </summary>
    private bool _suppressSearchSnapshotTracking;

    public MutableIndexTree(ScanNode root, Action<long, long, string>? loadProgress = null)
    {
        Root = root;
        // The loadProgress callback receives nodes scanned, the total expected and a status
        // message.
        RebuildLookup(loadProgress);
    }

    public ScanNode Root { get; }

    public bool Contains(string path)
    {
        return _byPath.ContainsKey(Normalize(path));
    }

    public ScanNode? Find(string path)
    {
        return _byPath.TryGetValue(Normalize(path), out var node) ? node : null;
    }

    public IReadOnlyList<ScanNode> GetFilesByExtension(string extension)
    {
        // The extension may be given with or without its dot, so "txt" is looked up as ".txt"; the
        // result is a new list of the values present at call time.
        if (string.IsNullOrWhiteSpace(extension)) return Array.Empty<ScanNode>();
        if (!extension.StartsWith('.')) extension = "." + extension;
        return _filesByExtension.TryGetValue(extension, out var nodes)
            ? nodes.Values.ToList()
            : Array.Empty<ScanNode>();
    }

    /// <summary>
    /// This is a lazy iterator, so the lock is taken on the first MoveNext rather than at the call.
    /// The overlays are copied under the lock, so iteration runs without holding it and ignores
    /// later changes. Each path is yielded once: a snapshot entry is skipped if its path was
    /// deleted or upserted, and upserted nodes come from the overlay. For example, snapshot {A, B}
    /// with B upserted and A deleted yields only the new B.
    /// </summary>
    public IEnumerable<ScanNode> EnumerateSearchNodes()
    {
        SearchSnapshotEntry[] snapshot;
        Dictionary<string, ScanNode> upserts;
        HashSet<string> deletedPaths;
        lock (_searchSnapshotGate)
        {
            snapshot = _searchSnapshot;
            // Generations are dropped here because enumeration needs only the nodes.
            upserts = _searchSnapshotUpserts.ToDictionary(pair => pair.Key, pair => pair.Value.Node, StringComparer.OrdinalIgnoreCase);
            deletedPaths = new HashSet<string>(_searchSnapshotDeletedPaths.Keys, StringComparer.OrdinalIgnoreCase);
        }

        foreach (var entry in snapshot)
        {
            if (!deletedPaths.Contains(entry.Path) && !upserts.ContainsKey(entry.Path))
            {
                yield return entry.Node;
            }
        }

        foreach (var node in upserts.Values)
        {
            yield return node;
        }
    }

    /// <summary>
    /// A path that no longer exists on disk is handled as a deletion. The parent folder must
    /// already be an indexed directory, otherwise nothing changes and a zero count is returned. A
    /// known file node is updated in place; otherwise a new node is created.
    /// </summary>
    public LiveIndexMutation UpsertFile(string path, IReadOnlyCollection<CleanupRule> rules)
    {
        path = Normalize(path);
        if (!File.Exists(path)) return Delete(path);

        var fileInfo = new FileInfo(path);
        var parentPath = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(parentPath) || !_byPath.TryGetValue(Normalize(parentPath), out var parent) || !parent.IsDirectory)
        {
            return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);
        }

        long size;
        // A failed read of the length or date falls back to 0 or DateTime.MinValue instead of
        // aborting the update.
        try { size = fileInfo.Length; }
        catch { size = 0; }

        DateTime lastModified;
        try { lastModified = fileInfo.LastWriteTime; }
        catch { lastModified = DateTime.MinValue; }

        if (_byPath.TryGetValue(path, out var existing))
        {
            // A directory node at this path is left untouched.
            if (existing.IsDirectory) return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);
            var oldSize = existing.SizeBytes;
            var oldModified = existing.LastModified;
            var oldReason = existing.RuleMatchReason;
            existing.SizeBytes = size;
            existing.LastModified = lastModified;
            // The match reason is computed after the new size and date are set on the node, so
            // matching sees the current values.
            var newReason = RuleMatcher.GetMatchReason(existing, rules);
            // When size, date and reason are all unchanged, nothing is reported and the ancestors
            // are not touched.
            if (oldSize == size && oldModified == lastModified && string.Equals(oldReason, newReason, StringComparison.Ordinal))
            {
                return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);
            }

            // For example, a file growing from 100 to 250 bytes adds 150 bytes to its parent and
            // every ancestor, with file and folder counts unchanged.
            var delta = size - oldSize;
            existing.RuleMatchReason = newReason;
            // Adjustment starts at the parent because the file node itself already holds its new
            // size.
            if (delta != 0) AdjustAncestors(parent, delta, 0, 0);
            SortAndRecalculate(parent);
            return new LiveIndexMutation(new[] { existing }, Array.Empty<string>(), 1);
        }

        var file = new ScanNode
        {
            Name = fileInfo.Name,
            FullPath = path,
            IsDirectory = false,
            Parent = parent,
            SizeBytes = size,
            FileCount = 1,
            LastModified = lastModified
        };
        file.RuleMatchReason = RuleMatcher.GetMatchReason(file, rules);
        parent.Children.Add(file);
        AddToLookup(file);
        // Adds the new size and one file to the parent and each ancestor above it.
        AdjustAncestors(parent, size, 1, 0);
        SortAndRecalculate(parent);
        return new LiveIndexMutation(new[] { file }, Array.Empty<string>(), 1);
    }

    /// <summary>
    /// Creates an empty directory node without scanning its contents; an already indexed path or a
    /// folder missing on disk changes nothing.
    /// </summary>
    public LiveIndexMutation AddDirectoryShallow(string path, IReadOnlyCollection<CleanupRule> rules)
    {
        path = Normalize(path);
        if (_byPath.ContainsKey(path) || !Directory.Exists(path)) return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);

        var parentPath = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(parentPath) || !_byPath.TryGetValue(Normalize(parentPath), out var parent) || !parent.IsDirectory)
        {
            return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);
        }

        var info = new DirectoryInfo(path);
        DateTime lastModified;
        try { lastModified = info.LastWriteTime; }
        catch { lastModified = DateTime.MinValue; }

        var node = new ScanNode
        {
            Name = info.Name,
            FullPath = path,
            IsDirectory = true,
            Parent = parent,
            SizeBytes = 0,
            FileCount = 0,
            FolderCount = 0,
            LastModified = lastModified
        };
        node.RuleMatchReason = RuleMatcher.GetMatchReason(node, rules);
        parent.Children.Add(node);
        AddToLookup(node);
        // An empty folder adds one folder to each ancestor and no bytes or files.
        AdjustAncestors(parent, 0, 0, 1);
        SortAndRecalculate(parent);
        return new LiveIndexMutation(new[] { node }, Array.Empty<string>(), 1);
    }

    /// <summary>
    /// Attaches a pre-scanned subtree whose own totals already cover its descendants. The folder
    /// delta is 1 + FolderCount to count the subtree root itself, so a root holding three nested
    /// folders adds four.
    /// </summary>
    public LiveIndexMutation AddDirectorySubtree(ScanNode subtree, IReadOnlyCollection<CleanupRule> rules)
    {
        var path = Normalize(subtree.FullPath);
        if (_byPath.ContainsKey(path)) return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);

        var parentPath = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(parentPath) || !_byPath.TryGetValue(Normalize(parentPath), out var parent) || !parent.IsDirectory)
        {
            return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);
        }

        AttachParent(subtree, parent);
        RuleMatcher.Apply(subtree, rules);
        parent.Children.Add(subtree);
        foreach (var node in subtree.DescendantsAndSelf()) AddToLookup(node);
        AdjustAncestors(parent, subtree.SizeBytes, subtree.FileCount, 1 + subtree.FolderCount);
        SortAndRecalculate(parent);
        // The returned nodes include the subtree root and every descendant.
        var nodes = subtree.DescendantsAndSelf().ToList();
        return new LiveIndexMutation(nodes, Array.Empty<string>(), nodes.Count);
    }

    /// <summary>
    /// Replaces an indexed directory with a freshly scanned subtree, falling back to adding it when
    /// the path is unknown. Root and file nodes are never replaced.
    /// </summary>
    public LiveIndexMutation ReconcileDirectorySubtree(ScanNode subtree, IReadOnlyCollection<CleanupRule> rules)
    {
        var path = Normalize(subtree.FullPath);
        if (!_byPath.TryGetValue(path, out var existing)) return AddDirectorySubtree(subtree, rules);
        if (!existing.IsDirectory || existing == Root) return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);

        var parent = existing.Parent;
        if (parent == null) return new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);

        var oldNodes = existing.DescendantsAndSelf().ToList();
        var newNodes = subtree.DescendantsAndSelf().ToList();
        var newPaths = new HashSet<string>(newNodes.Select(x => Normalize(x.FullPath)), StringComparer.OrdinalIgnoreCase);
        var removedPaths = new List<string>();
        // Old paths missing from the new scan are taken shortest first, and one is skipped when
        // IndexStore.IsSameOrParent matches it against an already kept path, so outer paths are
        // considered before their contents.
        foreach (var oldPath in oldNodes.Select(x => Normalize(x.FullPath)).Where(x => !newPaths.Contains(x)).OrderBy(x => x.Length))
        {
            if (!removedPaths.Any(prefix => IndexStore.IsSameOrParent(prefix, oldPath)))
            {
                removedPaths.Add(oldPath);
            }
        }

        // The old totals are subtracted before the new ones are added, so the ancestors end up
        // changed by the net difference.
        parent.Children.Remove(existing);
        foreach (var node in oldNodes) RemoveFromLookup(node);
        AdjustAncestors(parent, -existing.SizeBytes, -existing.FileCount, -(1 + existing.FolderCount));

        AttachParent(subtree, parent);
        RuleMatcher.Apply(subtree, rules);
        parent.Children.Add(subtree);
        foreach (var node in newNodes) AddToLookup(node);
        AdjustAncestors(parent, subtree.SizeBytes, subtree.FileCount, 1 + subtree.FolderCount);
        SortAndRecalculate(parent);

        // The reported count is at least 1 even when the new scan matches the old one.
        return new LiveIndexMutation(newNodes, removedPaths, Math.Max(1, newNodes.Count + removedPaths.Count));
    }

    public LiveIndexMutation Delete(string path)
    {
        path = Normalize(path);
        // An unknown path, or Root, is still reported as removed but with a count of zero and no
        // change to the tree.
        if (!_byPath.TryGetValue(path, out var node) || node == Root)
        {
            return new LiveIndexMutation(Array.Empty<ScanNode>(), new[] { path }, 0);
        }

        var parent = node.Parent;
        if (parent == null) return new LiveIndexMutation(Array.Empty<ScanNode>(), new[] { path }, 0);
        parent.Children.Remove(node);
        var removedNodes = node.DescendantsAndSelf().ToList();
        foreach (var removed in removedNodes) RemoveFromLookup(removed);
        // Deleting a file subtracts no folders, while a directory subtracts itself plus all nested
        // folders.
        var foldersDelta = node.IsDirectory ? 1 + node.FolderCount : 0;
        AdjustAncestors(parent, -node.SizeBytes, -node.FileCount, -foldersDelta);
        SortAndRecalculate(parent);
        return new LiveIndexMutation(Array.Empty<ScanNode>(), new[] { path }, removedNodes.Count);
    }

    /// <summary>
    /// Moves a node and its descendants by detaching them and attaching rebuilt copies with
    /// rewritten paths under the new parent. If the new parent is not an indexed directory, the
    /// tree is left as it was and the old path is reported with a count of zero.
    /// </summary>
    public LiveIndexMutation Rename(string oldPath, string newPath, IReadOnlyCollection<CleanupRule> rules)
    {
        var normalizedOld = Normalize(oldPath);
        var normalizedNew = Normalize(newPath);
        if (!_byPath.TryGetValue(normalizedOld, out var node) || node == Root)
        {
            return new LiveIndexMutation(Array.Empty<ScanNode>(), new[] { normalizedOld }, 0);
        }

        var newParentPath = Path.GetDirectoryName(normalizedNew);
        if (string.IsNullOrWhiteSpace(newParentPath) || !_byPath.TryGetValue(Normalize(newParentPath), out var newParent) || !newParent.IsDirectory)
        {
            return new LiveIndexMutation(Array.Empty<ScanNode>(), new[] { normalizedOld }, 0);
        }

        var oldParent = node.Parent;
        if (oldParent == null) return new LiveIndexMutation(Array.Empty<ScanNode>(), new[] { normalizedOld }, 0);
        oldParent.Children.Remove(node);
        foreach (var old in node.DescendantsAndSelf().ToList()) RemoveFromLookup(old);
        var foldersDelta = node.IsDirectory ? 1 + node.FolderCount : 0;
        AdjustAncestors(oldParent, -node.SizeBytes, -node.FileCount, -foldersDelta);
        SortAndRecalculate(oldParent);

        // Renaming builds new nodes with rewritten paths instead of changing the old ones, which
        // are already out of the lookup. A node already at the new path is replaced.
        if (_byPath.ContainsKey(normalizedNew)) Delete(normalizedNew);
        // For example, moving C:\a\x to C:\b\y turns the child C:\a\x\f.txt into C:\b\y\f.txt.
        var clone = CloneWithNewPrefix(node, normalizedOld, normalizedNew, newParent);
        RuleMatcher.Apply(clone, rules);
        newParent.Children.Add(clone);
        var nodes = clone.DescendantsAndSelf().ToList();
        foreach (var added in nodes) AddToLookup(added);
        // The folder delta subtracted from the old ancestors is reused here, so the moved folder
        // count matches on both sides.
        AdjustAncestors(newParent, clone.SizeBytes, clone.FileCount, foldersDelta);
        SortAndRecalculate(newParent);
        return new LiveIndexMutation(nodes, new[] { normalizedOld }, nodes.Count);
    }

    /// <summary>
    /// Clears and refills both lookups from a walk of Root, then installs a snapshot of the whole
    /// lookup and resets the overlays and the generation. Tracking is suppressed so the walk does
    /// not fill the overlays with every node.
    /// </summary>
    public void RebuildLookup(Action<long, long, string>? loadProgress = null)
    {
        _suppressSearchSnapshotTracking = true;
        try
        {
            _byPath.Clear();
            _filesByExtension.Clear();
            // All files and folders plus the root, at least 1; it serves only as the progress
            // total.
            var total = Math.Max(1L, Root.FileCount + Root.FolderCount + 1);
            long scanned = 0;
            foreach (var node in Root.DescendantsAndSelf())
            {
                AddToLookup(node);
                // The mask checks the low 14 bits, so progress is reported every 16384 nodes.
                if (((++scanned) & 0x3FFF) == 0)
                {
                    loadProgress?.Invoke(scanned, total, "Building live index lookup");
                }
            }

            loadProgress?.Invoke(scanned, total, "Finalizing live index lookup snapshot");
            // The array is built outside the gate and only the swap happens under it.
            var snapshot = _byPath.Select(pair => new SearchSnapshotEntry(pair.Key, pair.Value)).ToArray();
            lock (_searchSnapshotGate)
            {
                _searchSnapshot = snapshot;
                _searchSnapshotUpserts.Clear();
                _searchSnapshotDeletedPaths.Clear();
                _searchSnapshotGeneration = 0;
                _searchSnapshotChanges = 0;
                _searchSnapshotLastMutationUtcTicks = 0;
            }

            loadProgress?.Invoke(scanned, total, "Live index lookup ready");
        }
        finally
        {
            _suppressSearchSnapshotTracking = false;
        }
    }

    private void AddToLookup(ScanNode node)
    {
        var normalized = Normalize(node.FullPath);
        // Any node already stored at the same normalized path is overwritten.
        _byPath[normalized] = node;
        TrackSearchSnapshotUpsert(normalized, node);
        if (node.IsDirectory) return;
        var ext = Path.GetExtension(node.Name);
        if (string.IsNullOrWhiteSpace(ext)) return;
        _filesByExtension.GetOrAdd(ext, _ => new ConcurrentDictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase))[normalized] = node;
    }

    private void RemoveFromLookup(ScanNode node)
    {
        var normalized = Normalize(node.FullPath);
        _byPath.TryRemove(normalized, out _);
        TrackSearchSnapshotDeletion(normalized);
        if (node.IsDirectory) return;
        var ext = Path.GetExtension(node.Name);
        if (string.IsNullOrWhiteSpace(ext)) return;
        if (_filesByExtension.TryGetValue(ext, out var list))
        {
            list.TryRemove(normalized, out _);
            // An inner map left empty is dropped, so the extension disappears from the index.
            if (list.IsEmpty) _filesByExtension.TryRemove(ext, out _);
        }
    }

    /// <summary>
    /// A later upsert of the same path overwrites the entry with a newer generation and clears any
    /// pending deletion. The rebuild is requested outside the lock.
    /// </summary>
    private void TrackSearchSnapshotUpsert(string path, ScanNode node)
    {
        if (_suppressSearchSnapshotTracking) return;
        bool rebuild;
        lock (_searchSnapshotGate)
        {
            var generation = ++_searchSnapshotGeneration;
            _searchSnapshotDeletedPaths.Remove(path);
            _searchSnapshotUpserts[path] = new SearchSnapshotUpsert(node, generation);
            _searchSnapshotChanges = _searchSnapshotUpserts.Count + _searchSnapshotDeletedPaths.Count;
            _searchSnapshotLastMutationUtcTicks = DateTime.UtcNow.Ticks;
            rebuild = _searchSnapshotChanges >= SearchSnapshotRebuildThreshold;
        }

        if (rebuild) ScheduleSearchSnapshotRebuild();
    }

    private void TrackSearchSnapshotDeletion(string path)
    {
        // Mirrors the upsert tracking: clears any pending upsert for the path and records the
        // deletion with a new generation.
        if (_suppressSearchSnapshotTracking) return;
        bool rebuild;
        lock (_searchSnapshotGate)
        {
            var generation = ++_searchSnapshotGeneration;
            _searchSnapshotUpserts.Remove(path);
            _searchSnapshotDeletedPaths[path] = generation;
            _searchSnapshotChanges = _searchSnapshotUpserts.Count + _searchSnapshotDeletedPaths.Count;
            _searchSnapshotLastMutationUtcTicks = DateTime.UtcNow.Ticks;
            rebuild = _searchSnapshotChanges >= SearchSnapshotRebuildThreshold;
        }

        if (rebuild) ScheduleSearchSnapshotRebuild();
    }

    private void ScheduleSearchSnapshotRebuild()
    {
        // Only the caller that flips the flag from 0 to 1 starts a task; any other caller returns
        // at once.
        if (Interlocked.CompareExchange(ref _searchSnapshotRebuildScheduled, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                // Each pass exits when the pending count is below the threshold. Otherwise it
                // waits out the quiet period, re-checks under the lock, and then rebuilds.
                while (true)
                {
                    long lastTicks;
                    lock (_searchSnapshotGate)
                    {
                        if (_searchSnapshotChanges < SearchSnapshotRebuildThreshold) return;
                        lastTicks = _searchSnapshotLastMutationUtcTicks;
                    }

                    var lastMutation = lastTicks <= 0 ? DateTime.MinValue : new DateTime(lastTicks, DateTimeKind.Utc);
                    // For example, with the last change 4 seconds ago the task waits 6 seconds and
                    // then loops, since more changes may have arrived meanwhile.
                    var wait = SearchSnapshotRebuildQuietPeriod - (DateTime.UtcNow - lastMutation);
                    if (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait).ConfigureAwait(false);
                        continue;
                    }

                    long generationAtStart;
                    lock (_searchSnapshotGate)
                    {
                        if (_searchSnapshotChanges < SearchSnapshotRebuildThreshold) return;
                        var latestMutation = _searchSnapshotLastMutationUtcTicks <= 0
                            ? DateTime.MinValue
                            : new DateTime(_searchSnapshotLastMutationUtcTicks, DateTimeKind.Utc);
                        if (DateTime.UtcNow - latestMutation < SearchSnapshotRebuildQuietPeriod) continue;
                        // Changes with a generation up to this value happened before the copy
                        // started, so the copy reflects them and their overlay entries can go.
                        // Later ones stay and are still applied on top.
                        generationAtStart = _searchSnapshotGeneration;
                    }

                    // Copied outside the lock so tracking is not blocked; the concurrent
                    // dictionary tolerates changes during enumeration.
                    var snapshot = _byPath.Select(pair => new SearchSnapshotEntry(pair.Key, pair.Value)).ToArray();
                    lock (_searchSnapshotGate)
                    {
                        _searchSnapshot = snapshot;
                        foreach (var key in _searchSnapshotUpserts.Where(pair => pair.Value.Generation <= generationAtStart).Select(pair => pair.Key).ToList())
                        {
                            _searchSnapshotUpserts.Remove(key);
                        }

                        foreach (var key in _searchSnapshotDeletedPaths.Where(pair => pair.Value <= generationAtStart).Select(pair => pair.Key).ToList())
                        {
                            _searchSnapshotDeletedPaths.Remove(key);
                        }

                        _searchSnapshotChanges = _searchSnapshotUpserts.Count + _searchSnapshotDeletedPaths.Count;
                    }

                    lock (_searchSnapshotGate)
                    {
                        // If changes made during the rebuild still reach the threshold, the loop
                        // runs again.
                        if (_searchSnapshotChanges < SearchSnapshotRebuildThreshold) return;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The flag is cleared before re-checking, so changes whose own scheduling attempt
                // failed while this task ran still get a rebuild.
                Interlocked.Exchange(ref _searchSnapshotRebuildScheduled, 0);
                bool reschedule;
                lock (_searchSnapshotGate)
                {
                    reschedule = _searchSnapshotChanges >= SearchSnapshotRebuildThreshold;
                }

                if (reschedule) ScheduleSearchSnapshotRebuild();
            }
        });
    }

    /// <summary>
    /// Walks from the given node up to the root adding the deltas, clamping each total at zero, so
    /// subtracting 500 from 300 bytes gives 0.
    /// </summary>
    private static void AdjustAncestors(ScanNode? node, long bytesDelta, long filesDelta, long foldersDelta)
    {
        while (node != null)
        {
            node.SizeBytes = Math.Max(0, node.SizeBytes + bytesDelta);
            node.FileCount = Math.Max(0, node.FileCount + filesDelta);
            node.FolderCount = Math.Max(0, node.FolderCount + foldersDelta);
            node = node.Parent;
        }
    }

    /// <summary>
    /// Only this node's children are re-sorted, largest first; each ancestor up to the root gets
    /// its children's percentages recomputed.
    /// </summary>
    private static void SortAndRecalculate(ScanNode node)
    {
        node.Children.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
        RecalculatePercentages(node);
        var parent = node.Parent;
        while (parent != null)
        {
            RecalculatePercentages(parent);
            parent = parent.Parent;
        }
    }

    private static void RecalculatePercentages(ScanNode node)
    {
        foreach (var child in node.Children)
        {
            // For example, a 250-byte child of a 1000-byte parent gets 25.0; a parent of zero
            // bytes gives every child 0.
            child.PercentOfParent = node.SizeBytes <= 0 ? 0 : child.SizeBytes * 100.0 / node.SizeBytes;
        }
    }

    /// <summary>
    /// Points every node of the subtree at its actual parent, recursing to the leaves.
    /// </summary>
    private static void AttachParent(ScanNode node, ScanNode parent)
    {
        node.Parent = parent;
        foreach (var child in node.Children) AttachParent(child, node);
    }

    /// <summary>
    /// Builds each path by swapping oldPrefix for newPrefix and keeping the rest, which is empty
    /// for the top node. Sizes, counts, note and match reason are copied, and the name is taken
    /// from the last segment of the new path.
    /// </summary>
    private static ScanNode CloneWithNewPrefix(ScanNode source, string oldPrefix, string newPrefix, ScanNode? parent)
    {
        var rest = source.FullPath.Length <= oldPrefix.Length ? string.Empty : source.FullPath[oldPrefix.Length..];
        var newFull = newPrefix + rest;
        var clone = new ScanNode
        {
            Name = parent == null ? newFull : Path.GetFileName(newFull.TrimEnd(Path.DirectorySeparatorChar)),
            FullPath = newFull,
            IsDirectory = source.IsDirectory,
            SizeBytes = source.SizeBytes,
            FileCount = source.FileCount,
            FolderCount = source.FolderCount,
            LastModified = source.LastModified,
            Note = source.Note,
            Parent = parent,
            PercentOfParent = source.PercentOfParent,
            RuleMatchReason = source.RuleMatchReason
        };

        foreach (var child in source.Children)
        {
            clone.Children.Add(CloneWithNewPrefix(child, oldPrefix, newPrefix, clone));
        }

        return clone;
    }

    /// <summary>
    /// Uses IndexStore.NormalizePath, and if that throws, falls back to trimming trailing
    /// separators, so "C:\a\" becomes "C:\a".
    /// </summary>
    private static string Normalize(string path)
    {
        try { return IndexStore.NormalizePath(path); }
        catch { return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    }

    private sealed record SearchSnapshotEntry(string Path, ScanNode Node);

    /// <summary>
    /// The generation lets a rebuild tell whether its copy of the lookup already includes this
    /// node.
    /// </summary>
    private sealed record SearchSnapshotUpsert(ScanNode Node, long Generation);
}
