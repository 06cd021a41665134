/*
 * Holds cleanup guidance and formats its label with a prefix chosen by level.
 */
namespace FolderSpaceDetective.Services;

public sealed record CleanupGuidance(CleanupGuidanceLevel Level, string Label, string Reason, string RecommendedAction, bool CanDirectCleanup)
{
    /// <summary>
    /// Any unlisted level, including Protected, falls back to the "Protected" prefix.
    /// </summary>
    public string Display => Level switch
    {
        CleanupGuidanceLevel.UsuallySafe => "Usually safe — " + Label,
        CleanupGuidanceLevel.ReviewFirst => "Review first — " + Label,
        CleanupGuidanceLevel.Managed => "Use app/Windows — " + Label,
        _ => "Protected — " + Label
    };
}

public enum CleanupGuidanceLevel
{
    UsuallySafe,
    ReviewFirst,
    Managed,
    Protected
}
