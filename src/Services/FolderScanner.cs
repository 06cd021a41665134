using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class FolderScanner
{
    public Task<ScanNode> ScanAsync(string path, IProgress<ScanProgress>? progress, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, CancellationToken cancellationToken) => throw new NotImplementedException();
}
