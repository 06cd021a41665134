using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// A journal position taken before a rescan. IsAvailable false means there is none, and Message
/// says why.
/// </summary>
public sealed record IndexRefreshJournalCheckpoint(bool IsAvailable, ulong JournalId, long StartUsn, string Message);

/// <summary>
/// The outcome of replaying the journal into a fresh scan. CheckpointValid means the scanned tree
/// is current up to NextUsn of journal JournalId.
/// </summary>
public sealed record IndexRefreshHandoffResult(bool CheckpointValid, ulong JournalId, long NextUsn, int AppliedChanges, string Message);

/// <summary>
/// Hands a monitored folder from a rescan back to live monitoring without losing changes made
/// while the scan ran: the journal position is taken before the scan and every change recorded
/// since is replayed into the scanned tree before it is saved.
/// </summary>
public sealed class IndexRefreshHandoffService
{
    private readonly FolderScanner _scanner;
    private readonly IndexServiceClient _client;

    public IndexRefreshHandoffService(FolderScanner scanner, IndexServiceClient client)
    {
        _scanner = scanner;
        _client = client;
    }

    public async Task<IndexRefreshJournalCheckpoint> CaptureBeforeScanAsync(string folderPath, CancellationToken cancellationToken)
    {
        var capability = await IndexLiveMonitorService.CheckJournalAsync(_client, folderPath, cancellationToken).ConfigureAwait(false);
        return capability.JournalAvailable
            ? new IndexRefreshJournalCheckpoint(true, capability.JournalId, capability.NextUsn, capability.Message)
            : new IndexRefreshJournalCheckpoint(false, 0, 0, "No change journal checkpoint: " + capability.Message);
    }

    /// <summary>
    /// Never throws for an unavailable journal or service: the result then says the checkpoint
    /// is not valid. Only cancellation is thrown.
    /// </summary>
    public async Task<IndexRefreshHandoffResult> ReplayAfterScanAsync(ScanNode root, IndexRefreshJournalCheckpoint checkpoint, IReadOnlyCollection<CleanupRule> rules, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, CancellationToken cancellationToken)
    {
        if (!checkpoint.IsAvailable) return new IndexRefreshHandoffResult(false, 0, 0, 0, checkpoint.Message);

        string rootPath = IndexStore.NormalizePath(root.FullPath);
        var options = new IndexLiveMonitorService.MonitorOptions(rules, PathExclusionService.NormalizeExcludedFolders(excludedFolders), excludeWindowsRecycleBin);
        MutableIndexTree? tree = null;
        var gate = new object();
        long position = checkpoint.StartUsn;
        int applied = 0;
        while (true)
        {
            var page = await IndexLiveMonitorService.ReadJournalAsync(_client, rootPath, checkpoint.JournalId, position, cancellationToken).ConfigureAwait(false);
            if (page.RequiresFullRefresh || (!page.Success && page.NextUsn <= position))
                return new IndexRefreshHandoffResult(false, 0, 0, applied, "Changes made during the scan could not be replayed: " + page.Message);
            foreach (var change in page.Changes)
            {
                tree ??= new MutableIndexTree(root);
                var mutation = await IndexLiveMonitorService.ApplyChangeAsync(tree, gate, rootPath, _scanner, change, options, cancellationToken).ConfigureAwait(false);
                applied += mutation.ChangeCount;
            }
            position = page.NextUsn;
            if (page.Success) break;
        }
        return new IndexRefreshHandoffResult(true, checkpoint.JournalId, position, applied, $"Replayed {applied:N0} change(s) made during the scan.");
    }

    /// <summary>
    /// Records a valid post-scan checkpoint on the folder, or clears it so that live monitoring
    /// does not catch up from a position the saved index does not match.
    /// </summary>
    public static void ApplyCheckpoint(IndexedFolderSettings settings, IndexRefreshHandoffResult result)
    {
        settings.ChangeJournalId = result.CheckpointValid ? result.JournalId : 0;
        settings.LastJournalPosition = result.CheckpointValid ? result.NextUsn : 0;
        settings.LastMonitorCheckpointUtc = result.CheckpointValid ? DateTime.UtcNow : null;
    }
}
