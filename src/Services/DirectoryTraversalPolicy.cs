namespace FolderSpaceDetective.Services;

/// <summary>
/// Centralizes traversal semantics so scanner instances cannot drift. A directory reparse point is a
/// namespace boundary, not just another directory: descending into it can multiply a hard-linked drive
/// below the root or create a cyclic walk. Directory symbolic links and junctions are therefore skipped
/// before their target is enumerated. Ordinary archive, offline and system directories remain in the
/// optimized recursive walk.
///
/// A file reparse point is still a FileSystemInfo (FileInfo) entry and is counted once at its link
/// path.
/// </summary>
public static class DirectoryTraversalPolicy
{
    /// <summary>
    /// Queries the directory-link target once. Failure to resolve the link target is treated
    /// conservatively as a boundary.
    /// </summary>
    public static bool ShouldSkipDirectory(string path, FileAttributes attributes)
    {
        // Both flags must be set. Plain directories and file reparse points return false without
        // touching the disk, so LinkTarget is queried only for directory reparse points.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != (FileAttributes.Directory | FileAttributes.ReparsePoint))
            return false;

        try
        {
            // LinkTarget is null for reparse points that are neither symbolic links nor junctions.
            // The overload then lets those directories be traversed.
            string? target = new DirectoryInfo(path).LinkTarget;
            // Exceptions outside the filtered types propagate to the caller.
            return ShouldSkipDirectory(attributes, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
        {
            // If the link target cannot be resolved, do not recursively enumerate the link;
            // the scanner can otherwise continue scanning surrounding content.
            return true;
        }
    }

    /// <summary>Pure test helper with reparse-point semantics.</summary>
    public static bool ShouldSkipDirectory(FileAttributes attributes, string? linkTarget)
    {
        // The attribute gate is repeated so that direct callers of this overload get the same
        // answer as the path-based one.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != (FileAttributes.Directory | FileAttributes.ReparsePoint))
            return false;

        // A directory reparse point with a link target (symbolic link or junction) is a namespace
        // boundary; directory reparse points without a link target remain traversable.
        return !string.IsNullOrWhiteSpace(linkTarget);
    }
}
