namespace FolderSpaceDetective.Services;

public static class FolderPathQueryMatcher
{
    public static string NormalizeSlashes(string path) => throw new NotImplementedException();
    public static string[] SplitSegments(string path) => throw new NotImplementedException();
}
