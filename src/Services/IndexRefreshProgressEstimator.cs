using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Percent is 0 to 100, or null when unknown; EstimatedRemaining is null when it cannot be
/// estimated.
/// </summary>
public sealed record IndexRefreshProgressUpdate(double? Percent, TimeSpan? EstimatedRemaining, TimeSpan Elapsed);

/// <summary>
/// Estimates a scan's progress from the totals of the last completed scan. The folder totals
/// count the root itself, as ScanProgress.Folders does.
/// </summary>
public static class IndexRefreshProgressEstimator
{
    public static IndexRefreshProgressUpdate Estimate(IndexedFolderSettings baseline, ScanProgress progress, TimeSpan elapsed)
    {
        long knownItems = Math.Max(0, baseline.LastKnownFileCount) + Math.Max(0, baseline.LastKnownFolderCount);
        if (knownItems == 0)
        {
            return new IndexRefreshProgressUpdate(null, null, elapsed);
        }

        double lastSeconds = baseline.LastRefreshDurationSeconds;
        // Capped below 100, since a grown folder can pass its old totals before the scan ends.
        double fraction = Math.Clamp((double)(progress.Files + progress.Folders) / knownItems, 0, 0.99);
        TimeSpan? remaining;
        if (fraction <= 0)
        {
            remaining = lastSeconds > 0 ? TimeSpan.FromSeconds(Math.Max(0, lastSeconds - elapsed.TotalSeconds)) : null;
        }
        else
        {
            // The current rate is trusted more as the scan advances; early on the last duration
            // weighs more.
            double byRate = elapsed.TotalSeconds * (1 - fraction) / fraction;
            double seconds = lastSeconds > 0 ? fraction * byRate + (1 - fraction) * (1 - fraction) * lastSeconds : byRate;
            remaining = TimeSpan.FromSeconds(seconds);
        }

        return new IndexRefreshProgressUpdate(fraction * 100, remaining, elapsed);
    }

    /// <summary>
    /// "42s", "3m 05s" or "1h 02m".
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        if (duration.TotalHours >= 1)
        {
            return $"{(long)duration.TotalHours}h {duration.Minutes:00}m";
        }

        return duration.TotalMinutes >= 1 ? $"{duration.Minutes}m {duration.Seconds:00}s" : $"{duration.Seconds}s";
    }

    public static void RecordCompleted(IndexedFolderSettings folder, ScanNode root, TimeSpan elapsed)
    {
        folder.LastKnownFileCount = root.FileCount;
        folder.LastKnownFolderCount = root.FolderCount + 1;
        folder.LastKnownBytes = root.SizeBytes;
        folder.LastRefreshDurationSeconds = elapsed.TotalSeconds;
    }
}
