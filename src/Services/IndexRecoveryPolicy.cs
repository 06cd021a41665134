namespace FolderSpaceDetective.Services;

public static class IndexRecoveryPolicy
{
    public static bool IsWholeVolume(string normalizedPath) => throw new NotImplementedException();
}
