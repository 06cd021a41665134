using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using Xunit;

namespace FolderSpaceDetective.Tests;

public sealed class BackgroundRefreshTests
{
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The Quick Search status compares "Index: Current" and the "Index: Loading live index"
    /// prefix exactly; a root that is neither ready nor loading must produce neither.
    /// </summary>
    [Theory]
    [InlineData(2, 2, true, "Index: Current")]
    [InlineData(2, 1, true, "Index: Loading live index…")]
    [InlineData(2, 1, false, "Index: Saved")]
    [InlineData(0, 0, true, "Index: Not configured")]
    public void HealthText_UsesTheTextsTheSearchStatusCompares(int enabled, int ready, bool bootstrapping, string expected)
    {
        Assert.Equal(expected, IndexMaintenancePolicy.HealthText(enabled, ready, bootstrapping));
    }

    [Theory]
    [InlineData(true, IndexRefreshInterval.Daily, null, false, true, false, true)]      // never refreshed
    [InlineData(true, IndexRefreshInterval.Every6Hours, 2.0, false, true, false, false)] // not yet due
    [InlineData(true, IndexRefreshInterval.Every6Hours, 7.0, false, true, false, true)]
    [InlineData(true, IndexRefreshInterval.Weekly, 30.0, false, true, false, false)]
    [InlineData(true, IndexRefreshInterval.Never, null, false, true, false, false)]
    [InlineData(false, IndexRefreshInterval.Daily, null, false, true, false, false)]     // disabled
    [InlineData(true, IndexRefreshInterval.Daily, 48.0, true, false, false, false)]      // startup, not wanted then
    [InlineData(true, IndexRefreshInterval.Daily, 48.0, false, false, false, true)]      // timer takes it
    [InlineData(true, IndexRefreshInterval.Daily, 48.0, false, true, true, false)]       // kept live by the journal
    public void IsRefreshOverdue_FollowsIntervalStartupFlagAndLiveCheckpoint(
        bool enabled, IndexRefreshInterval interval, double? hoursSinceRefresh, bool startup, bool refreshOnStartup, bool liveCheckpoint, bool expected)
    {
        var folder = new IndexedFolderSettings
        {
            Path = "/data",
            Enabled = enabled,
            RefreshInterval = interval,
            RefreshIfOverdueOnStartup = refreshOnStartup,
            LastRefreshUtc = hoursSinceRefresh is double h ? Now.AddHours(-h) : null,
            MonitorChanges = liveCheckpoint,
            ChangeJournalId = liveCheckpoint ? 7UL : 0,
            LastJournalPosition = liveCheckpoint ? 4096 : 0,
            LastMonitorCheckpointUtc = liveCheckpoint ? Now.AddHours(-1) : null
        };

        Assert.Equal(expected, IndexMaintenancePolicy.IsRefreshOverdue(folder, Now, startup));
    }

    [Fact]
    public void IsAutoRecoveryDue_WaitsOutTheRetryIntervalAfterAnAttempt()
    {
        Assert.True(IndexMaintenancePolicy.IsAutoRecoveryDue(null, Now));
        Assert.False(IndexMaintenancePolicy.IsAutoRecoveryDue(Now.AddMinutes(-5), Now));
        Assert.True(IndexMaintenancePolicy.IsAutoRecoveryDue(Now - IndexMaintenancePolicy.AutoRecoveryRetryInterval, Now));
    }

    /// <summary>
    /// A drained batch refreshes the folder on screen when it changes below it, or when a bulk
    /// update covers it; a sibling whose name only starts the same does not.
    /// </summary>
    [Fact]
    public void DrainedBatch_TouchesTheViewedFolderBySegments()
    {
        string root = Path.Combine(Path.GetTempPath(), "fsd-view");
        string view = Path.Combine(root, "docs");

        var coalescer = new LiveIndexUiCoalescer();
        coalescer.Enqueue(new LiveIndexUpdatedEventArgs(root, new[] { new ScanNode { FullPath = Path.Combine(root, "docsets", "a.txt") } }, Array.Empty<string>(), 1));
        Assert.False(IndexMaintenancePolicy.TouchesPath(view, coalescer.Drain()));

        coalescer.Enqueue(new LiveIndexUpdatedEventArgs(root, Array.Empty<ScanNode>(), new[] { Path.Combine(view, "old") }, 1));
        Assert.True(IndexMaintenancePolicy.TouchesPath(view, coalescer.Drain()));

        coalescer.Enqueue(new LiveIndexBulkUpdatedEventArgs(root, 900));
        Assert.True(IndexMaintenancePolicy.TouchesPath(view, coalescer.Drain()));
    }
}
