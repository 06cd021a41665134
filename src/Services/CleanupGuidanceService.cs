/*
 * Sorts a file or folder path into one of four guidance levels (usually safe, review first,
 * Windows- or app-managed, protected), each with a label, a reason and a suggested action.
 * Classify(string, bool) normalizes the path and then tries an ordered chain of path rules in
 * which the first match wins, so the rule order decides the outcome. The ScanNode overload runs
 * that chain and then upgrades empty folders that fell through to review. CanDirectCleanup reports
 * only the flag that the four factory helpers fix per level. Known folders are read from
 * Environment again on every call; no state is cached between calls.
 */
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Conservative, path-based safety classification for cleanup and explanation workflows.
/// This class never grants permission to delete anything.
/// </summary>
public static class CleanupGuidanceService
{
    /// <summary>
    /// Matched only for a file that sits directly in a drive root. The same name deeper in the tree
    /// falls through to the later rules.
    /// </summary>
    private static readonly HashSet<string> WindowsManagedRootFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pagefile.sys", "swapfile.sys", "hiberfil.sys", "dumpstack.log.tmp"
    };

    /// <summary>
    /// Entries keep the leading dot because they are compared with the result of Path.GetExtension.
    /// The comparison is case-insensitive, so ".ZIP" matches.
    /// </summary>
    private static readonly HashSet<string> InstallerOrArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".iso", ".zip", ".7z", ".rar", ".msi", ".msix", ".appx", ".exe"
    };

    public static CleanupGuidance Classify(ScanNode node)
    {
        var guidance = Classify(node.FullPath, node.IsDirectory);
        // The upgrade applies only when the path rules gave ReviewFirst and all four counts are
        // zero. An empty folder inside Downloads becomes UsuallySafe, but an empty folder under
        // AppData stays Managed.
        if (node.IsDirectory && node.SizeBytes == 0 && node.FileCount == 0 && node.FolderCount == 0 &&
            guidance.Level == CleanupGuidanceLevel.ReviewFirst)
        {
            return UsuallySafe("empty folder",
                "The scanned folder currently contains no files or subfolders.",
                "If you recognize it and no application expects the folder to exist, send it to the Recycle Bin.");
        }
        return guidance;
    }

    public static CleanupGuidance Classify(string path, bool isDirectory)
    {
        // A path that cannot be normalized is classed Protected rather than passed through as
        // unknown.
        if (!TryNormalize(path, out string fullPath))
            return Protected("unrecognized path",
                "FSD could not normalize this path safely.",
                "Leave it alone until the path can be resolved normally.");

        // Both sides are trimmed of separators, so "C:\" normalizes to "C:", its root "C:\" trims
        // to "C:", and the two compare equal.
        string root = Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "";
        if (!string.IsNullOrWhiteSpace(root) && string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            return Protected("drive root",
                "Deleting a drive root would remove unrelated data and can make the system unusable.",
                "Open the drive and review individual folders instead.");

        // The trailing separator is stripped first so that Path.GetFileName returns the last
        // segment instead of an empty string.
        string name = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // For example, "C:\pagefile.sys" matches here, but "D:\backup\pagefile.sys" fails
        // IsDirectChildOfRoot and is handled by the later rules.
        if (!isDirectory && WindowsManagedRootFiles.Contains(name) && IsDirectChildOfRoot(fullPath))
        {
            string action = name.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase)
                ? "Disable hibernation through Windows if you intentionally want to remove this file; do not delete it manually."
                : "Let Windows manage this file. Change the relevant Windows setting instead of deleting it manually.";
            return Managed("Windows-managed system file",
                "Windows creates and manages this root-level file as part of normal system operation.",
                action);
        }

        // This is a whole-segment match anywhere in the path, so the Recycle Bin folder on any
        // drive is caught.
        if (ContainsPathSegment(fullPath, "$Recycle.Bin"))
            return Managed("Recycle Bin data", "Windows owns the Recycle Bin structure and metadata.",
                "Empty the Recycle Bin through Windows rather than deleting its internal folders manually.");

        if (ContainsPathSegment(fullPath, "System Volume Information"))
            return Protected("system restore/index data",
                "This folder is maintained by Windows for system services and restore/index metadata.",
                "Use Windows system settings if you need to reduce the space used by these services.");

        // If the special folder cannot be resolved, NormalizeKnown returns "" and IsSameOrBelow
        // then fails, so this rule is skipped.
        string windows = NormalizeKnown(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (IsSameOrBelow(fullPath, windows))
        {
            // Both narrower Windows rules are checked before the catch-all Protected result.
            // Anything else under the Windows directory ends as Protected.
            if (ContainsPath(fullPath, "SoftwareDistribution", "Download"))
                return Managed("Windows Update cache", "These files belong to Windows Update and can be regenerated.",
                    "Use Settings > System > Storage > Temporary files or Windows cleanup tools instead of deleting this folder manually.");
            if (ContainsPath(fullPath, "Temp"))
                return Managed("Windows temporary files", "This is a Windows-managed temporary location and some files may still be in use.",
                    "Use Settings > System > Storage > Temporary files, Disk Cleanup, or Windows cleanup tools.");
            return Protected("Windows system files", "This item is inside the Windows system directory.",
                "Do not delete it manually. Use Windows Storage/cleanup settings for supported cleanup categories.");
        }

        string programFiles = NormalizeKnown(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        string programFilesX86 = NormalizeKnown(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        // This rule runs before the game-launcher rules, so a Steam library inside Program Files
        // gets the installed-application advice.
        if (IsSameOrBelow(fullPath, programFiles) || IsSameOrBelow(fullPath, programFilesX86))
            return Managed("installed application files",
                "Files under Program Files normally belong to installed applications.",
                "Uninstall or modify the application through Windows Apps/Installed apps or the application's own installer/store.");

        // ContainsPath needs "steamapps" and "common" as consecutive whole segments, on any drive.
        if (ContainsPath(fullPath, "steamapps", "common"))
            return Managed("Steam game files", "This looks like an installed Steam game or application.",
                "Uninstall or move it through Steam so the library stays consistent.");
        if (ContainsPathSegment(fullPath, "Epic Games") || ContainsPath(fullPath, "GOG Galaxy", "Games"))
            return Managed("installed game files", "This looks like content managed by a game launcher.",
                "Uninstall or move it through the launcher rather than deleting the game folder manually.");

        string programData = NormalizeKnown(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        if (IsSameOrBelow(fullPath, programData))
            return Managed("shared application data", "ProgramData is commonly used by installed applications and Windows services.",
                "Remove the owning application or use its cleanup/reset option; do not delete unknown ProgramData folders blindly.");

        // GetTempPath usually ends with a separator; NormalizeKnown strips it so the equality test
        // below can match the temp folder itself.
        string temp = NormalizeKnown(Path.GetTempPath());
        // This must run before the AppData check at the Local folder, or the items in the temp
        // folder would be classed Managed. The temp folder itself is left to the later rules.
        if (IsSameOrBelow(fullPath, temp) && !string.Equals(fullPath, temp, StringComparison.OrdinalIgnoreCase))
            return UsuallySafe("temporary file", "This item is inside your user temporary folder. Applications normally recreate temporary data when needed.",
                "Close apps that may be using it, then send it to the Recycle Bin. Files currently in use may need to be skipped.");

        // This rule runs ahead of the AppData rule because these browser caches normally sit under
        // Local AppData, where they would otherwise be classed Managed.
        if (LooksLikeBrowserCache(fullPath))
            return UsuallySafe("browser cache", "Browser cache is disposable performance data and is normally recreated automatically.",
                "Close the browser first, then clear its cache from the browser or recycle the cache files.");

        string local = NormalizeKnown(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        string roaming = NormalizeKnown(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        if (IsSameOrBelow(fullPath, local) || IsSameOrBelow(fullPath, roaming))
            return Managed("application data", "AppData may contain settings, databases, saves, login state or caches for installed applications.",
                "Identify the owning application first. Prefer the application's cleanup/reset/uninstall controls instead of deleting an unknown folder.");

        // The path is built as profile plus "Downloads", so a relocated Downloads folder is not
        // matched here. The Downloads folder itself is left to the protection list below.
        string downloads = NormalizeKnown(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        if (IsSameOrBelow(fullPath, downloads) && !string.Equals(fullPath, downloads, StringComparison.OrdinalIgnoreCase))
        {
            // Folders get an empty extension, so a folder named "setup.exe" is never treated as an
            // installer.
            string extension = isDirectory ? "" : Path.GetExtension(fullPath);
            if (!isDirectory && InstallerOrArchiveExtensions.Contains(extension))
                return Review("downloaded installer/archive",
                    "Installers, ISO images and archives are often left behind after use, but they may be the only copy you have.",
                    "If you no longer need it, send it to the Recycle Bin; otherwise keep or archive it.");
            return Review("personal download", "Downloads are user-owned files, so FSD cannot know whether you still need them.",
                "Open/review the item first. If it is no longer needed, send it to the Recycle Bin.");
        }

        // Outside Downloads the installer/archive rule still applies, but only to paths that no
        // earlier managed or protected rule claimed.
        if (!isDirectory && InstallerOrArchiveExtensions.Contains(Path.GetExtension(fullPath)))
            return Review("installer/archive", "Large installers, disk images and archives are common cleanup candidates, but may still be intentionally kept.",
                "Confirm you no longer need the installer/archive, then use the Recycle Bin.");

        // The protection list is reached only by paths that no earlier rule matched, and its
        // reason text is passed through unchanged.
        if (ProtectedPathService.TryGetProtectionReason(fullPath, out string protectedReason))
            return Protected("protected location", protectedReason, "Do not delete this item manually.");

        // This is the fallback result at ReviewFirst level, which still permits direct cleanup.
        return Review(isDirectory ? "folder contents" : "user/data file",
            "FSD can measure the item, but its purpose cannot be determined safely from its path alone.",
            "Open or reveal it, confirm what owns it and whether you still need it, then use the Recycle Bin if appropriate.");
    }

    /// <summary>
    /// This runs the full node classification, including the empty-folder upgrade, and returns the
    /// guidance so callers can show why cleanup was allowed or refused.
    /// </summary>
    public static bool CanDirectCleanup(ScanNode node, out CleanupGuidance guidance)
    {
        guidance = Classify(node);
        return guidance.CanDirectCleanup;
    }

    /// <summary>
    /// UsuallySafe and Review pass true as the final constructor argument; Managed and Protected
    /// pass false.
    /// </summary>
    private static CleanupGuidance UsuallySafe(string label, string reason, string action) =>
        new(CleanupGuidanceLevel.UsuallySafe, label, reason, action, true);
    private static CleanupGuidance Review(string label, string reason, string action) =>
        new(CleanupGuidanceLevel.ReviewFirst, label, reason, action, true);
    private static CleanupGuidance Managed(string label, string reason, string action) =>
        new(CleanupGuidanceLevel.Managed, label, reason, action, false);
    private static CleanupGuidance Protected(string label, string reason, string action) =>
        new(CleanupGuidanceLevel.Protected, label, reason, action, false);

    /// <summary>
    /// Path.GetFullPath throws on null, empty or malformed input; the catch turns that into false
    /// with an empty result.
    /// </summary>
    private static bool TryNormalize(string path, out string full)
    {
        try
        {
            full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return !string.IsNullOrWhiteSpace(full);
        }
        catch
        {
            full = "";
            return false;
        }
    }

    /// <summary>
    /// Never throws: an unavailable or invalid known folder becomes "", which IsSameOrBelow treats
    /// as no match.
    /// </summary>
    private static string NormalizeKnown(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return ""; }
    }

    private static bool IsSameOrBelow(string path, string ancestor)
    {
        if (string.IsNullOrWhiteSpace(ancestor)) return false;
        if (string.Equals(path, ancestor, StringComparison.OrdinalIgnoreCase)) return true;
        // Appending the separator stops "C:\Windows2" from counting as below "C:\Windows". This
        // relies on both arguments already being trimmed of trailing separators.
        return path.StartsWith(ancestor + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDirectChildOfRoot(string path)
    {
        // For "C:\pagefile.sys" the root is "C:\" and the parent is "C:\"; both trim to "C:" and
        // match, while the parent of "C:\x\pagefile.sys" is "C:\x" and does not.
        string root = Path.GetPathRoot(path);
        string? parent = Path.GetDirectoryName(path);
        return !string.IsNullOrWhiteSpace(root) && !string.IsNullOrWhiteSpace(parent) &&
               string.Equals(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                             parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                             StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares whole segments after unifying the separators, so "$Recycle.Bin.old" does not match
    /// "$Recycle.Bin".
    /// </summary>
    private static bool ContainsPathSegment(string path, string segment) =>
        path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => string.Equals(part, segment, StringComparison.OrdinalIgnoreCase));

    private static bool ContainsPath(string path, params string[] segments)
    {
        string normalized = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // For example, segments ("steamapps", "common") become "steamapps\common". That matches
        // "\steamapps\common\" inside a path or "\steamapps\common" at its end, but not
        // "mysteamapps\common".
        string target = string.Join(Path.DirectorySeparatorChar, segments);
        return normalized.Contains(Path.DirectorySeparatorChar + target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(Path.DirectorySeparatorChar + target, StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeBrowserCache(string path) =>
        (path.Contains(@"\Google\Chrome\User Data\", StringComparison.OrdinalIgnoreCase) && ContainsPathSegment(path, "Cache")) ||
        (path.Contains(@"\Microsoft\Edge\User Data\", StringComparison.OrdinalIgnoreCase) && ContainsPathSegment(path, "Cache")) ||
        (path.Contains(@"\Mozilla\Firefox\Profiles\", StringComparison.OrdinalIgnoreCase) && ContainsPathSegment(path, "cache2"));
}
