using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public enum LiveFileChangeKind
{
    Created,
    Changed,
    Deleted
}

public sealed record LiveFileChange(LiveFileChangeKind Kind, string Path, string? OldPath = null);

public sealed record LiveIndexUpdatedEventArgs(string RootPath, IReadOnlyList<ScanNode> Upserts, IReadOnlyList<string> DeletedPrefixes, int ChangeCount);
