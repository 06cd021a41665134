using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class RuleStore
{
    public RuleStore(string? directory = null) { }
    public List<CleanupRule> Load() => throw new NotImplementedException();
}
