namespace FolderSpaceDetective.Services;

public static class IndexRecoveryPolicy
{
    /// <summary>
    /// True when the normalized path is its own volume root, such as "C:\".
    /// </summary>
    public static bool IsWholeVolume(string normalizedPath)
    {
        try
        {
            var root = Path.GetPathRoot(normalizedPath);
            return !string.IsNullOrEmpty(root) && string.Equals(IndexStore.NormalizePath(root), normalizedPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
