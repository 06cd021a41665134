using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using Xunit;

namespace FolderSpaceDetective.Tests;

public sealed class SizeColorTests
{
    private const long Mb = 1024 * 1024;

    [Theory]
    // Percent of the largest visible row (75/50/25/10); a threshold reached exactly counts.
    [InlineData(SizeColorMode.PercentOfLargest, 800, 1000, 4)]
    [InlineData(SizeColorMode.PercentOfLargest, 500, 1000, 3)]
    [InlineData(SizeColorMode.PercentOfLargest, 300, 1000, 2)]
    [InlineData(SizeColorMode.PercentOfLargest, 100, 1000, 1)]
    [InlineData(SizeColorMode.PercentOfLargest, 99, 1000, 0)]
    [InlineData(SizeColorMode.PercentOfLargest, 0, 1000, 0)]
    [InlineData(SizeColorMode.PercentOfLargest, 500, 0, 0)]
    // Absolute MB (5000/1000/500/100), whatever the largest row is.
    [InlineData(SizeColorMode.SizeMb, 5000 * Mb, 5000 * Mb, 4)]
    [InlineData(SizeColorMode.SizeMb, 1000 * Mb, 99999 * Mb, 3)]
    [InlineData(SizeColorMode.SizeMb, 999 * Mb, 999 * Mb, 2)]
    [InlineData(SizeColorMode.SizeMb, 100 * Mb, 100 * Mb, 1)]
    [InlineData(SizeColorMode.SizeMb, 100 * Mb - 1, 100 * Mb, 0)]
    public void Tier_follows_the_rules_of_the_mode(SizeColorMode mode, long size, long largest, int expected)
    {
        Assert.Equal(expected, SizeColorTiers.GetTier(size, largest, new SizeColorRules { Mode = mode }));
    }

    [Fact]
    public void Thresholds_are_normalized_before_the_tier_is_picked()
    {
        // VeryHigh 150% is capped to 100%, so the largest row itself is very high, not high.
        var rules = new SizeColorRules { VeryHighPercent = 150 };
        Assert.Equal(4, SizeColorTiers.GetTier(100, 100, rules));
    }
}
