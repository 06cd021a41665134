/*
 * Collects live-index updates from any thread into one pending batch that the UI takes with Drain,
 * with all state guarded by a single lock. Detailed changes merge per path: a deleted prefix drops
 * queued upserts and narrower deletions beneath it, and an upsert drops pending deletions of
 * itself or its ancestors. When a bulk update arrives, or a detailed one would push the payload
 * past MaxDetailedPaths, the details are discarded and only root paths are kept until the next
 * Drain. Enqueue returns true only when no drain was already pending, so callers schedule at most
 * one drain at a time.
 */
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Thread-safe coalescing state for cross-thread live-index updates. Producers can
/// append on any thread, while the UI owns one scheduled drain at a time.
/// </summary>
public sealed class LiveIndexUiCoalescer
{
    /// <summary>
    /// Cap on the combined count of queued upserts and deleted prefixes.
    /// </summary>
    public const int MaxDetailedPaths = 512;
    private readonly object _gate = new();
    private readonly Dictionary<string, ScanNode> _upserts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _deletedPrefixes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _bulkRoots = new(StringComparer.OrdinalIgnoreCase);
    private int _changeCount;
    private bool _drainScheduled;
    /// <summary>
    /// While set, detailed updates only record their root, because the details are already
    /// incomplete.
    /// </summary>
    private bool _detailsCollapsedToBulk;

    public bool Enqueue(LiveIndexUpdatedEventArgs update)
    {
        lock (_gate)
        {
            // Every update counts as at least one change, so a ChangeCount of 0 still adds 1.
            _changeCount = SaturatingAdd(_changeCount, Math.Max(1, update.ChangeCount));
            if (_detailsCollapsedToBulk)
            {
                AddBulkRoot(update.RootPath);
                return MarkDrainScheduled();
            }

            int incomingPayloadCount = update.Upserts.Count + update.DeletedPrefixes.Count;
            // Example: 500 queued entries plus 13 incoming makes 513, which is over 512, so the
            // batch collapses to a root refresh.
            if (_upserts.Count + _deletedPrefixes.Count + incomingPayloadCount > MaxDetailedPaths)
            {
                // Conservative all-or-nothing rule: do not partially apply a
                // new batch, because that could leave a child visible after a
                // recycle event or vice versa. The root still refreshes.
                CollapseDetailedPayloadToBulk(update.RootPath);
                return MarkDrainScheduled();
            }

            // Deletions run before upserts, so an upsert in the same update that lies under a
            // deleted prefix survives and clears that prefix as its ancestor.
            foreach (var prefix in update.DeletedPrefixes)
            {
                // The new prefix covers any queued prefix at or below it, so those become
                // redundant.
                RemoveDeletedChildren(prefix);
                _deletedPrefixes.Add(prefix);
                RemoveUpsertsBelow(prefix);
            }

            foreach (var node in update.Upserts)
            {
                _upserts[node.FullPath] = node;
                // Keeps a pending deletion from hiding a node that was just upserted at or below
                // it.
                RemoveDeletedAncestors(node.FullPath);
            }

            if (_upserts.Count + _deletedPrefixes.Count > MaxDetailedPaths)
            {
                CollapseDetailedPayloadToBulk(update.RootPath);
            }

            return MarkDrainScheduled();
        }
    }

    public bool Enqueue(LiveIndexBulkUpdatedEventArgs update)
    {
        lock (_gate)
        {
            _changeCount = SaturatingAdd(_changeCount, Math.Max(1, update.ChangeCount));
            CollapseDetailedPayloadToBulk(update.RootPath);
            return MarkDrainScheduled();
        }
    }

    /// <summary>
    /// Snapshots the pending state into new lists, then resets it, so the next Enqueue returns true
    /// and schedules a fresh drain.
    /// </summary>
    public LiveIndexUiBatch Drain()
    {
        lock (_gate)
        {
            var batch = new LiveIndexUiBatch(
                _upserts.Values.ToList(),
                _deletedPrefixes.ToList(),
                _bulkRoots.ToList(),
                _changeCount);
            _upserts.Clear();
            _deletedPrefixes.Clear();
            _bulkRoots.Clear();
            _changeCount = 0;
            _detailsCollapsedToBulk = false;
            _drainScheduled = false;
            return batch;
        }
    }

    /// <summary>
    /// Drops all detailed entries but keeps the root, so the UI can still refresh that root as a
    /// whole.
    /// </summary>
    private void CollapseDetailedPayloadToBulk(string rootPath)
    {
        _upserts.Clear();
        _deletedPrefixes.Clear();
        AddBulkRoot(rootPath);
        _detailsCollapsedToBulk = true;
    }

    private void AddBulkRoot(string rootPath)
    {
        // A blank root adds nothing, so a collapsed batch can end up with no bulk roots at all.
        if (!string.IsNullOrWhiteSpace(rootPath))
            _bulkRoots.Add(rootPath);
    }

    private void RemoveDeletedChildren(string parent)
    {
        if (_deletedPrefixes.Count == 0) return;
        var remove = new List<string>();
        foreach (var prefix in _deletedPrefixes)
        {
            if (IsSameOrBelow(parent, prefix))
                remove.Add(prefix);
        }
        foreach (var prefix in remove)
            _deletedPrefixes.Remove(prefix);
    }

    private void RemoveUpsertsBelow(string parent)
    {
        if (_upserts.Count == 0) return;
        var remove = new List<string>();
        foreach (var path in _upserts.Keys)
        {
            if (IsSameOrBelow(parent, path))
                remove.Add(path);
        }
        foreach (var path in remove)
            _upserts.Remove(path);
    }

    private void RemoveDeletedAncestors(string path)
    {
        if (_deletedPrefixes.Count == 0) return;
        var remove = new List<string>();
        foreach (var prefix in _deletedPrefixes)
        {
            if (IsSameOrBelow(prefix, path))
                remove.Add(prefix);
        }
        foreach (var prefix in remove)
            _deletedPrefixes.Remove(prefix);
    }

    /// <summary>
    /// Returns true only on the transition from unscheduled to scheduled.
    /// </summary>
    private bool MarkDrainScheduled()
    {
        if (_drainScheduled)
            return false;
        _drainScheduled = true;
        return true;
    }

    /// <summary>
    /// Example: a current value of int.MaxValue - 1 plus 5 yields int.MaxValue instead of
    /// overflowing.
    /// </summary>
    private static int SaturatingAdd(int current, int increment)
        => increment > int.MaxValue - current
            ? int.MaxValue
            : current + increment;

    private static bool IsSameOrBelow(string parent, string path)
    {
        // If the path comparison throws, the paths are treated as unrelated, so the entry is kept.
        try { return IndexStore.IsSameOrParent(parent, path); }
        catch { return false; }
    }
}

public sealed record LiveIndexUiBatch(
    IReadOnlyList<ScanNode> Upserts,
    IReadOnlyList<string> DeletedPrefixes,
    IReadOnlyList<string> BulkRoots,
    int ChangeCount)
{
    /// <summary>
    /// Batches produced after a collapse have only bulk roots, so HasDetailedChanges is false for
    /// them.
    /// </summary>
    public bool HasDetailedChanges => Upserts.Count > 0 || DeletedPrefixes.Count > 0;
    public bool HasBulkChanges => BulkRoots.Count > 0;
    public bool HasAnyChanges => HasDetailedChanges || HasBulkChanges;
}
