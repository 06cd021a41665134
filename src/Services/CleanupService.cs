using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed record CleanupResult(IReadOnlyList<string> Removed, IReadOnlyList<string> Failed);

public sealed class CleanupService
{
    public Task<CleanupResult> RecycleAsync(IReadOnlyList<ScanNode> items, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<CleanupResult> DeletePermanentlyAsync(IReadOnlyList<ScanNode> items, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
