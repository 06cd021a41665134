using System.Threading.Channels;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Keeps the saved indexes of monitored folders current while the program runs. Live changes
/// come from a FileSystemWatcher (no elevation needed); on start each root catches up from its
/// saved journal checkpoint through the index service (or the in-process NTFS journal reader),
/// asking for a full refresh when the journal cannot bridge the gap. Changes go to the cached
/// mutable root through MutableIndexTree and to the search catalogue; events are raised on a
/// worker thread.
/// </summary>
public sealed class IndexLiveMonitorService : IDisposable
{
    private const int JournalReadMaxRecords = 250_000;
    private static readonly TimeSpan BurstDelay = TimeSpan.FromMilliseconds(100);
    private readonly IndexStore _indexStore;
    private readonly FolderScanner _scanner;
    private readonly IndexServiceClient _client;
    private readonly Dictionary<string, RootMonitor> _monitors = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _configureGate = new(1, 1);
    private bool _disposed;

    public IndexLiveMonitorService(IndexStore indexStore, FolderScanner scanner, IndexServiceClient client)
    {
        _indexStore = indexStore;
        _scanner = scanner;
        _client = client;
    }

    public event EventHandler<LiveIndexUpdatedEventArgs>? IndexUpdated;
    public event EventHandler<LiveIndexBulkUpdatedEventArgs>? BulkIndexUpdated;
    public event EventHandler<LiveIndexMonitorStatusEventArgs>? StatusChanged;
    public event EventHandler<LiveIndexMonitorStatusEventArgs>? FullRefreshRequired;
    public event EventHandler<LiveIndexCheckpointSavedEventArgs>? CheckpointSaved;

    /// <summary>
    /// Quiet time after live changes before the index is saved, with a fresh journal checkpoint
    /// when one can be kept.
    /// </summary>
    public TimeSpan CheckpointDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The MFT namespace of a root (FastNtfsIndex.SnapshotNamespaceAsync), used after a journal
    /// catch-up to remove or add what the journal replay missed. Null skips that step.
    /// </summary>
    public Func<string, CancellationToken, Task<MftNamespaceSnapshot?>>? NamespaceSnapshotProvider { get; set; }

    /// <summary>
    /// Stops roots no longer wanted and starts every enabled folder that monitors changes.
    /// </summary>
    public async Task ConfigureAsync(IEnumerable<IndexedFolderSettings> folders, IReadOnlyCollection<CleanupRule> rules, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, CancellationToken cancellationToken = default)
    {
        var options = new MonitorOptions(rules.ToList(), PathExclusionService.NormalizeExcludedFolders(excludedFolders), excludeWindowsRecycleBin);
        var wanted = new Dictionary<string, IndexedFolderSettings>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders.Where(f => f.Enabled && f.MonitorChanges && !string.IsNullOrWhiteSpace(f.Path)))
        {
            try { wanted.TryAdd(IndexStore.NormalizePath(folder.Path), folder); }
            catch { /* a path that cannot be normalized is not monitored */ }
        }

