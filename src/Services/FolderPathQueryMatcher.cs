namespace FolderSpaceDetective.Services;

/// <summary>
/// The path-box query: tokens separated by white space. "!tok" excludes, "\tok" or "/tok" must
/// start a path segment, "a\b" is a sub-path starting at a segment, and any other token is a
/// substring of the path, all ignoring case. Paths are compared with '\' as the only separator.
/// </summary>
public static class FolderPathQueryMatcher
{
    public static string NormalizeSlashes(string path) => path.Replace('/', '\\');

    /// <summary>
    /// The segments of a path already passed through NormalizeSlashes, without empty entries.
    /// </summary>
    public static string[] SplitSegments(string path) => path.Split('\\', StringSplitOptions.RemoveEmptyEntries);

    public static CompiledFolderPathQuery Compile(string query)
        => new(query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// False when the path does not match; otherwise score is its rank, lower first.
    /// </summary>
    public static bool ScorePath(string fullPath, IEnumerable<string> rawTokens, out int score)
        => new CompiledFolderPathQuery(rawTokens).TryScore(fullPath, out score);
}
