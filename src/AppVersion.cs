using System.Reflection;

namespace FolderSpaceDetective;

public static class AppVersion
{
    public static string DisplayWithPrefix
    {
        get
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "v1.0.0" : $"v{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }
}
