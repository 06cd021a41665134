/*
 * Holds the fixed column width rules for the results grid and scales them by font size, so callers
 * can check whether the visible columns fit a viewport without horizontal scrolling. Minimum
 * widths from TryGet and GetFontScale feed GetRequiredViewportWidth. CanFitWithoutHorizontalScroll
 * compares that total with an available width, which GetEffectiveLogicalWidth can convert from
 * physical pixels.
 */
namespace FolderSpaceDetective.Services;

/// <summary>
/// Settings for one column; a null MaximumWidth means the column has no upper bound.
/// </summary>
public readonly record struct ResultsGridColumnLayout(
    string Key,
    double StarWeight,
    double MinimumWidth,
    double? MaximumWidth = null);

public static class ResultsGridLayoutPolicy
{
    public const double BaselineFontSize = 12;
    public const double GridChromeAllowance = 24;

    /// <summary>
    /// Lookup ignores case; Name, Path, Cleanup rule and Note have no maximum.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ResultsGridColumnLayout> Layouts =
        new Dictionary<string, ResultsGridColumnLayout>(StringComparer.OrdinalIgnoreCase)
        {
            ["Name"] = new ResultsGridColumnLayout("Name", StarWeight: 2.1, MinimumWidth: 180),
            ["Path"] = new ResultsGridColumnLayout("Path", StarWeight: 2.4, MinimumWidth: 220),
            ["Kind"] = new ResultsGridColumnLayout("Kind", StarWeight: 0.75, MinimumWidth: 64, MaximumWidth: 110),
            ["Size"] = new ResultsGridColumnLayout("Size", StarWeight: 0.85, MinimumWidth: 78, MaximumWidth: 125),
            ["% Parent"] = new ResultsGridColumnLayout("% Parent", StarWeight: 0.8, MinimumWidth: 76, MaximumWidth: 115),
            ["Files"] = new ResultsGridColumnLayout("Files", StarWeight: 0.65, MinimumWidth: 60, MaximumWidth: 100),
            ["Folders"] = new ResultsGridColumnLayout("Folders", StarWeight: 0.7, MinimumWidth: 66, MaximumWidth: 105),
            ["Modified"] = new ResultsGridColumnLayout("Modified", StarWeight: 1.05, MinimumWidth: 110, MaximumWidth: 160),
            ["Cleanup rule"] = new ResultsGridColumnLayout("Cleanup rule", StarWeight: 1.4, MinimumWidth: 125),
            ["Note"] = new ResultsGridColumnLayout("Note", StarWeight: 1.2, MinimumWidth: 105)
        };

    public static bool TryGet(string key, out ResultsGridColumnLayout layout)
    {
        return Layouts.TryGetValue(key, out layout);
    }

    public static double GetFontScale(double fontSize)
    {
        // Invalid or non-positive font sizes scale by 1.
        if (double.IsNaN(fontSize) || double.IsInfinity(fontSize) || fontSize <= 0)
        {
            return 1;
        }

        // The size relative to 12 is held between 0.9 and 2.0: 18 gives 1.5, 10 gives 0.9, 30
        // gives 2.0.
        return Math.Clamp(fontSize / BaselineFontSize, 0.9, 2.0);
    }

    public static double GetScaledMinimumWidth(string key, double fontSize)
    {
        // Unknown keys get a flat 60 that is not scaled by font size.
        return TryGet(key, out ResultsGridColumnLayout layout)
            ? layout.MinimumWidth * GetFontScale(fontSize)
            : 60;
    }

    public static double? GetScaledMaximumWidth(string key, double fontSize)
    {
        if (!TryGet(key, out ResultsGridColumnLayout layout) || layout.MaximumWidth is null)
        {
            return null;
        }

        return layout.MaximumWidth.Value * GetFontScale(fontSize);
    }

    public static double GetRequiredViewportWidth(IEnumerable<string> visibleColumnKeys, double fontSize)
    {
        // Starts from the fixed 24 allowance: Name and Size at size 12 need 24 + 180 + 78 = 282.
        double requiredWidth = GridChromeAllowance;
        foreach (string key in visibleColumnKeys)
        {
            requiredWidth += GetScaledMinimumWidth(key, fontSize);
        }

        return requiredWidth;
    }

    public static bool CanFitWithoutHorizontalScroll(
        double availableViewportWidth,
        IEnumerable<string> visibleColumnKeys,
        double fontSize)
    {
        return availableViewportWidth >= GetRequiredViewportWidth(visibleColumnKeys, fontSize);
    }

    public static double GetEffectiveLogicalWidth(double physicalWidth, double dpiPercent)
    {
        if (physicalWidth <= 0 || dpiPercent <= 0)
        {
            return 0;
        }

        // Divides by the scale factor, so 1920 physical pixels at 150 percent give 1280;
        // non-positive input gives 0.
        return physicalWidth / (dpiPercent / 100.0);
    }
}
