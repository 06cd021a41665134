using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class IndexLiveMonitorService : IDisposable
{
    public IndexLiveMonitorService(IndexStore indexStore, FolderScanner scanner, IndexServiceClient client) { }

    public event EventHandler<LiveIndexUpdatedEventArgs>? IndexUpdated;
    public event EventHandler<LiveIndexBulkUpdatedEventArgs>? BulkIndexUpdated;
    public event EventHandler<LiveIndexMonitorStatusEventArgs>? StatusChanged;
    public event EventHandler<LiveIndexMonitorStatusEventArgs>? FullRefreshRequired;
    public event EventHandler<LiveIndexCheckpointSavedEventArgs>? CheckpointSaved;

    /// <summary>
    /// Stops roots no longer wanted and starts every enabled folder that monitors changes.
    /// </summary>
    public Task ConfigureAsync(IEnumerable<IndexedFolderSettings> folders, IReadOnlyCollection<CleanupRule> rules, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void StopAll() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
