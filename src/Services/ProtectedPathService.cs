namespace FolderSpaceDetective.Services;

public static class ProtectedPathService
{
    public static bool TryGetProtectionReason(string path, out string reason) => throw new NotImplementedException();
}
