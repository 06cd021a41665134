namespace FolderSpaceDetective.Services;

/// <summary>Exact subset of the NTFS namespace that the FSD scanner is allowed to accept.</summary>
public sealed record MftNamespaceSnapshot(
    IReadOnlyList<(string Path, bool IsDirectory)> Paths,
    int UnresolvedFileReferences);
