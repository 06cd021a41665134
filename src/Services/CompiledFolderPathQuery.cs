using System;
using System.Collections.Generic;
using System.Linq;

namespace FolderSpaceDetective.Services;

/// <summary>
/// A folder-path query pre-parsed once so that its per-row scoring pass avoids the
/// splitting/joining churn in <see cref="FolderPathQueryMatcher"/>. Immutable and
/// thread-safe.
/// </summary>
public sealed class CompiledFolderPathQuery
{
    private readonly Token[] _tokens;
    private readonly bool _needsSegments;

    internal CompiledFolderPathQuery(IEnumerable<string> rawTokens)
    {
        // Tokens that are empty after stripping "!" and outer slashes, such as "!" or "\", are
        // dropped and never filter.
        _tokens = rawTokens
            .Select(CompileToken)
            .Where(x => x.Trimmed.Length > 0)
            .ToArray();
        // Plain positive tokens need the leaf for scoring and segment tokens need the split, so
        // only contiguous tokens and excluded plain tokens skip it.
        _needsSegments = _tokens.Any(x => x.IsSegment || !x.Excluded && !x.IsContiguous);
    }

    /// <summary>
    /// Evaluates the query against a folder's full path. Returns <c>false</c> when any
    /// positive token fails to match or any excluded token matches — the caller drops
    /// the folder. On <c>true</c>, <paramref name="score"/> holds the ranking score.
    /// </summary>
    /// <remarks>
    /// Result-equivalent to <see cref="FolderPathQueryMatcher.ScorePath"/> over the
    /// same raw tokens: identical bonus/penalty values and identical order-dependent
    /// <c>int</c> accumulation, so ranking and tie-breaking are unchanged.
    /// </remarks>
    public bool TryScore(string fullPath, out int score)
    {
        string normalizedPath = FolderPathQueryMatcher.NormalizeSlashes(fullPath);

        // Tokens rarely reference path segments, so the split and the last-segment
        // extraction — identical for every token — are computed at most once per
        // path and only when some token actually needs them.
        string[]? segments = null;
        string? leafSegment = null;
        if (_needsSegments)
        {
            segments = FolderPathQueryMatcher.SplitSegments(normalizedPath);
            // A path with no segments treats the whole path as its leaf.
            leafSegment = segments.Length == 0 ? normalizedPath : segments[^1];
        }

        // Starting from the path length ranks shorter paths higher; "C:\Docs" with the token
        // "docs" equal to the leaf scores 7 - 100 = -93.
        score = normalizedPath.Length;
        foreach (Token token in _tokens)
        {
            bool matches = token.IsContiguous
                ? ContainsContiguousPath(normalizedPath, token.Normalized)
                : token.IsSegment
                    ? Segments(normalizedPath, ref segments).Any(segment => segment.StartsWith(token.Trimmed, StringComparison.OrdinalIgnoreCase))
                    : normalizedPath.Contains(token.Trimmed, StringComparison.OrdinalIgnoreCase);

            // Excluded tokens only veto and never change the score.
            if (token.Excluded)
            {
                if (matches)
                {
                    return false;
                }
                continue;
            }

            if (!matches)
            {
                return false;
            }

            // Only the first matching tier applies per token. A matched segment token always
            // reaches at least the -60 tier.
            if (token.IsContiguous)
            {
                score -= 120;
            }
            else if (token.IsSegment)
            {
                string[] pathSegments = Segments(normalizedPath, ref segments);
                leafSegment ??= pathSegments.Length == 0 ? normalizedPath : pathSegments[^1];
                if (leafSegment.Equals(token.Trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    score -= 160;
                }
                else if (pathSegments.Any(s => s.Equals(token.Trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    score -= 120;
                }
                else if (leafSegment.StartsWith(token.Trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    score -= 90;
                }
                else if (pathSegments.Any(s => s.StartsWith(token.Trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    score -= 60;
                }
            }
            else
            {
                string[] pathSegments = Segments(normalizedPath, ref segments);
                leafSegment ??= pathSegments.Length == 0 ? normalizedPath : pathSegments[^1];
                if (leafSegment.Equals(token.Trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    score -= 100;
                }
                else if (leafSegment.Contains(token.Trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    score -= 50;
                }
            }
        }

        return true;
    }

    private static string[] Segments(string normalizedPath, ref string[]? segments)
    {
        // The split is cached through the ref, so it runs at most once per path.
        return segments ??= FolderPathQueryMatcher.SplitSegments(normalizedPath);
    }

    /// <summary>
    /// Pre-computes the per-token forms that <see cref="FolderPathQueryMatcher.ScorePath"/>
    /// rederives on every call. Must stay behaviorally identical to the corresponding
    /// branch split inside <c>ScorePath</c>: same detection conditions (hence the
    /// paired <c>Normalized</c>/<c>Trimmed</c> checks), same <c>Trimmed</c> values,
    /// and the same <c>StartsWith</c>/<c>Contains</c> ordinal case-insensitive
    /// containment checks at match time.
    /// </summary>
    private static Token CompileToken(string rawToken)
    {
        bool excluded = rawToken.StartsWith('!');
        string candidate = excluded ? rawToken[1..] : rawToken;

        string normalized = FolderPathQueryMatcher.NormalizeSlashes(candidate);
        string trimmed = normalized.Trim('\\');
        // Contiguous only when a separator survives trimming: "a/b" or "\a\b" is contiguous, while
        // "\a\" becomes a segment token for "a".
        bool isContiguous = normalized.Contains('\\') && trimmed.Contains('\\');
        bool isSegment = !isContiguous && (candidate.StartsWith('\\') || candidate.StartsWith('/'));
        return new Token(excluded, normalized, trimmed, isContiguous, isSegment);
    }

    private static bool ContainsContiguousPath(string normalizedPath, string normalizedToken)
    {
        // The leading separator anchors the first folder at a segment start, so "a\b" matches
        // "C:\a\bin" but not "C:\xa\b".
        string anchored = normalizedToken.StartsWith('\\') ? normalizedToken : "\\" + normalizedToken;
        return normalizedPath.IndexOf(anchored, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private readonly record struct Token(bool Excluded, string Normalized, string Trimmed, bool IsContiguous, bool IsSegment);
}
