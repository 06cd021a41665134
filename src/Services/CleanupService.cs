using System.Runtime.InteropServices;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Removed holds the paths that are gone; each Failed entry is "path: reason".
/// </summary>
public sealed record CleanupResult(IReadOnlyList<string> Removed, IReadOnlyList<string> Failed);

/// <summary>
/// Removes selected items, but only those CleanupGuidanceService allows and ProtectedPathService
/// does not protect. Nothing is removed on a refusal.
/// </summary>
public sealed class CleanupService
{
    /// <summary>
    /// What a removal of the selection takes, and what it leaves alone ("path — reason"): managed
    /// and protected items are left alone, and an item below another one taken goes with that
    /// folder, so it is neither counted nor removed a second time.
    /// </summary>
    public static (List<ScanNode> Items, List<string> Skipped) Plan(IEnumerable<ScanNode> selected)
    {
        var items = new List<ScanNode>();
        var skipped = new List<string>();
        foreach (var node in selected)
        {
            if (ProtectedPathService.TryGetProtectionReason(node.FullPath, out var protection))
                skipped.Add(node.FullPath + " — " + protection);
            else if (!CleanupGuidanceService.CanDirectCleanup(node, out _))
                skipped.Add(node.FullPath + " — " + node.CleanupGuidanceDisplay);
            else
                items.Add(node);
        }

        var folders = items.Where(x => x.IsDirectory).Select(x => x.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        items.RemoveAll(x =>
        {
            for (var parent = Path.GetDirectoryName(x.FullPath); parent != null; parent = Path.GetDirectoryName(parent))
                if (folders.Contains(parent))
                    return true;
            return false;
        });
        return (items, skipped);
    }

    public Task<CleanupResult> RecycleAsync(IReadOnlyList<ScanNode> items, CancellationToken cancellationToken = default) =>
        RunAsync(items, Recycle, cancellationToken);

    public Task<CleanupResult> DeletePermanentlyAsync(IReadOnlyList<ScanNode> items, CancellationToken cancellationToken = default) =>
        RunAsync(items, node =>
        {
            if (node.IsDirectory)
                Directory.Delete(node.FullPath, recursive: true);
            else
                File.Delete(node.FullPath);
            return null;
        }, cancellationToken);

    /// <summary>
    /// The remover returns null on success or the reason it failed.
    /// </summary>
    private static Task<CleanupResult> RunAsync(IReadOnlyList<ScanNode> items, Func<ScanNode, string?> remove, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var removed = new List<string>();
            var failed = new List<string>();
            foreach (var node in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? reason;
                try
                {
                    reason = Refusal(node) ?? remove(node);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    reason = ex.Message;
                }
                if (reason == null)
                    removed.Add(node.FullPath);
                else
                    failed.Add(node.FullPath + ": " + reason);
            }
            return new CleanupResult(removed, failed);
        }, cancellationToken);

    private static string? Refusal(ScanNode node)
    {
        if (ProtectedPathService.TryGetProtectionReason(node.FullPath, out var protection))
            return protection;
        if (!CleanupGuidanceService.CanDirectCleanup(node, out var guidance))
            return guidance.Display + ". " + guidance.Reason + " " + guidance.RecommendedAction;
        if (node.IsDirectory ? !Directory.Exists(node.FullPath) : !File.Exists(node.FullPath))
            return node.IsDirectory ? "The folder no longer exists." : "The file no longer exists.";
        return null;
    }

    private static string? Recycle(ScanNode node)
    {
        if (!OperatingSystem.IsWindows())
            return "There is no Recycle Bin on this system; nothing was removed.";
        // FOF_ALLOWUNDO sends it to the Recycle Bin. FOF_WANTNUKEWARNING asks before an item that
        // cannot be recycled would be deleted for good.
        var operation = new ShFileOperation
        {
            Function = 3, // FO_DELETE
            From = node.FullPath + "\0",
            Flags = 0x0040 | 0x0010 | 0x0004 | 0x0400 | 0x4000 // ALLOWUNDO, NOCONFIRMATION, SILENT, NOERRORUI, WANTNUKEWARNING
        };
        int code = SHFileOperation(ref operation);
        if (code != 0)
            return $"Windows could not move it to the Recycle Bin (error 0x{code:X}).";
        if (operation.AnyOperationsAborted || File.Exists(node.FullPath) || Directory.Exists(node.FullPath))
            return "It was not moved to the Recycle Bin.";
        return null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOperation
    {
        public IntPtr Window;
        public uint Function;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    private static extern int SHFileOperation(ref ShFileOperation operation);
}
