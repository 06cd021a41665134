using System.Text.RegularExpressions;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Matches nodes against the enabled cleanup rules. The reason is the name of the first matching
/// rule, or null when none matches. A node is judged on its own fields only, so a single node can
/// be rematched without its neighbours.
/// </summary>
public static class RuleMatcher
{
    public static Func<ScanNode, string?> Compile(IEnumerable<CleanupRule> rules)
    {
        var compiled = rules
            .Where(rule => rule.Enabled && !string.IsNullOrWhiteSpace(rule.Pattern))
            .Select(rule => (Rule: rule, Regex: ToRegex(rule)))
            .ToList();
        return node =>
        {
            foreach (var (rule, regex) in compiled)
            {
                if (Matches(node, rule, regex))
                {
                    return string.IsNullOrWhiteSpace(rule.Name) ? $"{rule.Target}: {rule.Pattern}" : rule.Name;
                }
            }

            return null;
        };
    }

    /// <summary>
    /// Sets the reason on every node of the tree, clearing reasons of rules that no longer match.
    /// </summary>
    public static void Apply(ScanNode root, IEnumerable<CleanupRule> rules)
    {
        var match = Compile(rules);
        foreach (ScanNode node in root.DescendantsAndSelf())
        {
            node.RuleMatchReason = match(node);
        }
    }

    public static string? GetMatchReason(ScanNode node, IEnumerable<CleanupRule> rules) => Compile(rules)(node);

    private static bool Matches(ScanNode node, CleanupRule rule, Regex regex)
    {
        string? subject = rule.Target switch
        {
            RuleTargets.FolderName => node.IsDirectory ? node.Name : null,
            RuleTargets.FileName => node.IsDirectory ? null : node.Name,
            RuleTargets.FileExtension => node.IsDirectory ? null : Path.GetExtension(node.Name).TrimStart('.'),
            RuleTargets.PathContains => node.FullPath,
            _ => null
        };
        if (subject is null || !regex.IsMatch(subject))
        {
            return false;
        }

        // An unknown time (MinValue) or a row without sizes never passes an age or size limit.
        if (rule.MinimumAgeDays is int days
            && (node.LastModified == DateTime.MinValue || node.LastModified > DateTime.Now.AddDays(-days)))
        {
            return false;
        }

        return rule.MinimumSizeMB is not double mb
            || (node.HasSizeMetadata && node.SizeBytes >= mb * 1024 * 1024);
    }

    /// <summary>
    /// '*' and '?' are wildcards, case is ignored. "Path contains" matches anywhere in the path;
    /// an extension pattern may be written "log", ".log" or "*.log".
    /// </summary>
    private static Regex ToRegex(CleanupRule rule)
    {
        string pattern = rule.Pattern.Trim();
        if (rule.Target == RuleTargets.FileExtension)
        {
            pattern = pattern.StartsWith("*.", StringComparison.Ordinal) ? pattern[2..] : pattern.TrimStart('.');
        }

        string body = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
        return rule.Target == RuleTargets.PathContains
            ? new Regex(body, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            : new Regex("^" + body + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
