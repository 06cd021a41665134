using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class FolderPathAutocompleteService
{
    public FolderPathAutocompleteService(IndexStore indexStore) { }
    public Task<IReadOnlyList<FolderPathSuggestion>> SearchAsync(string query, ScanNode? currentRoot, IEnumerable<IndexedFolderSettings> indexedFolders, bool useSavedIndexes, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, int limit, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task WarmSavedIndexCacheAsync(IEnumerable<IndexedFolderSettings> folders, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void InvalidateCaches() => throw new NotImplementedException();
}
