namespace FolderSpaceDetective.Services;

public static class ShellService
{
    public static void RevealInExplorer(string path) => throw new NotImplementedException();
    public static bool TryOpenOrRun(string path, out string error) => throw new NotImplementedException();
}
