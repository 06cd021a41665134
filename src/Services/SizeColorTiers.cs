using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Picks the size-colouring tier of a grid row: 0 = none, 1 = low, 2 = medium, 3 = high,
/// 4 = very high. The window maps tiers to brushes.
/// </summary>
public static class SizeColorTiers
{
    public static int GetTier(long sizeBytes, long largestVisibleBytes, SizeColorRules rules)
    {
        // Normalize keeps the thresholds ordered, so the first one reached is the right tier.
        rules.Normalize();
        if (sizeBytes <= 0)
        {
            return 0;
        }

        double value;
        double veryHigh, high, medium, low;
        if (rules.Mode == SizeColorMode.SizeMb)
        {
            // MB as the Min MB filter counts it: 1 MB = 1,048,576 bytes.
            value = sizeBytes / (1024.0 * 1024.0);
            (veryHigh, high, medium, low) = (rules.VeryHighSizeMb, rules.HighSizeMb, rules.MediumSizeMb, rules.LowSizeMb);
        }
        else
        {
            if (largestVisibleBytes <= 0)
            {
                return 0;
            }

            value = sizeBytes * 100.0 / largestVisibleBytes;
            (veryHigh, high, medium, low) = (rules.VeryHighPercent, rules.HighPercent, rules.MediumPercent, rules.LowPercent);
        }

        return value >= veryHigh ? 4 : value >= high ? 3 : value >= medium ? 2 : value >= low ? 1 : 0;
    }
}