        await _configureGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_monitors)
            {
                foreach (var root in _monitors.Keys.Where(r => !wanted.ContainsKey(r)).ToList()) StopRoot(root);
            }

            foreach (var (root, settings) in wanted)
            {
                var mutable = await _indexStore.GetMutableRootAsync(root, cancellationToken).ConfigureAwait(false);
                lock (_monitors)
                {
                    if (_monitors.TryGetValue(root, out var running))
                    {
                        // The same tree keeps its monitor; a rescan that saved a new tree restarts it.
                        if (mutable != null && ReferenceEquals(running.Mutable.Root, mutable.Root))
                        {
                            running.Settings = settings;
                            running.Options = options;
                            continue;
                        }
                        StopRoot(root);
                    }
                }

                if (mutable == null)
                {
                    FullRefreshRequired?.Invoke(this, new LiveIndexMonitorStatusEventArgs(root, "No saved index to monitor; a full refresh is required."));
                    continue;
                }
                if (!Directory.Exists(root))
                {
                    StatusChanged?.Invoke(this, new LiveIndexMonitorStatusEventArgs(root, "The folder is not available; live monitoring is paused.", IsError: true, AutoRepairNow: false));
                    continue;
                }

                var monitor = new RootMonitor(this, root, settings, options, mutable);
                try
                {
                    monitor.Start();
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
                {
                    monitor.Stop();
                    StatusChanged?.Invoke(this, new LiveIndexMonitorStatusEventArgs(root, "Live monitoring could not start: " + ex.Message, IsError: true, AutoRepairNow: false));
                    continue;
                }
                lock (_monitors) _monitors[root] = monitor;
            }
        }
        finally
        {
            _configureGate.Release();
        }
    }

    public void StopAll()
    {
        lock (_monitors)
        {
            foreach (var root in _monitors.Keys.ToList()) StopRoot(root);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        StopAll();
    }

    private void StopRoot(string root)
    {
        if (_monitors.Remove(root, out var monitor)) monitor.Stop();
    }

    /// <summary>The service's answer, or the in-process NTFS check when the service is not reachable.</summary>
    internal static async Task<NtfsMonitorCapability> CheckJournalAsync(IndexServiceClient client, string path, CancellationToken token)
        => await client.CheckNtfsAsync(path, Math.Min(2500, client.TimeoutMs), token).ConfigureAwait(false)
           ?? await Task.Run(() => NtfsChangeJournal.Check(path), token).ConfigureAwait(false);

    internal static async Task<NtfsJournalReadResult> ReadJournalAsync(IndexServiceClient client, string root, ulong journalId, long startUsn, CancellationToken token)
        => await client.ReadJournalAsync(root, journalId, startUsn, JournalReadMaxRecords, token).ConfigureAwait(false)
           ?? await Task.Run(() => NtfsChangeJournal.ReadChanges(root, journalId, startUsn, JournalReadMaxRecords), token).ConfigureAwait(false);

    /// <summary>
    /// Applies one path change to the tree: a rename moves the known node, a folder is scanned
    /// and reconciled, a file is upserted, and a path gone from disk is deleted. Paths outside the
    /// root, the root itself and excluded paths are ignored. Tree changes are made under gate.
    /// </summary>
    internal static async Task<LiveIndexMutation> ApplyChangeAsync(MutableIndexTree tree, object gate, string root, FolderScanner scanner, LiveFileChange change, MonitorOptions options, CancellationToken token)
    {
        var none = new LiveIndexMutation(Array.Empty<ScanNode>(), Array.Empty<string>(), 0);
        string path;
        string? oldPath;
        try
        {
            path = IndexStore.NormalizePath(change.Path);
            oldPath = change.OldPath == null ? null : IndexStore.NormalizePath(change.OldPath);
        }
        catch
        {
            return none;
        }

        bool inScope = IndexStore.IsSameOrParent(root, path) && !string.Equals(root, path, StringComparison.OrdinalIgnoreCase)
                       && !PathExclusionService.IsExcluded(path, options.ExcludedFolders, options.ExcludeWindowsRecycleBin);
        if (oldPath != null && tree.Contains(oldPath))
        {
            lock (gate)
            {
                return inScope && (File.Exists(path) || Directory.Exists(path)) ? tree.Rename(oldPath, path, options.Rules) : tree.Delete(oldPath);
            }
        }
        if (!inScope) return none;

        if (Directory.Exists(path))
        {
            // A folder's own change notice adds nothing: its entries report their own changes.
            if (change.Kind == LiveFileChangeKind.Changed && tree.Find(path) is { IsDirectory: true }) return none;
            ScanNode subtree;
            try
            {
                // A directory link or junction is not followed, as in a scan: it has no place in the tree.
                if (DirectoryTraversalPolicy.ShouldSkipDirectory(path, File.GetAttributes(path))) lock (gate) return tree.Delete(path);
                subtree = await scanner.ScanAsync(path, null, options.ExcludedFolders, options.ExcludeWindowsRecycleBin, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (Directory.Exists(path)) return none;
                lock (gate) return tree.Delete(path);
            }
            // The scanner names a scan root by its full path; inside the tree it is a child.
            subtree.Name = Path.GetFileName(path);
            lock (gate) return tree.ReconcileDirectorySubtree(subtree, options.Rules);
        }

        lock (gate) return File.Exists(path) ? tree.UpsertFile(path, options.Rules) : tree.Delete(path);
    }

    internal sealed record MonitorOptions(IReadOnlyCollection<CleanupRule> Rules, List<string> ExcludedFolders, bool ExcludeWindowsRecycleBin);

    /// <summary>One monitored root: its watcher, its queue of changes and the worker applying them.</summary>
    private sealed class RootMonitor
    {
        private readonly IndexLiveMonitorService _owner;
        private readonly string _root;
        private readonly Channel<LiveFileChange> _queue = Channel.CreateUnbounded<LiveFileChange>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource _stop = new();
        private FileSystemWatcher? _watcher;
        private MutableIndexTree? _tree;
        private ulong _journalId;
        // Checkpoints are saved only after a successful catch-up, so a tree that may have missed
        // changes is never marked current.
        private bool _canCheckpoint;
        private bool _dirty;

        public RootMonitor(IndexLiveMonitorService owner, string root, IndexedFolderSettings settings, MonitorOptions options, MutableIndexRoot mutable)
        {
            _owner = owner;
            _root = root;
            Settings = settings;
            Options = options;
            Mutable = mutable;
        }

        public volatile IndexedFolderSettings Settings;
        public volatile MonitorOptions Options;
        public MutableIndexRoot Mutable { get; }

        public void Start()
        {
            // The watcher starts before the catch-up, so changes made meanwhile are queued.
            _watcher = new FileSystemWatcher(_root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Created += (_, e) => _queue.Writer.TryWrite(new LiveFileChange(LiveFileChangeKind.Created, e.FullPath));
            _watcher.Changed += (_, e) => _queue.Writer.TryWrite(new LiveFileChange(LiveFileChangeKind.Changed, e.FullPath));
            _watcher.Deleted += (_, e) => _queue.Writer.TryWrite(new LiveFileChange(LiveFileChangeKind.Deleted, e.FullPath));
            _watcher.Renamed += (_, e) => _queue.Writer.TryWrite(new LiveFileChange(LiveFileChangeKind.Created, e.FullPath, e.OldFullPath));
            _watcher.Error += (_, e) =>
            {
                _canCheckpoint = false;
                _owner.FullRefreshRequired?.Invoke(_owner, new LiveIndexMonitorStatusEventArgs(_root,
                    "Live change notifications were lost (" + e.GetException().Message + "); a full refresh is required.", IsError: true, LiveMonitoringCanContinue: true));
            };
            _watcher.EnableRaisingEvents = true;
            _ = Task.Run(() => RunAsync(_stop.Token));
        }

        public void Stop()
        {
            _watcher?.Dispose();
            _queue.Writer.TryComplete();
            _stop.Cancel();
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                lock (Mutable.Gate) _tree = new MutableIndexTree(Mutable.Root);
                await CatchUpAsync(token).ConfigureAwait(false);
                while (true)
                {
                    using var quiet = CancellationTokenSource.CreateLinkedTokenSource(token);
                    if (_dirty) quiet.CancelAfter(_owner.CheckpointDelay);
                    bool more;
                    try
                    {
                        more = await _queue.Reader.WaitToReadAsync(quiet.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        await SaveLiveCheckpointAsync(token).ConfigureAwait(false);
                        continue;
                    }
                    if (!more) return;
                    // A burst of notices (a copy, an unzip) is applied as one batch.
                    await Task.Delay(BurstDelay, token).ConfigureAwait(false);
                    await ApplyQueuedAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _owner.FullRefreshRequired?.Invoke(_owner, new LiveIndexMonitorStatusEventArgs(_root, "Live monitoring stopped: " + ex.Message, IsError: true));
            }
        }

        private async Task CatchUpAsync(CancellationToken token)
        {
            var settings = Settings;
            if (settings.ChangeJournalId == 0 || settings.LastJournalPosition <= 0)
            {
                var capability = await CheckJournalAsync(_owner._client, _root, token).ConfigureAwait(false);
                _owner.StatusChanged?.Invoke(_owner, new LiveIndexMonitorStatusEventArgs(_root,
                    "Live monitoring is on. " + (capability.JournalAvailable
                        ? "This index has no journal checkpoint yet; changes made while FSD was closed wait for the next refresh."
                        : capability.Message),
                    LiveMonitoringCanContinue: true, AutoRepairNow: false));
                return;
            }

            ulong journalId = settings.ChangeJournalId;
            long position = settings.LastJournalPosition;
            int replayed = 0;
            while (true)
            {
                var page = await ReadJournalAsync(_owner._client, _root, journalId, position, token).ConfigureAwait(false);
                if (page.RequiresFullRefresh || (!page.Success && page.NextUsn <= position))
                {
                    _owner.FullRefreshRequired?.Invoke(_owner, new LiveIndexMonitorStatusEventArgs(_root,
                        "Changes made while FSD was closed cannot be caught up: " + page.Message, LiveMonitoringCanContinue: true));
                    return;
                }
                replayed += await ApplyBatchAsync(page.Changes, token).ConfigureAwait(false);
                position = page.NextUsn;
                if (page.Success) break;
            }

            replayed += await ReconcileWithMftAsync(token).ConfigureAwait(false);
            await ApplyQueuedAsync(token).ConfigureAwait(false);
            _journalId = journalId;
            _canCheckpoint = true;
            await SaveCheckpointAsync((journalId, position), replayed > 0 || _dirty, token).ConfigureAwait(false);
            _owner.StatusChanged?.Invoke(_owner, new LiveIndexMonitorStatusEventArgs(_root,
                $"Caught up {replayed:N0} change(s) from the NTFS journal; live monitoring is on.", LiveMonitoringCanContinue: true, AutoRepairNow: false));
        }

        /// <summary>
        /// The journal is a change stream; the MFT is the namespace. Whatever the replay missed is
        /// planned by MftNamespaceRecovery and applied like any other change.
        /// </summary>
        private async Task<int> ReconcileWithMftAsync(CancellationToken token)
        {
            var provider = _owner.NamespaceSnapshotProvider;
            var snapshot = provider == null ? null : await provider(_root, token).ConfigureAwait(false);
            // Unresolved records would look like deletions, so only a complete namespace is used.
            if (snapshot == null || snapshot.UnresolvedFileReferences > 0) return 0;
            List<(string Path, bool IsFolder)> saved;
            lock (Mutable.Gate) saved = _tree!.Root.DescendantsAndSelf().Select(n => (n.FullPath, n.IsDirectory)).ToList();
            var plan = MftNamespaceRecovery.PlanChanges(snapshot.Paths, saved, _root, token);
            return await ApplyBatchAsync(plan, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Without a checkpoint the changed tree is still saved, and no position is recorded: the
        /// next start asks the journal from the last one, or refreshes.
        /// </summary>
        private async Task SaveLiveCheckpointAsync(CancellationToken token)
        {
            var capability = _canCheckpoint ? await CheckJournalAsync(_owner._client, _root, token).ConfigureAwait(false) : null;
            if (capability != null && (!capability.JournalAvailable || capability.JournalId != _journalId))
            {
                _canCheckpoint = false;
                _owner.StatusChanged?.Invoke(_owner, new LiveIndexMonitorStatusEventArgs(_root,
                    "Live monitoring is on, but the journal checkpoint cannot be kept: " + capability.Message, LiveMonitoringCanContinue: true, AutoRepairNow: false));
            }
            // Everything noticed up to the sampled tip goes into the saved index first.
            await ApplyQueuedAsync(token).ConfigureAwait(false);
            await SaveCheckpointAsync(_canCheckpoint ? (capability!.JournalId, capability.NextUsn) : null, true, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Once a fresh tree of this root has been saved (a rescan), this tree is out of date:
        /// neither it nor its checkpoint is saved.
        /// </summary>
        private async Task SaveCheckpointAsync((ulong JournalId, long NextUsn)? checkpoint, bool saveIndex, CancellationToken token)
        {
            bool current = !saveIndex || await _owner._indexStore.SaveAsync(Mutable, token).ConfigureAwait(false);
            _dirty = false;
            if (current && checkpoint is { } position)
                _owner.CheckpointSaved?.Invoke(_owner, new LiveIndexCheckpointSavedEventArgs(Settings, position.JournalId, position.NextUsn));
        }

        private async Task ApplyQueuedAsync(CancellationToken token)
        {
            var changes = new List<LiveFileChange>();
            while (_queue.Reader.TryRead(out var change)) changes.Add(change);
            if (changes.Count > 0) await ApplyBatchAsync(changes, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies changes in order and publishes them. Each published delta removes before it
        /// adds, so an upsert below a pending deleted prefix starts a new delta. A pass larger than
        /// the UI keeps in detail is announced as one bulk update.
        /// </summary>
        private async Task<int> ApplyBatchAsync(IEnumerable<LiveFileChange> changes, CancellationToken token)
        {
            var options = Options;
            var updates = new List<LiveIndexUpdatedEventArgs>();
            var upserts = new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase);
            var deleted = new List<string>();
            int count = 0, total = 0, detailed = 0;

            void Publish()
            {
                if (upserts.Count == 0 && deleted.Count == 0) return;
                var delta = new LiveIndexUpdatedEventArgs(_root, upserts.Values.ToList(), deleted.ToList(), count);
                _owner._indexStore.ApplySearchCatalogDelta(_root, delta.Upserts, delta.DeletedPrefixes);
                updates.Add(delta);
                detailed += delta.Upserts.Count + delta.DeletedPrefixes.Count;
                total += count;
                upserts.Clear();
                deleted.Clear();
                count = 0;
            }

            foreach (var change in changes)
            {
                var mutation = await ApplyChangeAsync(_tree!, Mutable.Gate, _root, _owner._scanner, change, options, token).ConfigureAwait(false);
                if (mutation.ChangeCount == 0) continue;
                if (mutation.Upserts.Any(node => deleted.Any(prefix => IndexStore.IsSameOrParent(prefix, node.FullPath))) || upserts.Count + deleted.Count >= LiveIndexUiCoalescer.MaxDetailedPaths)
                    Publish();
                foreach (var prefix in mutation.DeletedPrefixes)
                {
                    foreach (var below in upserts.Keys.Where(path => IndexStore.IsSameOrParent(prefix, path)).ToList()) upserts.Remove(below);
                    deleted.Add(prefix);
                }
                foreach (var node in mutation.Upserts) upserts[node.FullPath] = node;
                count += mutation.ChangeCount;
            }
            Publish();
            if (updates.Count == 0) return 0;

            _dirty = true;
            _owner._indexStore.ScheduleSearchCatalogCompactionIfNeeded(_root);
            if (detailed > LiveIndexUiCoalescer.MaxDetailedPaths)
                _owner.BulkIndexUpdated?.Invoke(_owner, new LiveIndexBulkUpdatedEventArgs(_root, total));
            else
                foreach (var update in updates) _owner.IndexUpdated?.Invoke(_owner, update);
            return total;
        }
    }
}
