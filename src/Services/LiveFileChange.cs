using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public enum LiveFileChangeKind
{
    Created,
    Changed,
    Deleted
}

/// <summary>
/// One path-keyed change. OldPath is set for a rename noticed while running; the journal reports
/// a rename as a deletion of the old path and a creation of the new one.
/// </summary>
public sealed record LiveFileChange(LiveFileChangeKind Kind, string Path, string? OldPath = null);

public sealed record LiveIndexUpdatedEventArgs(string RootPath, IReadOnlyList<ScanNode> Upserts, IReadOnlyList<string> DeletedPrefixes, int ChangeCount);
