using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class SettingsStore
{
    public SettingsStore(string? directory = null) { }
    public AppSettings Load() => throw new NotImplementedException();
    public void Save(AppSettings settings) => throw new NotImplementedException();
}
