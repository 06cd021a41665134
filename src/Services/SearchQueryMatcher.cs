using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// The Quick Search and Find query language. Terms are separated by spaces and must all match,
/// ignoring case:
/// <c>word</c> (the name contains it), <c>"two words"</c> (a quoted phrase in the name),
/// <c>.pdf</c> (files whose name ends with it), <c>\src</c> or <c>a/b</c> (a path term: segments
/// that start a path segment, the last one as a prefix), <c>path=text</c> (the full path contains
/// it), <c>content=text</c> (a file whose text contains it), and <c>!term</c> (must not match).
/// The modifiers <c>pick:latest</c>, <c>pick:oldest</c>, <c>pick:N</c> and <c>pick:N-M</c> pick by
/// Modified date, and <c>per:name</c> picks per unique name; modifiers never filter rows.
/// </summary>
public static class SearchQueryMatcher
{
    public sealed record SearchPickSelection(int StartRank, int EndRank, bool OldestFirst);

    private enum TermKind { Name, Extension, Path, PathOperator, ContentOperator }

    private sealed record Term(TermKind Kind, string Value, bool Negated);

    private sealed class ParsedQuery
    {
        public List<Term> Terms { get; } = new();
        public List<string> PerValues { get; } = new();
        public bool HasModifier { get; set; }
        public SearchPickSelection? Pick { get; set; }

        /// <summary>
        /// The term of the last token when the query does not end in white space, so the user may
        /// still be typing it.
        /// </summary>
        public Term? OpenTerm { get; set; }
    }

    public static Func<ScanNode, bool> Compile(string query)
    {
        var flat = CompileFlat(query);
        return node => flat(node.Name, node.FullPath, node.IsDirectory);
    }

    public static Func<string, string, bool, bool> CompileFlat(string query)
    {
        var terms = Parse(query).Terms.ToArray();
        return (name, path, isDirectory) => terms.All(term => Matches(term, name, path, isDirectory) != term.Negated);
    }

    /// <summary>
    /// Checks only what the name can settle; path and content terms count as passed, so nothing
    /// CompileFlat would accept is rejected.
    /// </summary>
    public static Func<string, bool, bool> CompileNonPathPreFilter(string query)
    {
        var terms = Parse(query).Terms.Where(x => x.Kind is TermKind.Name or TermKind.Extension).ToArray();
        return (name, isDirectory) => terms.All(term => Matches(term, name, string.Empty, isDirectory) != term.Negated);
    }

