using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public static class RuleMatcher
{
    public static Func<ScanNode, string?> Compile(IEnumerable<CleanupRule> rules) => throw new NotImplementedException();
    public static void Apply(ScanNode root, IEnumerable<CleanupRule> rules) => throw new NotImplementedException();
    public static string? GetMatchReason(ScanNode node, IEnumerable<CleanupRule> rules) => throw new NotImplementedException();
}
