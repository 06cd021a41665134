using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed record IndexRefreshProgressUpdate(double? Percent, TimeSpan? EstimatedRemaining, TimeSpan Elapsed);

public static class IndexRefreshProgressEstimator
{
    public static IndexRefreshProgressUpdate Estimate(IndexedFolderSettings baseline, ScanProgress progress, TimeSpan elapsed) => throw new NotImplementedException();
    public static string FormatDuration(TimeSpan duration) => throw new NotImplementedException();
    public static void RecordCompleted(IndexedFolderSettings folder, ScanNode root, TimeSpan elapsed) => throw new NotImplementedException();
}
