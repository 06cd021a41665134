using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Namespace reconciliation for the USN live index.
///
/// USN records are a change stream, not a frozen namespace snapshot.  Startup
/// recovery can therefore discard a record that refers to a path that was later
/// deleted while that startup process was no longer running.  Once the stale
/// process has exited, no additional USN record is emitted for that missed
/// deletion, and the cached node can remain visible after Explorer.
///
/// The NTFS MFT is the authoritative namespace for an NTFS volume.  After
/// queued records have been replayed, enumerate the current on-disk namespace
/// and compare it to the cached subtree.  Only paths under the selected root
/// may be removed; a different folder scan can never be deleted by this sweep.
/// </summary>
public static class MftNamespaceRecovery
{
    /// <summary>
    /// Plans synthetic live-index changes needed to make a cached subtree match
    /// the authoritative NTFS MFT namespace.  The function is pure and takes
    /// plain inputs, so its file/folder policy can be unit-tested without P/Invoke.
    ///
    /// Deleted paths are emitted before created paths.  Within each group a
    /// shorter parent sorts before its children.  LiveIndex.ApplyDeletedPrefix
    /// and ApplyCreated deliberately remove older descendants/ancestors, so the
    /// hostile parent↔child swap case converges regardless of how the MFT and
    /// cached chains are ordered.
    /// </summary>
    public static IReadOnlyList<LiveFileChange> PlanChanges(
        IEnumerable<(string Path, bool IsFolder)> mftPaths,
        IEnumerable<(string Path, bool IsFolder)> savedNodes,
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        // The root and every path are normalized so the case-insensitive lookups compare like
        // forms.
        var root = IndexStore.NormalizePath(rootPath);
        // If a path occurs twice, the last folder flag seen wins.
        var current = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var cancellationCheckedItems = 0;
        foreach (var item in mftPaths)
        {
            // Checks cancellation once every 4096 items, when the count's low 12 bits are zero,
            // e.g. items 4096 and 8192.
            if ((++cancellationCheckedItems & 4095) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            var full = IndexStore.NormalizePath(item.Path);
            // Paths outside the root are dropped here, so they can never be planned for deletion.
            if (IndexStore.IsSameOrParent(root, full)) current[full] = item.IsFolder;
        }

        var saved = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // The counter restarts so the second sequence is checked on the same cadence.
        cancellationCheckedItems = 0;
        foreach (var item in savedNodes)
        {
            if ((++cancellationCheckedItems & 4095) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            var full = IndexStore.NormalizePath(item.Path);
            if (IndexStore.IsSameOrParent(root, full)) saved[full] = item.IsFolder;
        }

        // Root must never be deleted through this path. A full scan of another
        // volume/drive cannot be a descendant of the selected root; UI-level
        // drive-root checks still decide whether volume metadata is valid.
        IEnumerable<LiveFileChange> deleted = saved
            .Where(p => !string.Equals(p.Key, root, StringComparison.OrdinalIgnoreCase)
                        && (!current.TryGetValue(p.Key, out var currentIsFolder) || currentIsFolder != p.Value))
            .OrderBy(p => p.Key.Length)
            .Select(p => new LiveFileChange(LiveFileChangeKind.Deleted, p.Key, null));
        // A path whose folder flag differs appears in both lists, so it is deleted and then
        // created with its new kind.
        IEnumerable<LiveFileChange> created = current
            .Where(p => !string.Equals(p.Key, root, StringComparison.OrdinalIgnoreCase)
                        && (!saved.TryGetValue(p.Key, out var savedIsFolder) || savedIsFolder != p.Value))
            .OrderBy(p => p.Key.Length)
            .Select(p => new LiveFileChange(LiveFileChangeKind.Created, p.Key, null));

        // All deletions precede all creations. Within each group shorter paths come first, e.g.
        // C:\a (4 chars) before C:\a\b (6). ToList evaluates the lazy queries once.
        return deleted.Concat(created).ToList();
    }
}
