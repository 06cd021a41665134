using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed record IndexRefreshJournalCheckpoint(bool IsAvailable, ulong JournalId, long StartUsn, string Message);

public sealed record IndexRefreshHandoffResult(bool CheckpointValid, ulong JournalId, long NextUsn, int AppliedChanges, string Message);

public sealed class IndexRefreshHandoffService
{
    public IndexRefreshHandoffService(FolderScanner scanner, IndexServiceClient client) { }
    public Task<IndexRefreshJournalCheckpoint> CaptureBeforeScanAsync(string folderPath, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<IndexRefreshHandoffResult> ReplayAfterScanAsync(ScanNode root, IndexRefreshJournalCheckpoint checkpoint, IReadOnlyCollection<CleanupRule> rules, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, CancellationToken cancellationToken) => throw new NotImplementedException();
    public static void ApplyCheckpoint(IndexedFolderSettings settings, IndexRefreshHandoffResult result) => throw new NotImplementedException();
}
