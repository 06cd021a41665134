using System.IO;

namespace FolderSpaceDetective.Services;

public static class QuickSearchExistenceVerifier
{
    public static bool PathStillExists(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // This works for files and directories alike. Only the two not-found exceptions count
            // as gone.
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch
        {
            // Permission and transient I/O errors should not evict a row found by the index.
            return true;
        }
    }
}
