using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public static class SearchQueryMatcher
{
    public sealed record SearchPickSelection(int StartRank, int EndRank, bool OldestFirst);

    public static Func<ScanNode, bool> Compile(string query) => throw new NotImplementedException();
    public static Func<string, string, bool, bool> CompileFlat(string query) => throw new NotImplementedException();
    public static Func<string, bool, bool> CompileNonPathPreFilter(string query) => throw new NotImplementedException();
    public static IReadOnlyList<string>? GetFastPathPrefixes(string query) => throw new NotImplementedException();
    public static IReadOnlyList<string>? GetIndexedNameLiterals(string query) => throw new NotImplementedException();
    public static SearchPickSelection? GetPickSelection(string query) => throw new NotImplementedException();
    public static string? GetPositiveLiteralExtension(string query) => throw new NotImplementedException();
    public static bool HasNonPathConstraint(string query) => throw new NotImplementedException();
    public static bool HasPerModifier(string query) => throw new NotImplementedException();
    public static bool HasUnsupportedPerGrouping(string query) => throw new NotImplementedException();
    public static bool IsFastNameAndExtensionQuery(string query) => throw new NotImplementedException();
    public static bool IsFastNameCandidateQuery(string query) => throw new NotImplementedException();
    public static bool IsIncompleteShorthandExtension(string query) => throw new NotImplementedException();
    public static bool IsNameOnlyQuery(string query) => throw new NotImplementedException();
    public static bool RequiresPath(string query) => throw new NotImplementedException();
    public static bool UsesPerNameGrouping(string query) => throw new NotImplementedException();
}
