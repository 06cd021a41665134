/*
 * Builds the scan tree from disk on a thread-pool thread. ScanAsync resolves the root and then
 * hands it to one Walk, which recurses depth first. Each folder's size, file count and folder
 * count are rolled up from its children as they return. Children are then sorted and given their
 * share of the folder's size. The Walk keeps running totals for the whole scan and reports them at
 * a limited rate, with one forced report at the end so the final totals always arrive.
 */
using System.Diagnostics;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Scans a folder from disk into a ScanNode tree, off the calling thread. Excluded folders and,
/// when asked, the recycle bin are left out; directory links and junctions are not followed
/// (DirectoryTraversalPolicy); a folder that cannot be read is kept empty with a Note.
/// </summary>
public sealed class FolderScanner
{
    /// <summary>
    /// Unforced progress reports are at least this far apart.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(100);

    // Hidden and system entries count too; the default options would skip them.
    private static readonly EnumerationOptions Enumeration = new() { AttributesToSkip = 0, IgnoreInaccessible = false };

    public Task<ScanNode> ScanAsync(string path, IProgress<ScanProgress>? progress, IEnumerable<string>? excludedFolders, bool excludeWindowsRecycleBin, CancellationToken cancellationToken)
    {
        // Normalized once on the calling thread; the Walk tests each entry's full path against
        // this same list.
        var exclusions = PathExclusionService.NormalizeExcludedFolders(excludedFolders);
        return Task.Run(() =>
        {
            // This runs inside the task, so a bad path faults the returned task instead of
            // throwing from ScanAsync.
            string rootPath = IndexStore.NormalizePath(path);
            var root = new DirectoryInfo(rootPath);
            // Only a missing root is an error; a root that exists but cannot be read comes back as
            // an empty node with a Note.
            if (!root.Exists)
            {
                throw new DirectoryNotFoundException($"Folder not found: {rootPath}");
            }

            // One Walk per scan: its clock and counters are shared by every level of the
            // recursion, which stays on this one thread.
            var walk = new Walk(progress, exclusions, excludeWindowsRecycleBin, cancellationToken);
            ScanNode node = walk.ScanDirectory(root, rootPath, null);
            // Forced, so the final totals are reported even when the last throttled report was
            // skipped.
            walk.Report(rootPath, force: true);
            return node;
        }, cancellationToken);
    }

    private sealed class Walk(IProgress<ScanProgress>? progress, List<string> exclusions, bool excludeRecycleBin, CancellationToken cancellationToken)
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TimeSpan _nextReport = TimeSpan.Zero;
        /// <summary>
        /// Worked out once, so a scan with no exclusions and no recycle-bin rule never calls
        /// IsExcluded.
        /// </summary>
        private readonly bool _checkExclusions = exclusions.Count > 0 || excludeRecycleBin;
        /// <summary>
        /// Whole-scan totals used only for progress; _bytes counts file sizes only.
        /// </summary>
        private long _files;
        private long _folders;
        private long _bytes;

        public ScanNode ScanDirectory(DirectoryInfo info, string fullPath, ScanNode? parent)
        {
            // Checked once per folder; the exception unwinds the whole recursion and ends the
            // task.
            cancellationToken.ThrowIfCancellationRequested();
            // Counted before reporting, so the report includes the folder being entered.
            _folders++;
            Report(fullPath, force: false);

            // A root is named by its full path, a child by its own name.
            var node = new ScanNode
            {
                Name = parent is null ? fullPath : info.Name,
                FullPath = fullPath,
                IsDirectory = true,
                Parent = parent,
                LastModified = info.LastWriteTime
            };

            List<FileSystemInfo> entries;
            try
            {
                // ToList enumerates fully inside the try, so an access error raised
                // mid-enumeration is caught here too.
                entries = info.EnumerateFileSystemInfos("*", Enumeration).ToList();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // The folder keeps zero size and no children, but its parent still counts it as a
                // folder.
                node.Note = "Could not read folder: " + ex.Message;
                return node;
            }

            foreach (FileSystemInfo entry in entries)
            {
                string childPath = entry.FullName;
                // Checked before the type test, so excluded files are dropped as well as excluded
                // folders.
                if (_checkExclusions && PathExclusionService.IsExcluded(childPath, exclusions, excludeRecycleBin))
                {
                    continue;
                }

                if (entry is DirectoryInfo directory)
                {
                    if (DirectoryTraversalPolicy.ShouldSkipDirectory(childPath, directory.Attributes))
                    {
                        continue;
                    }

                    ScanNode child = ScanDirectory(directory, childPath, node);
                    node.Children.Add(child);
                    node.SizeBytes += child.SizeBytes;
                    node.FileCount += child.FileCount;
                    // A child folder with 2 subfolders adds 1 + 2 = 3 to this folder's
                    // FolderCount.
                    node.FolderCount += 1 + child.FolderCount;
                }
                else if (entry is FileInfo file)
                {
                    var child = new ScanNode
                    {
                        Name = file.Name,
                        FullPath = childPath,
                        Parent = node,
                        SizeBytes = file.Length,
                        FileCount = 1,
                        LastModified = file.LastWriteTime
                    };
                    node.Children.Add(child);
                    node.SizeBytes += child.SizeBytes;
                    node.FileCount++;
                    _files++;
                    _bytes += child.SizeBytes;
                }
            }

            // Largest first; equal sizes by name, so the order is stable between scans.
            node.Children.Sort((a, b) =>
            {
                // Descending by size, then name: sizes b=30, A=30, c=10 give the order A, b, c.
                int bySize = b.SizeBytes.CompareTo(a.SizeBytes);
                return bySize != 0 ? bySize : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            });
            foreach (ScanNode child in node.Children)
            {
                // A folder of size 0 gives its children 0 rather than dividing by zero; 25 bytes
                // of 200 gives 12.5.
                child.PercentOfParent = node.SizeBytes <= 0 ? 0 : child.SizeBytes * 100.0 / node.SizeBytes;
            }

            return node;
        }

        /// <summary>
        /// The first report is immediate, then one per interval; Folders counts the root itself.
        /// </summary>
        public void Report(string currentPath, bool force)
        {
            if (progress is null || (!force && _clock.Elapsed < _nextReport))
            {
                return;
            }

            // Counted from now, so a forced report also pushes back the next unforced one.
            _nextReport = _clock.Elapsed + ReportInterval;
            progress.Report(new ScanProgress(_files, _folders, _bytes, currentPath));
        }
    }
}
