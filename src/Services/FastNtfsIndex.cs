/*
 * Keeps an in-memory catalogue of NTFS file records (id, parent id, name, directory flag) for each
 * drive-letter volume. The catalogue is built from MFT enumeration pages and USN journal pages
 * fetched through the index service client, and searches rebuild full paths by walking parent ids.
 * Start creates one Volume per enabled drive root and launches a retrying worker that either marks
 * the volume as on saved-search fallback or runs the volume routine. State is persisted as a
 * snapshot file plus appended delta pages, and both writers take the volume's Gate so a snapshot
 * replace and a delta append never interleave. Searches return null while a volume is not Ready,
 * and ids that cannot be resolved locally are sent to the client for live paths.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Fast NTFS catalogue. Supported volumes enumerate without per-folder polling and are searched
/// in memory. Unsupported or unavailable volumes retain the previous saved-search behaviour.
/// </summary>
public sealed partial class FastNtfsIndex : IDisposable
{
    /// <summary>
    /// Written as the second int of every snapshot. LoadAsync rejects any snapshot whose stored
    /// version differs, so a change to the record layout needs a new value here.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Leading int of every snapshot file. A mismatch makes LoadAsync throw InvalidDataException,
    /// record a restore diagnostic and return false.
    /// </summary>
    private const int SnapshotMagic = 0x4653444D;
    /// <summary>
    /// Leading int of every delta page. A mismatch throws InvalidDataException inside LoadAsync,
    /// and only EndOfStreamException is caught per page, so one corrupt page rejects the whole
    /// load.
    /// </summary>
    private const int DeltaMagic = 0x46534444;
    private readonly IndexServiceClient _client;
    private readonly string _directory;
    /// <summary>
    /// Keyed by roots such as "C:\" using a case-insensitive comparer, so folders given as "c:\x"
    /// and "C:\y" share one Volume and one worker.
    /// </summary>
    private readonly ConcurrentDictionary<string, Volume> _volumes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled in Dispose; its token is passed to every volume worker, so cancelling it stops all
    /// of them.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Raised after a full enumeration has published entries, built the path lookup and set Ready.
    /// </summary>
    public event EventHandler? Changed;
    /// <summary>
    /// Receives (volume root, message) through Notify, which suppresses a message identical to the
    /// volume's previous one.
    /// </summary>
    public event Action<string, string>? Status;



    public FastNtfsIndex(string? directory = null, IndexServiceClient? client = null)
    {
        _client = client ?? new IndexServiceClient();
        // Snapshot, delta and lookup-cache files for every volume live in this one directory.
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderSpaceDetective", "FastNtfs");
    }
    public void Start(IEnumerable<IndexedFolderSettings> folders)
    {
        // Disabled folders are skipped. Several folders on the same drive map to one root, so the
        // drive gets only one Volume.
        foreach (var path in folders.Where(f => f.Enabled).Select(f => f.Path))
        {
            string root;
            // Only roots of the form "X:\" are accepted: three characters with a colon second. For
            // example, "D:\Data\Photos" gives "D:\" and is kept, while a UNC path yields a longer
            // root and is skipped. A path that throws during normalisation is also skipped.
            try { root = Path.GetPathRoot(IndexStore.NormalizePath(path)) ?? ""; if (root.Length != 3 || root[1] != ':') continue; }
            catch { continue; }
            var volume = _volumes.GetOrAdd(root, r =>
            {
                // File names use the upper-cased drive letter, so "d:\" produces D.mft.bin,
                // D.mft.delta and D.mft.lookup.
                var driveLetter = char.ToUpperInvariant(r[0]).ToString();
                return new Volume { Root = r, SnapshotPath = Path.Combine(_directory, driveLetter + ".mft.bin"), JournalPath = Path.Combine(_directory, driveLetter + ".mft.delta"), LookupCachePath = Path.Combine(_directory, driveLetter + ".mft.lookup") };
            });
            // Start may be called again with more folders. A volume that already has a worker
            // keeps it, and no second loop is started for that volume.
            if (volume.Worker == null)
                volume.Worker = Task.Run(() => RunRetryingAsync(volume, _stop.Token));
        }
    }

    /// <summary>
    /// Polls every 250 ms until each volume is Ready, on saved fallback, or its worker task has
    /// ended (including a faulted one). When maxWait elapses or the instance is stopped it returns
    /// without throwing; only the caller's token throws.
    /// </summary>
    public async Task WaitForBootstrapAsync(TimeSpan maxWait, CancellationToken token = default)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        while (started.Elapsed < maxWait && !_stop.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
            var volumes = _volumes.Values.ToArray();
            // With no volumes configured there is nothing to wait for, so it returns at once.
            if (volumes.Length == 0 || volumes.All(x => x.Ready || x.UsingSavedFallback || (x.Worker?.IsCompleted ?? false))) return;
            await Task.Delay(250, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Combines the volume's last Notify message with any restore diagnostic left by a failed
    /// LoadAsync. It never throws: lookup failures become a fixed text.
    /// </summary>
    public string DescribeStatus(string? rootPath)
    {
        try
        {
            var root = Path.GetPathRoot(IndexStore.NormalizePath(rootPath));
            // A path on a drive that Start never registered has no catalogue, so the saved-index
            // message is returned.
            if (root == null || !_volumes.TryGetValue(root, out var volume))
                return "No fast NTFS catalogue configured; using the saved search index.";
            return volume.BootstrapDiagnostic == null
                ? volume.LastStatus
                : volume.LastStatus + " [restore: " + volume.BootstrapDiagnostic + "]";
        }
        catch
        {
            return "Fast NTFS status unavailable; saved search fallback remains available.";
        }
    }




    /// <summary>
    /// Returns the latest MFT-derived path/type namespace for the complete volume when a validated
    /// catalogue is loaded. Null means callers must retain their existing fallback strategy.
    /// </summary>
    public Task<MftNamespaceSnapshot?> SnapshotNamespaceAsync(string indexedRoot, CancellationToken cancellationToken = default)
    {
        // The volume is found by the root of the normalised path, and null is returned unless that
        // volume is Ready.
        string normalized = IndexStore.NormalizePath(indexedRoot);
        string? rootName = Path.GetPathRoot(normalized);
        if (rootName == null || !_volumes.TryGetValue(rootName, out var volume) || !volume.Ready)
            return Task.FromResult<MftNamespaceSnapshot?>(null);

        return Task.Run(() =>
        {
            // A point-in-time copy of the concurrent dictionary, so journal updates applied
            // meanwhile cannot change the records while paths are resolved.
            var byId = volume.Entries.ToArray().ToDictionary(p => p.Key, p => p.Value);
            var pathsById = new Dictionary<ulong, string>();

            // Memoised recursive resolution. A record whose ParentId equals its own Id is the
            // volume root. Null is returned on a cycle, a missing record, or a name containing a
            // separator. For example, root 5, "Docs" (10, parent 5) and "a.txt" (20, parent 10)
            // give "C:\Docs\a.txt", with both 10 and 20 cached.
            string? Resolve(ulong id, HashSet<ulong> visiting)
            {
                if (pathsById.TryGetValue(id, out string? cached)) return cached;
                if (!visiting.Add(id) || !byId.TryGetValue(id, out var record)) return null;
                string? resolved = record.ParentId == id
                    ? volume.Root
                    : Resolve(record.ParentId, visiting) is { } parent &&
                      !record.Name.Contains('/') && !record.Name.Contains('\\')
                        ? Path.Combine(parent, record.Name)
                        : null;
                visiting.Remove(id);
                // Only successful results are cached, so an id whose chain fails is walked again
                // each time it is reached.
                if (resolved != null) pathsById[id] = resolved;
                return resolved;
            }

            var entries = new List<(string Path, bool IsDirectory)>(byId.Count);
            int skipped = 0;
            foreach (var pair in byId)
            {
                // Cancellation is checked whenever the collected count is a multiple of 4096,
                // including zero, rather than every 4096 iterations.
                if ((entries.Count & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                string? fullPath = Resolve(pair.Key, new HashSet<ulong>());
                // Skipped counts only records whose path could not be rebuilt. Resolvable records
                // outside the indexed root are dropped without being counted.
                if (fullPath == null) { skipped++; continue; }
                // Keeps the indexed root itself and everything beneath it.
                if (IndexStore.IsSameOrParent(normalized, fullPath))
                    entries.Add((fullPath, pair.Value.IsDirectory));
            }
            return new MftNamespaceSnapshot(entries, skipped);
        }, cancellationToken);
    }

    public bool IsReady(string? rootPath)
    {
        try
        {
            var root = Path.GetPathRoot(IndexStore.NormalizePath(rootPath));
            return root != null && _volumes.TryGetValue(root, out var volume) && volume.Ready;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs the local engine on a worker thread and reports its hits early. If it found fewer than
    /// maxResults and some ids had unresolvable parents, it asks the client for live paths of those
    /// ids (at most 256), re-checks them with the full query, and remembers their paths for later
    /// searches.
    /// </summary>
    public async Task<IReadOnlyList<ScanNode>?> SearchAsync(
        string folderRoot,
        string query,
        int maxResults,
        Func<ScanNode, bool>? filter,
        CancellationToken cancellationToken,
        Action<IReadOnlyList<ScanNode>>? onEarlyMatches = null)
    {
        var rootName = Path.GetPathRoot(IndexStore.NormalizePath(folderRoot));
        // Null, rather than an empty list, tells the caller that no Ready catalogue covers this
        // drive and its own fallback must be used.
        if (rootName == null || !_volumes.TryGetValue(rootName, out var v) || !v.Ready) return null;
        string root = IndexStore.NormalizePath(folderRoot);
        var unresolved = new List<ulong>();
        // Parent-chain path rebuild is path-anchored, not substring-scan like name-only search.
        var simplePath = SearchQueryMatcher.GetFastPathPrefixes(query) != null;
        var localResults = await Task.Run(() => simplePath
            ? SearchPathRecordsForQuery(v.Root, root, v.Entries, query, maxResults, filter,
                cancellationToken, unresolved, v.ResolvedMissingParentPaths, v.PathLookup, v.AncestorAnchors)
            : SearchRecordsForQuery(v.Root, root, v.Entries, query, maxResults, filter,
                cancellationToken, unresolved, v.ResolvedMissingParentPaths, v.AncestorAnchors,
                v.PathLookup), cancellationToken).ConfigureAwait(false);
        // Surface name-only hits before optional broker path resolution. Missing-parent unions can be large
        // and must not suppress this immediate feedback (results remain exact; this is presentation latency).
        if (localResults.Count > 0 && !cancellationToken.IsCancellationRequested)
            onEarlyMatches?.Invoke(localResults);
        // Broker resolution is skipped when the limit is already reached or every candidate
        // resolved locally.
        if (localResults.Count >= maxResults || unresolved.Count == 0) return localResults;
        // Live parent-chain paths keyed by MFT file ID.
        var paths = await _client.ResolveMftPathsAsync(v.Root, unresolved, cancellationToken).ConfigureAwait(false);
        // A null or empty reply from the client leaves the local results as the final answer.
        if (paths == null || paths.Count == 0) return localResults;
        // Keyed by full path case-insensitively, so a broker path equal to a local hit replaces
        // that hit instead of appearing twice.
        var combined = new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in localResults) combined[n.FullPath] = n;
        var matcher = SearchQueryMatcher.CompileFlat(query);
        foreach (var r in paths)
        {
            // Ids removed from the catalogue since they were queued are ignored.
            if (!v.Entries.TryGetValue(r.FileReference, out var rec)) continue;
            // Broker paths pass the same full query matcher and root containment test as local
            // hits.
            if (!matcher(rec.Name, r.Path, rec.IsDirectory) || !IndexStore.IsSameOrParent(root, r.Path)) continue;
            var node = new ScanNode
            {
                FullPath = r.Path,
                Name = rec.Name,
                IsDirectory = rec.IsDirectory,
                HasSizeMetadata = false,
                LastModified = DateTime.MinValue
            };
            if (filter != null && !filter(node)) continue;
            // Cached only after every check passes. Later searches then find this id through the
            // resolvedPathCache argument, without calling the broker again.
            v.ResolvedMissingParentPaths[r.FileReference] = r.Path;
            combined[node.FullPath] = node;
            if (combined.Count >= maxResults) break;
        }
        return combined.Values.ToArray();
    }

    /// <summary>Small Unicode filename engine used for timing comparisons and future UI integration.</summary>
    public static IReadOnlyList<ScanNode> SearchRecords(string volumeRoot, string folderRoot,
        ConcurrentDictionary<ulong, NtfsFileRecord> entries, string nameFragment, int maxResults,
        Func<ScanNode, bool>? filter = null, CancellationToken cancellationToken = default)
    {
        // Initial capacity is capped at 128 and is at least 1, whatever maxResults is.
        var results = new List<ScanNode>(Math.Min(128, Math.Max(1, maxResults)));
        int n = 0;
        foreach (var item in entries)
        {
            if ((n++ & 2047) == 0) cancellationToken.ThrowIfCancellationRequested();
            var rec = item.Value;
            if (!rec.Name.Contains(nameFragment, StringComparison.OrdinalIgnoreCase)) continue;
            var path = ResolvePath(volumeRoot, item.Key, entries);
            if (path == null || !IndexStore.IsSameOrParent(folderRoot, path)) continue;
            var node = new ScanNode
            {
                FullPath = path,
                Name = rec.Name,
                IsDirectory = rec.IsDirectory,
                HasSizeMetadata = false,
                LastModified = DateTime.MinValue
            };
            if (filter != null && !filter(node)) continue;
            results.Add(node);
            if (results.Count >= maxResults) break;
        }
        return results;
    }


    public static IReadOnlyList<ScanNode> SearchRecordsForQuery(string volumeRoot, string folderRoot,
        ConcurrentDictionary<ulong, NtfsFileRecord> entries, string query, int maxResults,
        Func<ScanNode, bool>? filter = null, CancellationToken cancellationToken = default,
        ICollection<ulong>? unresolvedFileIds = null,
        IReadOnlyDictionary<ulong, string>? resolvedPathCache = null,
        IReadOnlyDictionary<ulong, string>? ancestorAnchors = null,
        MftPathPrefixIndex? nameLookup = null)
    {
        // Operator queries can legitimately request path=/content=; the fast filename engine must not
        // turn those into impossible name-only searches. Dispatch before the predicate compiler.
        if (!SearchQueryMatcher.IsNameOnlyQuery(query) && !SearchQueryMatcher.IsFastNameCandidateQuery(query)) return Array.Empty<ScanNode>();
        // The cheap name-only predicate runs before any path is rebuilt. The full matcher, which
        // needs the path, runs only on survivors.
        var namePredicate = SearchQueryMatcher.CompileNonPathPreFilter(query);
        var matcher = SearchQueryMatcher.CompileFlat(query);
        var results = new List<ScanNode>(Math.Min(128, Math.Max(1, maxResults)));
        int n = 0;
        var literals = SearchQueryMatcher.GetIndexedNameLiterals(query);
        // When the query has indexed name literals and a lookup exists, candidates come from the
        // name map. Otherwise every MFT key is scanned.
        IEnumerable<ulong> candidateIds = nameLookup != null && literals != null
            ? nameLookup.NameCandidates(literals, cancellationToken)
            : entries.Keys;
        // Literal name atoms (AND) or inclusive OR groups use a name map instead of materialising every MFT
        // key.
        foreach (var id in candidateIds)
        {
            if ((n++ & 2047) == 0) cancellationToken.ThrowIfCancellationRequested();
            // Candidate ids may name records deleted after the lookup was built, so each one is
            // re-read from entries.
            if (!entries.TryGetValue(id, out var rec) || !namePredicate(rec.Name, rec.IsDirectory)) continue;
            var path = ResolvePath(volumeRoot, id, entries, ancestorAnchors);
            // The broker-resolved cache is consulted only after local resolution fails, so a path
            // rebuilt from current records takes precedence.
            if (path == null && resolvedPathCache != null) resolvedPathCache.TryGetValue(id, out path);
            if (path == null)
            {
                // At most 256 ids are queued, which bounds the size of the later broker request.
                if (unresolvedFileIds != null && unresolvedFileIds.Count < 256) unresolvedFileIds.Add(id);
                continue;
            }
            if (!IndexStore.IsSameOrParent(folderRoot, path) || !matcher(rec.Name, path, rec.IsDirectory)) continue;
            var node = new ScanNode
            {
                FullPath = path,
                Name = rec.Name,
                IsDirectory = rec.IsDirectory,
                HasSizeMetadata = false,
                LastModified = DateTime.MinValue
            };
            if (filter != null && !filter(node)) continue;
            results.Add(node);
            if (results.Count >= maxResults) break;
        }
        return results;
    }

    /// <summary>
    /// Gives each path prefix one bit. A record qualifies once the OR of bits from its own name and
    /// all ancestor names covers every bit. Only then is the path rebuilt and the full matcher run.
    /// For example, with prefixes ["proj","src"], "src.zip" sets bit 1 and an ancestor "Projects"
    /// sets bit 0, giving 0b11 = satisfied.
    /// </summary>
    public static IReadOnlyList<ScanNode> SearchPathRecordsForQuery(string volumeRoot, string folderRoot,
        ConcurrentDictionary<ulong, NtfsFileRecord> entries, string query, int maxResults,
        Func<ScanNode, bool>? filter = null, CancellationToken cancellationToken = default,
        ICollection<ulong>? unresolvedFileIds = null,
        IReadOnlyDictionary<ulong, string>? resolvedPathCache = null,
        MftPathPrefixIndex? pathLookup = null,
        IReadOnlyDictionary<ulong, string>? ancestorAnchors = null)
    {
        var prefixes = SearchQueryMatcher.GetFastPathPrefixes(query);
        if (prefixes == null || prefixes.Count == 0) return Array.Empty<ScanNode>();
        ulong satisfied = (1UL << prefixes.Count) - 1UL;
        // dirMasks memoises, per directory id, the OR of its own and all its ancestors' bits
        // across candidates. incompleteParents holds ids whose chain could not reach the root.
        var dirMasks = new Dictionary<ulong, ulong>();
        var incompleteParents = new HashSet<ulong>();

        // Bit i is set when the name starts with prefix i, ignoring case.
        ulong NameMask(string name)
        {
            ulong result = 0;
            for (int i = 0; i < prefixes.Count; i++)
                if (name.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase)) result |= 1UL << i;
            return result;
        }

        // Walks up from id until it reaches a cached id, the self-parented root, an anchored
        // missing record, or a failure. It then writes cumulative masks back down the chain from
        // the top, so each directory caches the union of itself and everything above it.
        ulong ParentMask(ulong id)
        {
            if (dirMasks.TryGetValue(id, out var known)) return known;
            var chain = new List<(ulong Id, NtfsFileRecord Rec)>();
            var seen = new HashSet<ulong>();
            ulong propagated = 0;
            bool incomplete = false;
            while (true)
            {
                // A cached ancestor passes its incompleteness on to the directories below it.
                if (dirMasks.TryGetValue(id, out var cached)) { propagated = cached; incomplete = incompleteParents.Contains(id); break; }
                // A cycle, or a chain longer than 256, is treated as an incomplete chain rather
                // than an error.
                if (!seen.Add(id) || chain.Count >= 256) { incomplete = true; incompleteParents.Add(id); break; }
                if (!entries.TryGetValue(id, out var rec))
                {
                    if (ancestorAnchors != null && ancestorAnchors.TryGetValue(id, out string? anchored))
                    {
                        // An anchored path has no records, so each of its segments is matched
                        // against the prefixes and the result is cached on the missing id.
                        foreach (var segment in anchored.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                            propagated |= NameMask(segment);
                        dirMasks[id] = propagated;
                        break;
                    }
                    incomplete = true; incompleteParents.Add(id); break;
                }
                // The root record is not added to the chain, so its name never contributes bits.
                if (rec.ParentId == id) break;
                chain.Add((id, rec));
                id = rec.ParentId;
            }
            // Runs from the top-most ancestor down to the starting id, so each cached mask
            // includes only that directory and its ancestors.
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                propagated |= NameMask(chain[i].Rec.Name);
                dirMasks[chain[i].Id] = propagated;
                if (incomplete) incompleteParents.Add(chain[i].Id);
            }
            return propagated;
        }

        IEnumerable<ulong> candidateIds() => pathLookup != null
            ? pathLookup.Candidates(prefixes, entries, cancellationToken)
            : entries.Keys;

        var matcher = SearchQueryMatcher.CompileFlat(query);
        // When the query carries a literal extension, directories and files without that ending
        // are dropped before any mask or path work.
        var suffix = SearchQueryMatcher.GetPositiveLiteralExtension(query);
        var results = new List<ScanNode>(Math.Min(64, Math.Max(1, maxResults)));
        int n = 0;
        foreach (var id in candidateIds())
        {
            if ((n++ & 2047) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (!entries.TryGetValue(id, out var rec)) continue;
            // Remaining literal extension tokens must prefilter here: seeds resolve by every path prefix,
            // including later segments, so a broad prefix must not resolve its entire subtree before the
            // full match runs.
            if (suffix != null && (rec.IsDirectory || !rec.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))) continue;
            ulong own = NameMask(rec.Name);
            // The self-parented root has no ancestors, so it gets an empty parent mask.
            ulong parent = rec.ParentId == id ? 0 : ParentMask(rec.ParentId);
            if (((own | parent) & satisfied) != satisfied)
            {
                // A record is queued for the broker only when its own name matched some prefix and
                // its ancestry is known to be incomplete, since resolving the missing ancestors
                // might still satisfy the remaining bits.
                if (unresolvedFileIds != null && unresolvedFileIds.Count < 256 && own != 0 && incompleteParents.Contains(rec.ParentId))
                    unresolvedFileIds.Add(id);
                continue;
            }
            var path = ResolvePath(volumeRoot, id, entries, ancestorAnchors);
            if (path == null && resolvedPathCache != null) resolvedPathCache.TryGetValue(id, out path);
            if (path == null) { if (unresolvedFileIds != null && unresolvedFileIds.Count < 256) unresolvedFileIds.Add(id); continue; }
            if (!IndexStore.IsSameOrParent(folderRoot, path) || !matcher(rec.Name, path, rec.IsDirectory)) continue;
            var node = new ScanNode { FullPath = path, Name = rec.Name, IsDirectory = rec.IsDirectory, HasSizeMetadata = false, LastModified = DateTime.MinValue };
            if (filter != null && !filter(node)) continue;
            results.Add(node);
            if (results.Count >= maxResults) break;
        }
        return results;
    }

    /// <summary>
    /// Iteratively collects names from the leaf upward for at most 256 levels, then reverses them.
    /// For example, parts ["a.txt","Docs"] become "C:\Docs\a.txt". It returns null on a cycle, an
    /// empty or separator-bearing name, too deep a chain, or a missing record with no anchor lying
    /// under volumeRoot.
    /// </summary>
    private static string? ResolvePath(
        string volumeRoot, ulong id, ConcurrentDictionary<ulong, NtfsFileRecord> byId,
        IReadOnlyDictionary<ulong, string>? ancestorAnchors = null)
    {
        var parts = new List<string>(12);
        var seen = new HashSet<ulong>();
        for (int depth = 0; depth < 256; depth++)
        {
            if (!seen.Add(id)) return null;
            if (!byId.TryGetValue(id, out var rec))
            {
                // A large whole-volume catalogue may miss intermediate directory records while still holding
                // the target and its descendants. Restore a previously resolved ancestor path before
                // continuing: never invent paths, and still reject anything that escapes the indexed volume.
                if (ancestorAnchors == null || !ancestorAnchors.TryGetValue(id, out string? anchored)
                    || !IndexStore.IsSameOrParent(volumeRoot, anchored))
                    return null;
                parts.Reverse();
                // The anchor replaces everything above the missing record, so the names collected
                // so far are appended below it.
                return parts.Count == 0 ? anchored : Path.Combine(anchored, Path.Combine(parts.ToArray()));
            }
            if (rec.ParentId == id)
            {
                parts.Reverse();
                return parts.Count == 0 ? volumeRoot : Path.Combine(volumeRoot, Path.Combine(parts.ToArray()));
            }
            if (rec.Name.Length == 0 || rec.Name.IndexOfAny(['/', '\\']) >= 0) return null;
            parts.Add(rec.Name);
            id = rec.ParentId;
        }
        return null;
    }

    /// <summary>
    /// Per-volume loop. If probing says the MFT cannot be used, the volume is marked as on saved
    /// fallback and probed again after 5 minutes (stable fallback) or 30 seconds. Otherwise the
    /// volume routine runs and is repeated after 30 seconds. Cancellation ends the loop quietly;
    /// any other exception ends the worker task.
    /// </summary>
    private async Task RunRetryingAsync(Volume v, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                FastNtfsVolumeSupport support = FastNtfsVolumeProbe.Probe(v.Root);
                if (!support.CanUseMft)
                {
                    v.Ready = false;
                    v.UsingSavedFallback = true;
                    Notify(v, support.Description);
                    await Task.Delay(support.IsStableFallback ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                    continue;
                }

                v.UsingSavedFallback = false;
                await RunVolumeAsync(v, token).ConfigureAwait(false);
                if (!token.IsCancellationRequested)
                    await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Collects parent ids that have no record, stopping once more than 2048 are found. They are
    /// resolved through the client in chunks of 256, stopping at the first null reply, and only
    /// paths under the volume root are kept.
    /// </summary>
    private async Task RefreshMissingAncestorPathsAsync(Volume v, CancellationToken token)
    {
        var missing = new HashSet<ulong>();
        int scanned = 0;
        foreach (var record in v.Entries.Values)
        {
            if ((scanned++ & 8191) == 0) token.ThrowIfCancellationRequested();
            // The root is self-parented, so it is excluded; every other record whose parent is
            // absent contributes that parent id once.
            if (record.ParentId != record.Id && !v.Entries.ContainsKey(record.ParentId)) missing.Add(record.ParentId);
            // Keep startup bounded on very large volumes. Deep target lookups will add anchors on demand.
            if (missing.Count > 2048) break;
        }
        var anchors = new Dictionary<ulong, string>();
        foreach (var chunk in missing.Chunk(256))
        {
            token.ThrowIfCancellationRequested();
            var resolved = await _client.ResolveMftPathsAsync(v.Root, chunk, token).ConfigureAwait(false);
            if (resolved == null) break;
            foreach (var path in resolved)
                if (IndexStore.IsSameOrParent(v.Root, path.Path)) anchors[path.FileReference] = path.Path;
        }
        // The whole dictionary is replaced in one assignment, so readers see either the old anchor
        // set or the new one.
        v.AncestorAnchors = anchors;
        if (missing.Count > 0) Notify(v, $"Fast NTFS repaired {anchors.Count}/{missing.Count} missing ancestor paths.");
    }

    /// <summary>
    /// Restores entries from the snapshot and replays deltas newer than the stored position. It
    /// returns true only when that position lies inside the journal's active USN range. Any failure
    /// other than cancellation is recorded in BootstrapDiagnostic and yields false.
    /// </summary>
    private async Task<bool> LoadAsync(Volume v, NtfsMonitorCapability capability, CancellationToken token)
    {
        if (!File.Exists(v.SnapshotPath)) return false;
        try
        {
            await Task.Run(() =>
            {
                using var snapshot = new FileStream(v.SnapshotPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 256 * 1024, FileOptions.SequentialScan);
                using var reader = new BinaryReader(snapshot, Encoding.UTF8, leaveOpen: true);
                // The header is magic, version and root string; BinaryReader strings are
                // length-prefixed UTF-8. A snapshot from another drive is rejected even if its
                // file was copied into place.
                if (reader.ReadInt32() != SnapshotMagic || reader.ReadInt32() != FormatVersion
                    || !string.Equals(reader.ReadString(), v.Root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Incompatible MFT snapshot.");
                // Journal id and position are read straight into the volume. They are validated
                // only after the load, against the sampled journal state.
                v.JournalId = reader.ReadUInt64();
                v.Position = reader.ReadInt64();
                int count = reader.ReadInt32();
                // Rejects an empty record count and counts above 50,000,000 before any allocation
                // is sized from them.
                if (count < 1 || count > 50_000_000) throw new InvalidDataException("Invalid MFT snapshot length.");
                var entries = new ConcurrentDictionary<ulong, NtfsFileRecord>(Environment.ProcessorCount, count);
                for (int i = 0; i < count; i++)
                {
                    if ((i & 8191) == 0) token.ThrowIfCancellationRequested();
                    ulong id = reader.ReadUInt64();
                    // C# evaluates arguments left to right, so the parent id, name and directory
                    // flag are read in the order SaveSnapshotAsync wrote them.
                    entries[id] = new NtfsFileRecord(id, reader.ReadUInt64(), reader.ReadString(), reader.ReadBoolean());
                }
                // Trailing bytes after the last record mean the file does not match this layout,
                // so it is rejected.
                if (snapshot.Position != snapshot.Length) throw new InvalidDataException("Incomplete MFT snapshot footer.");

                // Crash-safe incremental catch-up: the last committed snapshot is a complete point, and every
                // completed delta page is appended after it. Appending deltas avoids rewriting the whole snapshot
                // for small updates while still exactly reconstructing the metadata set.
                if (File.Exists(v.JournalPath))
                {
                    using var journal = new FileStream(v.JournalPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var deltaReader = new BinaryReader(journal, Encoding.UTF8, leaveOpen: true);
                    // A new page is started only when its 16-byte header (magic, USN, count) fits.
                    // A truncated final page raises EndOfStreamException and ends replay, so a
                    // torn last append is ignored.
                    while (journal.Position + sizeof(int) + sizeof(long) + sizeof(int) <= journal.Length)
                    {
                        try
                        {
                            if (deltaReader.ReadInt32() != DeltaMagic) throw new InvalidDataException("Corrupt fast index delta log.");
                            long nextUsn = deltaReader.ReadInt64();
                            int deltaCount = deltaReader.ReadInt32();
                            if (deltaCount < 0 || deltaCount > JournalPageSize) throw new InvalidDataException("Invalid fast index delta checkpoint.");
                            var changes = new List<NtfsIdChange>(deltaCount);
                            for (int i = 0; i < deltaCount; i++)
                                changes.Add(new NtfsIdChange(deltaReader.ReadUInt64(), deltaReader.ReadUInt64(), deltaReader.ReadString(), deltaReader.ReadBoolean(), deltaReader.ReadBoolean()));
                            // A page at or before the snapshot position is already in the
                            // snapshot. It is still read in full so the stream lands on the next
                            // page.
                            if (nextUsn <= v.Position) continue;
                            ApplyChanges(entries, changes);
                            // Ids touched by replay are recorded in BootstrapChangedIds.
                            foreach (var change in changes) v.BootstrapChangedIds.Add(change.Id);
                            v.Position = nextUsn;
                        }
                        catch (EndOfStreamException) { break; }
                    }
                }
                // Entries are published only after every delta is applied. PathLookup is cleared
                // because it was built for the previous record set.
                v.Entries = entries;
                v.PathLookup = null;
            }, token).ConfigureAwait(false);

            // The USN tip can advance while a large MFT snapshot loads from disk.
            // Re-check after the snapshot read and allow bounded retries.
            NtfsMonitorCapability observed = capability;
            // A snapshot position ahead of the sampled tip on the same journal can mean the tip
            // moved during the load. The client is re-queried up to five times, 200 ms apart.
            if (v.JournalId == capability.JournalId && v.Position > capability.NextUsn)
            {
                for (int attempt = 0; attempt < 5 && v.Position > observed.NextUsn; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    var fresh = await _client.CheckNtfsAsync(v.Root, 2500, token).ConfigureAwait(false);
                    // A re-sample is adopted only if the journal is available and has the same id,
                    // so a recreated journal cannot make an old position look valid.
                    if (fresh != null && fresh.JournalAvailable && fresh.JournalId == v.JournalId) observed = fresh;
                    if (v.Position <= observed.NextUsn) break;
                    await Task.Delay(200, token).ConfigureAwait(false);
                }
            }

            // Rebased checkpoints may exceed the initial tip sample, but they must remain inside
            // the journal's currently active history. Anything beyond that tip is not resumable.
            if (v.JournalId != observed.JournalId || v.Position < observed.FirstUsn || v.Position > observed.NextUsn)
            {
                v.BootstrapDiagnostic = $"Journal position outside active USN history: " +
                    $"snapshot={v.Position}, first={observed.FirstUsn}, " +
                    $"tip={observed.NextUsn}, journal-matches={v.JournalId == observed.JournalId}.";
                return false;
            }

            v.BootstrapDiagnostic = null;
            v.Ready = false; // repair/apply the bounded post-snapshot delta first.
            // The snapshot file's write time stands for when the loaded state was captured.
            v.LastSnapshotUtc = File.GetLastWriteTimeUtc(v.SnapshotPath);
            v.LastDurableCheckpointUtc = DateTime.UtcNow;
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            v.BootstrapDiagnostic = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Full rebuild. MFT pages of 2048 records are read by cursor, with a synthetic root record
    /// inserted first. The journal is then caught up from the tip sampled before the scan, and the
    /// entries are published, saved, anchored and indexed. On any early return the previous Entries
    /// stay in place and Ready stays false.
    /// </summary>
    private async Task EnumerateAsync(Volume v, NtfsMonitorCapability capability, CancellationToken token)
    {
        v.Ready = false;
        v.Building = true;
        try
        {
            Notify(v, "Enumerating NTFS MFT (names only; no folder scan).");
            var entries = new ConcurrentDictionary<ulong, NtfsFileRecord>();
            // The starting cursor 0 is pre-seeded, so a page pointing back to the start also
            // counts as a repeat.
            ulong cursor = 0; var seenCursors = new HashSet<ulong> { cursor };
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var page = await _client.EnumerateMftAsync(v.Root, cursor, 2048, token).ConfigureAwait(false);
                if (page == null || !page.Success) { Notify(v, page?.Message ?? "MFT service did not respond."); return; }
                if (cursor == 0)
                {
                    if (page.RootFileReference == 0)
                    {
                        // Do not replace useful paths with "unknown" for every record. A deterministic
                        // missing identifier simply leaves the previous fallback search path available.
                        Notify(v, "NTFS MFT root file ID unavailable; keeping saved search fallback.");
                        return;
                    }
                    ulong rootId = page.RootFileReference;
                    // The root record's ParentId equals its Id, which is how ResolvePath,
                    // ParentMask and the namespace resolver recognise the top of a chain.
                    entries[rootId] = new NtfsFileRecord(rootId, rootId, ".", true);
                }
                // A record seen on a later page overwrites the earlier one with the same id.
                foreach (var record in page.Records) entries[record.Id] = record;
                if (page.Complete) break;
                if (!seenCursors.Add(page.NextFileReference))
                {
                    Notify(v, "MFT enumeration repeated an earlier cursor; legacy search remains active.");
                    return;
                }
                cursor = page.NextFileReference;
                // Progress is reported only when the count lands exactly on a multiple of 65,536.
                if ((entries.Count & 65535) == 0) Notify(v, "MFT enumerated " + entries.Count.ToString("N0") + " records.");
            }

            // MFT enumeration can take many minutes. Page through the journal from the tip observed
            // before the scan until caught up; each bounded page respects NextUsn, so concurrent
            // local activity cannot block startup.
            long journalPosition = capability.NextUsn;
            NtfsIdJournalPage? journalPage;
            do
            {
                token.ThrowIfCancellationRequested();
                journalPage = await _client.ReadIdJournalAsync(
                    v.Root, capability.JournalId, journalPosition, 1024, token).ConfigureAwait(false);
                // A missing page, a re-enumeration request, or a NextUsn that moves backwards
                // abandons the whole build rather than publishing a catalogue that may be
                // inconsistent.
                if (journalPage == null || journalPage.RequiresReenumeration ||
                    journalPage.NextUsn < journalPosition)
                {
                    Notify(v, "MFT enumeration raced an invalid journal; retaining old search fallback.");
                    return;
                }
                ApplyChanges(entries, journalPage.Changes);
                journalPosition = journalPage.NextUsn;
            } while (!journalPage.Success);

            v.Entries = entries;
            // Broker-resolved paths refer to the previous catalogue and are dropped.
            v.ResolvedMissingParentPaths.Clear();
            // Use the journal cursor captured immediately before MFT enumeration. Any activity during the scan
            // is present in the page just applied; reading a later journal position could silently lose records.
            v.PathLookup = null;
            v.BootstrapChangedIds.Clear();
            // Pairs the new entries with the journal id and the USN reached after catch-up, so the
            // snapshot saved next records exactly where replay must resume.
            v.JournalId = capability.JournalId;v.Position = journalPosition;
            // A read-only follower may not create durable checkpoints; its enumeration remains interim
            // until an elevated probing instance can persist the same verified state.
            if (!v.ReadOnlyJournalFollower) await SaveSnapshotAsync(v, token).ConfigureAwait(false);
            Notify(v, "Building lightweight MFT path lookup (one time).");
            // Anchors are refreshed before the lookup is built, because Build receives them.
            await RefreshMissingAncestorPathsAsync(v, token).ConfigureAwait(false);
            // One-time, on a worker thread: exact directory path for every file (O(N) memory).
            // On later warm starts a small adjacent cache is validated against the durable snapshot fingerprint,
            // avoiding the parent-chain rebuild before the first saved search becomes useful.
            v.PathLookup = await Task.Run(() => MftPathPrefixIndex.Build(v.Entries, token, v.AncestorAnchors), token).ConfigureAwait(false);
            v.LastPathLookupBuildUtc = DateTime.UtcNow;
            // Ready is set only once the lookup exists, so callers that wait for Ready get the
            // lookup-backed search paths.
            v.Ready = true;
            v.LastSnapshotUtc = DateTime.UtcNow;
            v.LastDurableCheckpointUtc = DateTime.UtcNow;
            Changed?.Invoke(this, EventArgs.Empty);
            // Saved after publishing; the helper swallows write failures, so a failed cache write
            // cannot undo Ready.
            await SavePathLookupCacheBestEffortAsync(v, token).ConfigureAwait(false);
        }
        finally { v.Building = false; }
    }

    /// <summary>
    /// The snapshot's length and last-write ticks are passed as the fingerprint, together with the
    /// current anchors. Without a snapshot file no cache is loaded.
    /// </summary>
    private static MftPathPrefixIndex? LoadPathLookupCache(Volume v, CancellationToken token)
    {
        if (!File.Exists(v.SnapshotPath)) return null;
        var fingerprint = new FileInfo(v.SnapshotPath);
        return MftPathPrefixIndex.TryLoadCache(v.LookupCachePath, fingerprint.Length,
            fingerprint.LastWriteTimeUtc.Ticks, v.AncestorAnchors, token);
    }

    /// <summary>
    /// Reads PathLookup once into a local, so a concurrent reset cannot swap the lookup mid-save.
    /// </summary>
    private static async Task SavePathLookupCacheBestEffortAsync(Volume v, CancellationToken token)
    {
        var lookup = v.PathLookup;
        if (lookup == null || !File.Exists(v.SnapshotPath)) return;
        try
        {
            var fingerprint = new FileInfo(v.SnapshotPath);
            await Task.Run(() => lookup.SaveCache(v.LookupCachePath, fingerprint.Length,
                fingerprint.LastWriteTimeUtc.Ticks, token), token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch
        {
            // A cache is a performance optimisation; the already-valid in-memory lookup is authoritative.
        }
    }

    /// <summary>
    /// Writes to a unique temp file and flushes it to disk. Then, under Gate, it replaces the
    /// snapshot and deletes the delta log. The outer finally removes the temp file whenever the
    /// move did not happen.
    /// </summary>
    private async Task SaveSnapshotAsync(Volume v, CancellationToken token)
    {
        Directory.CreateDirectory(_directory);
        // A GUID suffix with FileMode.CreateNew keeps two concurrent saves from writing the same
        // temp file.
        var temp = v.SnapshotPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await Task.Run(() =>
            {
                using var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    256 * 1024, FileOptions.SequentialScan);
                using var writer = new BinaryWriter(file, Encoding.UTF8, leaveOpen: true);
                writer.Write(SnapshotMagic); writer.Write(FormatVersion); writer.Write(v.Root);
                writer.Write(v.JournalId); writer.Write(v.Position);
                // A point-in-time copy, so the written count always equals the number of records
                // that follow it.
                var records = v.Entries.Values.ToArray();
                writer.Write(records.Length);
                int i = 0;
                foreach (var r in records)
                {
                    if ((i++ & 8191) == 0) token.ThrowIfCancellationRequested();
                    writer.Write(r.Id); writer.Write(r.ParentId); writer.Write(r.Name); writer.Write(r.IsDirectory);
                }
                // Flush(true) forces the data to disk before the rename makes it the live
                // snapshot.
                writer.Flush(); file.Flush(true);
            }, token).ConfigureAwait(false);
            // Serialize with delta appends on this volume.
            await v.Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Overwrites the existing snapshot in a single move, so readers see either the old
                // file or the complete new one.
                File.Move(temp, v.SnapshotPath, true);
                // The new snapshot includes every already-published delta; discard only successfully
                // superseded deltas so a reader cannot observe an old base with an inconsistent tail.
                if (File.Exists(v.JournalPath)) File.Delete(v.JournalPath);
            }
            finally { v.Gate.Release(); }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Applies changes in list order, so a later change to the same id wins. Deletions remove the
    /// id, and any other change upserts it. A non-deleting change with a null or empty name is
    /// ignored, leaving the existing record as it was.
    /// </summary>
    public static void ApplyChanges(ConcurrentDictionary<ulong, NtfsFileRecord> entries,
        IReadOnlyList<NtfsIdChange> changes)
    {
        foreach (var change in changes)
        {
            if (change.Deleted) entries.TryRemove(change.Id, out _);
            else if (!string.IsNullOrEmpty(change.Name))
                entries[change.Id] = new NtfsFileRecord(change.Id, change.ParentId, change.Name, change.IsDirectory);
        }
    }

    /// <summary>
    /// Appends one page under Gate, so it cannot land between a snapshot replace and the deletion
    /// of the old log. Flushing to disk means a page is either whole or becomes a truncated tail
    /// that LoadAsync skips.
    /// </summary>
    private static async Task AppendDeltaAsync(Volume v, NtfsIdJournalPage update, CancellationToken token)
    {
        await v.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(v.JournalPath)!);
            using var file = new FileStream(v.JournalPath, FileMode.Append, FileAccess.Write, FileShare.Read,
                64 * 1024, FileOptions.SequentialScan);
            using var writer = new BinaryWriter(file, Encoding.UTF8, leaveOpen: true);
            // The layout must match the reader in LoadAsync: magic, NextUsn, count, then id,
            // parent id, name, directory flag and deleted flag for each change. The reader rejects
            // any page with more than JournalPageSize changes.
            writer.Write(DeltaMagic); writer.Write(update.NextUsn); writer.Write(update.Changes.Count);
            foreach (var change in update.Changes)
            {
                writer.Write(change.Id); writer.Write(change.ParentId); writer.Write(change.Name);
                writer.Write(change.IsDirectory); writer.Write(change.Deleted);
            }
            writer.Flush(); file.Flush(true);
        }
        finally { v.Gate.Release(); }
    }

    /// <summary>
    /// Repeated identical messages are suppressed per volume, so periodic retries do not flood
    /// Status subscribers.
    /// </summary>
    private void Notify(Volume volume, string message)
    {
        if (string.Equals(volume.LastStatus, message, StringComparison.Ordinal)) return;
        volume.LastStatus = message; Status?.Invoke(volume.Root, message);
    }

    /// <summary>
    /// Cancels every worker through the shared token and closes each journal writer lease. It does
    /// not wait for the workers to finish.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        foreach (var volume in _volumes.Values)
        {
            volume.JournalWriterLease?.Dispose();
            volume.JournalWriterLease = null;
        }
        _stop.Dispose();
    }
    /// <summary>
    /// Per-drive state shared between the worker and search callers. Entries, AncestorAnchors and
    /// PathLookup are replaced by whole-reference assignment rather than edited in place.
    /// </summary>
    private sealed class Volume
    {
        public required string Root, SnapshotPath, JournalPath, LookupCachePath;public string? BootstrapDiagnostic;public MftPathPrefixIndex? PathLookup;public ulong JournalId;
        public long Position;
        /// <summary>
        /// Volatile because the worker writes these flags while search and wait calls read them on
        /// other threads.
        /// </summary>
        public volatile bool Ready, UsingSavedFallback;
        public bool Building;
        /// <summary>When true, never append journal deltas or persistent snapshot checkpoints.</summary>
        public bool ReadOnlyJournalFollower;
        public System.IO.FileStream? JournalWriterLease;
        public Task? Worker;
        /// <summary>
        /// Ids changed by delta replay during LoadAsync; cleared after a full enumeration.
        /// </summary>
        public readonly HashSet<ulong> BootstrapChangedIds = new();
        public ConcurrentDictionary<ulong, NtfsFileRecord> Entries = new();
        public IReadOnlyDictionary<ulong, string> AncestorAnchors = new Dictionary<ulong, string>();
        public DateTime LastPathLookupBuildUtc = DateTime.MinValue;
        /// <summary>
        /// Filled by SearchAsync with broker paths, read by later searches as a fallback, and
        /// cleared when a new enumeration is published.
        /// </summary>
        public ConcurrentDictionary<ulong, string> ResolvedMissingParentPaths = new();
        public DateTime LastDurableCheckpointUtc = DateTime.MinValue, LastSnapshotUtc = DateTime.MinValue;
        /// <summary>
        /// A single-slot semaphore that serialises snapshot replacement and delta appends for this
        /// volume.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Shown by DescribeStatus until the first Notify replaces it.
        /// </summary>
        public string LastStatus = "Waiting";
    }
}
