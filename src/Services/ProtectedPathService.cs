namespace FolderSpaceDetective.Services;

/// <summary>
/// Locations that must never be removed as a whole: drive and volume roots, system and program
/// folders, the user profile and AppData (and every folder that contains one of them), and the
/// personal folders and the temp folder themselves (their contents are not protected here).
/// </summary>
public static class ProtectedPathService
{
    private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
    private static readonly Lazy<(string Path, string Name)[]> Critical = new(() => Known(
        (Environment.SpecialFolder.Windows, "Windows"), (Environment.SpecialFolder.System, "Windows system"),
        (Environment.SpecialFolder.ProgramFiles, "Program Files"), (Environment.SpecialFolder.ProgramFilesX86, "Program Files (x86)"),
        (Environment.SpecialFolder.CommonApplicationData, "ProgramData"), (Environment.SpecialFolder.UserProfile, "user profile"),
        (Environment.SpecialFolder.LocalApplicationData, "local AppData"), (Environment.SpecialFolder.ApplicationData, "roaming AppData")));
    private static readonly Lazy<(string Path, string Name)[]> Personal = new(() => Known(
        (Environment.SpecialFolder.Desktop, "Desktop"), (Environment.SpecialFolder.MyDocuments, "Documents"),
        (Environment.SpecialFolder.MyPictures, "Pictures"), (Environment.SpecialFolder.MyMusic, "Music"),
        (Environment.SpecialFolder.MyVideos, "Videos"), (Environment.SpecialFolder.Favorites, "Favorites"))
        .Append((Normalize(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")) ?? "", "Downloads"))
        .Append((Normalize(Path.GetTempPath()) ?? "", "temporary files"))
        .Where(x => x.Item1.Length > 0).ToArray());
    private static string[] _volumeRoots = Array.Empty<string>();
    private static DateTime _volumeRootsReadUtc;

    public static bool TryGetProtectionReason(string path, out string reason)
    {
        string? full = Normalize(path);
        if (full == null)
        {
            reason = "The path could not be resolved.";
            return true;
        }
        if (full.Length == 0 || IsVolumeRoot(full))
        {
            reason = "This is the root of a drive or volume; removing it would remove unrelated data.";
            return true;
        }
        foreach (var (folder, name) in Critical.Value)
        {
            if (Same(full, folder) || folder.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"This is or contains the {name} folder; removing it could break Windows, installed programs or your account.";
                return true;
            }
        }
        foreach (var (folder, name) in Personal.Value)
        {
            if (Same(full, folder))
            {
                reason = $"This is your {name} folder itself; review the items inside it instead.";
                return true;
            }
        }
        reason = "";
        return false;
    }

    /// <summary>
    /// "C:\", "\\server\share" and "/" by their form, and mounted volumes (including folder mount
    /// points) by the drive list, which is read again at most every ten seconds.
    /// </summary>
    private static bool IsVolumeRoot(string full)
    {
        if (Same(full, Path.GetPathRoot(full)?.TrimEnd(Separators) ?? ""))
            return true;
        if (DateTime.UtcNow - _volumeRootsReadUtc > TimeSpan.FromSeconds(10))
        {
            try { _volumeRoots = DriveInfo.GetDrives().Select(d => Normalize(d.RootDirectory.FullName) ?? "").ToArray(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _volumeRootsReadUtc = DateTime.UtcNow;
        }
        return _volumeRoots.Any(root => Same(full, root));
    }

    private static (string, string)[] Known(params (Environment.SpecialFolder Folder, string Name)[] folders) =>
        folders.Select(f => (Normalize(Environment.GetFolderPath(f.Folder)) ?? "", f.Name)).Where(x => x.Item1.Length > 0).ToArray();

    /// <summary>
    /// Full path without trailing separators: "" for "/", null when the path cannot be resolved.
    /// </summary>
    private static string? Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.GetFullPath(path).TrimEnd(Separators); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private static bool Same(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
