using System.Diagnostics;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Explorer and ShellExecute calls for the selected item.
/// </summary>
public static class ShellService
{
    /// <summary>
    /// Opens Explorer with the item selected. Throws when the item or Explorer cannot be reached.
    /// </summary>
    public static void RevealInExplorer(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            throw new FileNotFoundException("The item no longer exists: " + fullPath, fullPath);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Explorer is only available on Windows.");
        using var process = Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{fullPath}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Opens a file or folder with its associated program, or runs an executable.
    /// </summary>
    public static bool TryOpenOrRun(string path, out string error)
    {
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                error = "The item no longer exists: " + path;
                return false;
            }
            using var process = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? ""
            });
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
