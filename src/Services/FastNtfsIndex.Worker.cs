namespace FolderSpaceDetective.Services;

public sealed partial class FastNtfsIndex
{
    private const int JournalPageSize = 4096;
    private const int LookupRebuildChangeCount = 65_536;
    private static readonly TimeSpan JournalPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SnapshotCompactionInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// One pass of the per-volume worker: bootstrap from the saved snapshot (or a fresh MFT
    /// enumeration), then follow the ID journal until the service or the journal stops serving.
    /// It throws only cancellation. Whenever the volume is left without a ready catalogue it is
    /// marked as using the saved search, so startup does not wait out its bootstrap.
    /// </summary>
    private async Task RunVolumeAsync(Volume v, CancellationToken token)
    {
        try
        {
            var capability = await _client.CheckNtfsAsync(v.Root, 2500, token).ConfigureAwait(false);
            if (capability == null || !capability.IsLocalNtfs || !capability.JournalAvailable)
            {
                Fallback(v, capability == null
                    ? "Fast NTFS index service is not available; using the saved search index."
                    : capability.Message + " Using the saved search index.");
                return;
            }

            AcquireWriterLease(v);
            if (!v.Ready)
            {
                if (await LoadAsync(v, capability, token).ConfigureAwait(false))
                {
                    Notify(v, "Restoring fast NTFS catalogue from its snapshot.");
                    await RefreshMissingAncestorPathsAsync(v, token).ConfigureAwait(false);
                    var lookup = await Task.Run(() => LoadPathLookupCache(v, token) ?? MftPathPrefixIndex.Build(v.Entries, token, v.AncestorAnchors), token).ConfigureAwait(false);
                    // A cache fingerprinted to the snapshot does not know the ids the delta log changed.
                    lookup.ApplyChangedIds(v.BootstrapChangedIds);
                    v.BootstrapChangedIds.Clear();
                    v.PathLookup = lookup;
                    v.LastPathLookupBuildUtc = DateTime.UtcNow;
                    // The bounded post-snapshot delta is applied before searches may use the volume.
                    if (await FollowJournalAsync(v, untilCaughtUp: true, token).ConfigureAwait(false))
                    {
                        v.Ready = true;
                        Changed?.Invoke(this, EventArgs.Empty);
                    }
                }
                if (!v.Ready) await EnumerateAsync(v, capability, token).ConfigureAwait(false);
                if (!v.Ready)
                {
                    // EnumerateAsync already said why.
                    v.UsingSavedFallback = true;
                    return;
                }
            }

            v.UsingSavedFallback = false;
            Notify(v, $"Fast NTFS catalogue ready ({v.Entries.Count:N0} records).");
            await FollowJournalAsync(v, untilCaughtUp: false, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            v.Ready = false;
            Fallback(v, "Fast NTFS catalogue stopped (" + ex.Message + "); using the saved search index.");
        }
    }

    /// <summary>
    /// Applies ID-journal pages from the volume's position. With untilCaughtUp it returns true
    /// once the tip is reached; otherwise it keeps polling. It returns false, leaving the volume
    /// not ready, when the service stops answering or the journal can no longer be followed.
    /// </summary>
    private async Task<bool> FollowJournalAsync(Volume v, bool untilCaughtUp, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var page = await _client.ReadIdJournalAsync(v.Root, v.JournalId, v.Position, JournalPageSize, token).ConfigureAwait(false);
            if (page == null || page.RequiresReenumeration || page.NextUsn < v.Position)
            {
                v.Ready = false;
                v.PathLookup = null;
                Fallback(v, page == null
                    ? "MFT service stopped answering; using the saved search index."
                    : "NTFS journal can no longer be followed (" + page.Message + "); the catalogue will be enumerated again.");
                return false;
            }

            if (page.NextUsn > v.Position || page.Changes.Count > 0)
            {
                ApplyChanges(v.Entries, page.Changes);
                v.PathLookup?.ApplyChanges(page.Changes);
                if (!v.ReadOnlyJournalFollower && page.Changes.Count > 0) await AppendDeltaAsync(v, page, token).ConfigureAwait(false);
                v.Position = page.NextUsn;
                if (page.Changes.Count > 0) Changed?.Invoke(this, EventArgs.Empty);
            }

            if (!page.Success) continue;
            if (untilCaughtUp) return true;
            await CompactIfDueAsync(v, token).ConfigureAwait(false);
            await Task.Delay(JournalPollInterval, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rewrites the snapshot (which drops the delta log) and rebuilds the path lookup once enough
    /// time or changes have accumulated.
    /// </summary>
    private async Task CompactIfDueAsync(Volume v, CancellationToken token)
    {
        bool lookupDue = (v.PathLookup?.PendingChangeCount ?? 0) >= LookupRebuildChangeCount;
        bool snapshotDue = !v.ReadOnlyJournalFollower && DateTime.UtcNow - v.LastSnapshotUtc >= SnapshotCompactionInterval && File.Exists(v.JournalPath);
        if (!lookupDue && !snapshotDue) return;
        if (snapshotDue)
        {
            await SaveSnapshotAsync(v, token).ConfigureAwait(false);
            v.LastSnapshotUtc = v.LastDurableCheckpointUtc = DateTime.UtcNow;
        }
        v.PathLookup = await Task.Run(() => MftPathPrefixIndex.Build(v.Entries, token, v.AncestorAnchors), token).ConfigureAwait(false);
        v.LastPathLookupBuildUtc = DateTime.UtcNow;
        await SavePathLookupCacheBestEffortAsync(v, token).ConfigureAwait(false);
    }

    /// <summary>
    /// One process writes the volume's snapshot and delta log; another instance that finds the
    /// lease taken only follows the journal in memory.
    /// </summary>
    private void AcquireWriterLease(Volume v)
    {
        if (v.JournalWriterLease != null) return;
        try
        {
            Directory.CreateDirectory(_directory);
            v.JournalWriterLease = new FileStream(v.JournalPath + ".lease", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            v.ReadOnlyJournalFollower = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            v.ReadOnlyJournalFollower = true;
        }
    }

    private void Fallback(Volume v, string message)
    {
        if (!v.Ready) v.UsingSavedFallback = true;
        Notify(v, message);
    }
}