    /// <summary>
    /// The segment-name prefixes of the positive path terms, when the query is served by the fast
    /// path lookup: only name, extension and path terms, at least one positive path term, and at
    /// most 63 prefixes. Otherwise null.
    /// </summary>
    public static IReadOnlyList<string>? GetFastPathPrefixes(string query)
    {
        var parsed = Parse(query);
        if (!IsFastShape(parsed) || !parsed.Terms.Any(x => x.Kind == TermKind.Path && !x.Negated)) return null;
        var prefixes = parsed.Terms
            .Where(x => x.Kind == TermKind.Path && !x.Negated)
            .SelectMany(x => FolderPathQueryMatcher.SplitSegments(x.Value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A drive segment ("C:") is no record name, so the lookup could never match it.
        return prefixes.Count is > 0 and <= 63 && !prefixes.Any(x => x.EndsWith(':')) ? prefixes : null;
    }

    /// <summary>
    /// Positive name and extension literals, each contained in every matching name; null unless
    /// one has at least three characters.
    /// </summary>
    public static IReadOnlyList<string>? GetIndexedNameLiterals(string query)
    {
        var literals = Parse(query).Terms
            .Where(x => !x.Negated && x.Kind is TermKind.Name or TermKind.Extension)
            .Select(x => x.Value)
            .ToList();
        return literals.Any(x => x.Length >= 3) ? literals : null;
    }

    public static SearchPickSelection? GetPickSelection(string query) => Parse(query).Pick;

    /// <summary>
    /// A positive extension term such as ".pdf", dot included.
    /// </summary>
    public static string? GetPositiveLiteralExtension(string query)
        => Parse(query).Terms.FirstOrDefault(x => x.Kind == TermKind.Extension && !x.Negated)?.Value;

    public static bool HasNonPathConstraint(string query)
        => Parse(query).Terms.Any(x => x.Kind is not (TermKind.Path or TermKind.PathOperator));

    public static bool HasPerModifier(string query) => Parse(query).PerValues.Count > 0;

    public static bool HasUnsupportedPerGrouping(string query)
        => Parse(query).PerValues.Any(x => !x.Equals("name", StringComparison.OrdinalIgnoreCase));

    public static bool IsFastNameAndExtensionQuery(string query)
    {
        var parsed = Parse(query);
        return !parsed.HasModifier
            && parsed.Terms.Any(x => x.Kind == TermKind.Extension)
            && parsed.Terms.All(x => x.Kind is TermKind.Name or TermKind.Extension);
    }

    /// <summary>
    /// Name, extension and path terms only, with at least one positive term: the name pre-filter
    /// can run first and the full match on the resolved path after it.
    /// </summary>
    public static bool IsFastNameCandidateQuery(string query)
    {
        var parsed = Parse(query);
        return IsFastShape(parsed) && parsed.Terms.Any(x => !x.Negated);
    }

    /// <summary>
    /// True while the last token, not yet followed by a space, is a positive extension term.
    /// </summary>
    public static bool IsIncompleteShorthandExtension(string query)
        => Parse(query).OpenTerm is { Kind: TermKind.Extension, Negated: false };

    public static bool IsNameOnlyQuery(string query)
    {
        var parsed = Parse(query);
        return !parsed.HasModifier && parsed.Terms.Count > 0 && parsed.Terms.All(x => x.Kind == TermKind.Name);
    }

    public static bool RequiresPath(string query)
        => Parse(query).Terms.Any(x => x.Kind is TermKind.Path or TermKind.PathOperator or TermKind.ContentOperator);

    public static bool UsesPerNameGrouping(string query)
        => Parse(query).PerValues.Any(x => x.Equals("name", StringComparison.OrdinalIgnoreCase));

    private static bool IsFastShape(ParsedQuery parsed)
        => !parsed.HasModifier
           && parsed.Terms.Count > 0
           && parsed.Terms.All(x => x.Kind is TermKind.Name or TermKind.Extension or TermKind.Path);

    private static bool Matches(Term term, string name, string path, bool isDirectory)
    {
        switch (term.Kind)
        {
            case TermKind.Name:
                return name.Contains(term.Value, StringComparison.OrdinalIgnoreCase);
            case TermKind.Extension:
                return !isDirectory && name.EndsWith(term.Value, StringComparison.OrdinalIgnoreCase);
            case TermKind.Path:
                // The separator put in front anchors the term at a segment start: "pro\src" matches
                // "C:\x\pro\src2" but not "C:\xpro\src".
                return ("\\" + FolderPathQueryMatcher.NormalizeSlashes(path)).Contains("\\" + term.Value, StringComparison.OrdinalIgnoreCase);
            case TermKind.PathOperator:
                return FolderPathQueryMatcher.NormalizeSlashes(path).Contains(term.Value, StringComparison.OrdinalIgnoreCase);
            default:
                return !isDirectory && FileContains(path, term.Value);
        }
    }

    private static bool FileContains(string path, string text)
    {
        // A file that cannot be read does not contain the text.
        try
        {
            return File.ReadLines(path).Any(line => line.Contains(text, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private static ParsedQuery Parse(string? query)
    {
        var parsed = new ParsedQuery();
        query ??= string.Empty;
        var tokens = Tokenize(query);
        for (int i = 0; i < tokens.Count; i++)
        {
            Term? term = ParseToken(tokens[i], parsed);
            if (term is not null)
            {
                parsed.Terms.Add(term);
            }

            if (i == tokens.Count - 1 && query.Length > 0 && !char.IsWhiteSpace(query[^1]))
            {
                parsed.OpenTerm = term;
            }
        }

        return parsed;
    }

    /// <summary>
    /// Splits on white space outside double quotes; the quotes stay in the token. An unclosed
    /// quote runs to the end of the query.
    /// </summary>
    private static List<string> Tokenize(string query)
    {
        var tokens = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuote = false;
        foreach (char c in query)
        {
            if (c == '"')
            {
                inQuote = !inQuote;
            }
            else if (!inQuote && char.IsWhiteSpace(c))
            {
                if (current.Length > 0) tokens.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }

    private static Term? ParseToken(string token, ParsedQuery parsed)
    {
        bool negated = token.StartsWith('!');
        string body = negated ? token[1..] : token;
        if (!negated && TryValue(body, "pick:", out string pick))
        {
            // A pick: value that is not understood (yet) picks nothing and filters nothing.
            parsed.HasModifier = true;
            parsed.Pick = ParsePick(pick) ?? parsed.Pick;
            return null;
        }

        if (!negated && TryValue(body, "per:", out string per))
        {
            parsed.HasModifier = true;
            parsed.PerValues.Add(per);
            return null;
        }

        // An operator with no value yet is left out rather than matching nothing.
        if (TryValue(body, "path=", out string pathValue))
        {
            pathValue = FolderPathQueryMatcher.NormalizeSlashes(pathValue);
            return pathValue.Length == 0 ? null : new Term(TermKind.PathOperator, pathValue, negated);
        }

        if (TryValue(body, "content=", out string contentValue))
        {
            return contentValue.Length == 0 ? null : new Term(TermKind.ContentOperator, contentValue, negated);
        }

        if (body.Contains('"'))
        {
            string phrase = body.Replace("\"", string.Empty);
            return phrase.Length == 0 ? null : new Term(TermKind.Name, phrase, negated);
        }

        if (body.Contains('\\') || body.Contains('/'))
        {
            string path = FolderPathQueryMatcher.NormalizeSlashes(body).Trim('\\');
            return path.Length == 0 ? null : new Term(TermKind.Path, path, negated);
        }

        if (body.Length == 0)
        {
            return null;
        }

        return new Term(body.StartsWith('.') ? TermKind.Extension : TermKind.Name, body, negated);
    }

    private static bool TryValue(string token, string prefix, out string value)
    {
        bool match = token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        value = match ? token[prefix.Length..].Replace("\"", string.Empty) : string.Empty;
        return match;
    }

    /// <summary>
    /// "latest" is the newest, "oldest" the oldest, "3" the 3rd newest and "3-5" the 3rd to 5th
    /// newest.
    /// </summary>
    private static SearchPickSelection? ParsePick(string value)
    {
        if (value.Equals("latest", StringComparison.OrdinalIgnoreCase)) return new SearchPickSelection(1, 1, false);
        if (value.Equals("oldest", StringComparison.OrdinalIgnoreCase)) return new SearchPickSelection(1, 1, true);
        string[] parts = value.Split('-');
        if (parts.Length > 2
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.None, null, out int start)
            || start < 1)
        {
            return null;
        }

        int end = start;
        if (parts.Length == 2 && (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, null, out end) || end < start))
        {
            return null;
        }

        return new SearchPickSelection(start, end, false);
    }
}
