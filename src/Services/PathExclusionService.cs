/*
 * Decides whether a path is excluded and applies that decision to a scanned ScanNode tree. A path
 * is excluded when one of its segments is the recycle-bin folder or when it matches a configured
 * excluded folder. ApplyToTree checks the root first. PruneChildren then removes excluded
 * descendants and rebuilds sizes and counts bottom-up, and only after that does AssignPercentages
 * recompute each child's share top-down, so the two must run in that order.
 */
using System.IO;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public static class PathExclusionService
{
    private const string RecycleBinSegment = "$Recycle.Bin";

    public static bool IsExcluded(string? path, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string normalizedPath;
        try
        {
            // If normalization throws, the trimmed raw path is still tested instead of the path
            // being treated as not excluded.
            normalizedPath = IndexStore.NormalizePath(path);
        }
        catch
        {
            normalizedPath = path.Trim();
        }

        if (excludeWindowsRecycleBin && ContainsRecycleBinSegment(normalizedPath))
        {
            return true;
        }

        if (excludedFolders == null)
        {
            return false;
        }

        foreach (string folder in excludedFolders)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }

            try
            {
                // An exception for one configured folder only skips that folder; the remaining
                // folders are still checked.
                if (IndexStore.IsSameOrParent(folder, normalizedPath))
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    public static List<string> NormalizeExcludedFolders(IEnumerable<string>? paths)
    {
        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            string value;
            try
            {
                value = IndexStore.NormalizePath(path);
            }
            catch
            {
                continue;
            }

            // Duplicates are found after normalization and ignoring case, so the first spelling
            // seen is kept, in input order.
            if (seen.Add(value))
            {
                normalized.Add(value);
            }
        }

        return normalized;
    }

    public static bool ApplyToTree(
        ScanNode root,
        IEnumerable<string>? excludedFolders,
        bool excludeWindowsRecycleBin)
    {
        // An excluded root is emptied and zeroed in place rather than removed, and the false
        // result tells the caller nothing remains.
        if (IsExcluded(root.FullPath, excludedFolders, excludeWindowsRecycleBin))
        {
            root.Children.Clear();
            root.SizeBytes = 0;
            root.FileCount = 0;
            root.FolderCount = 0;
            root.PercentOfParent = 0;
            root.Note = "Excluded by settings";
            return false;
        }

        PruneChildren(root, excludedFolders, excludeWindowsRecycleBin);
        AssignPercentages(root);
        return true;
    }

    private static void PruneChildren(
        ScanNode node,
        IEnumerable<string>? excludedFolders,
        bool excludeWindowsRecycleBin)
    {
        // Walking backwards keeps RemoveAt from shifting children that have not been visited yet.
        for (int i = node.Children.Count - 1; i >= 0; i--)
        {
            ScanNode child = node.Children[i];
            if (IsExcluded(child.FullPath, excludedFolders, excludeWindowsRecycleBin))
            {
                node.Children.RemoveAt(i);
                continue;
            }

            if (child.IsDirectory)
            {
                PruneChildren(child, excludedFolders, excludeWindowsRecycleBin);
            }
        }

        // Totals are rebuilt only from surviving children, so a directory left with no children
        // ends at size zero.
        node.SizeBytes = node.Children.Sum(x => x.SizeBytes);
        node.FileCount = node.Children.Sum(x => x.FileCount);
        // Each directory child counts itself plus its own nested folders: children with
        // FolderCount 2 and 0 give 3 + 1 = 4.
        node.FolderCount = node.Children.Where(x => x.IsDirectory).Sum(x => 1 + x.FolderCount);
        node.Children.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
    }

    private static void AssignPercentages(ScanNode node)
    {
        foreach (ScanNode child in node.Children)
        {
            // A zero-size parent gives 0 instead of dividing by zero; 250 bytes under a 1000-byte
            // parent gives 25.
            child.PercentOfParent = node.SizeBytes <= 0 ? 0 : child.SizeBytes * 100.0 / node.SizeBytes;
            if (child.IsDirectory)
            {
                AssignPercentages(child);
            }
        }
    }

    public static bool IsInWindowsRecycleBin(string path) => ContainsRecycleBinSegment(path);

    private static bool ContainsRecycleBinSegment(string path)
    {
        // Only a whole segment matches, ignoring case, so both separator styles work while a name
        // like $Recycle.Bin.old does not.
        return path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment.Equals(RecycleBinSegment, StringComparison.OrdinalIgnoreCase));
    }
}
