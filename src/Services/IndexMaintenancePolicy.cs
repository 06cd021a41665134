using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

/// <summary>
/// The window's decisions about index upkeep: the health text, which configured folders the
/// background refresh takes, when an automatic repair may run, and which live changes touch the
/// folder on screen and how it is shown again.
/// </summary>
public static class IndexMaintenancePolicy
{
    /// <summary>
    /// The Quick Search status compares these exact texts (MainWindow.legacy.xaml.cs).
    /// </summary>
    public const string CurrentText = "Index: Current";
    public const string LoadingText = "Index: Loading live index…";

    /// <summary>
    /// A repair of the same folder is not retried sooner than this after its last attempt.
    /// </summary>
    public static readonly TimeSpan AutoRecoveryRetryInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Queued repairs wait until the user has left the window alone this long.
    /// </summary>
    public static readonly TimeSpan RecoveryIdleTime = TimeSpan.FromMinutes(2);

    public static string HealthText(int enabledRoots, int readyRoots, bool bootstrapping)
    {
        if (enabledRoots == 0)
        {
            return "Index: Not configured";
        }

        if (readyRoots >= enabledRoots)
        {
            return CurrentText;
        }

        return bootstrapping ? LoadingText : "Index: Saved";
    }

    /// <summary>
    /// Null for Never. Unknown values count as Daily, as RefreshDisplay shows them.
    /// </summary>
    public static TimeSpan? RefreshPeriod(IndexRefreshInterval interval) => interval switch
    {
        IndexRefreshInterval.Never => null,
        IndexRefreshInterval.Every6Hours => TimeSpan.FromHours(6),
        IndexRefreshInterval.Every12Hours => TimeSpan.FromHours(12),
        IndexRefreshInterval.Weekly => TimeSpan.FromDays(7),
        _ => TimeSpan.FromDays(1)
    };

    /// <summary>
    /// An enabled folder whose interval has passed since its last refresh (or that was never
    /// refreshed). A folder kept live by a journal checkpoint ("Live / as needed") is refreshed
    /// only when the monitor asks for it. At startup only folders with RefreshIfOverdueOnStartup
    /// are taken; the others wait for the timer.
    /// </summary>
    public static bool IsRefreshOverdue(IndexedFolderSettings folder, DateTime nowUtc, bool startup)
    {
        if (!folder.Enabled || (startup && !folder.RefreshIfOverdueOnStartup))
        {
            return false;
        }

        if (folder.MonitorChanges && folder.ChangeJournalId != 0 && folder.LastJournalPosition > 0 && folder.LastMonitorCheckpointUtc is not null)
        {
            return false;
        }

        return RefreshPeriod(folder.RefreshInterval) is TimeSpan period
            && (folder.LastRefreshUtc is not DateTime last || nowUtc - last >= period);
    }

    public static bool IsAutoRecoveryDue(DateTime? lastAttemptUtc, DateTime nowUtc)
        => lastAttemptUtc is not DateTime last || nowUtc - last >= AutoRecoveryRetryInterval;

    /// <summary>
    /// True when a changed path lies at or below the viewed folder (its sizes change) or at or
    /// above it (the folder itself was replaced or removed).
    /// </summary>
    public static bool TouchesPath(string viewPath, LiveIndexUiBatch batch)
    {
        return batch.Upserts.Select(n => n.FullPath)
            .Concat(batch.DeletedPrefixes)
            .Concat(batch.BulkRoots)
            .Any(path => IsRelated(viewPath, path));
    }

    /// <summary>
    /// The live refresh of the folder on screen, as opening a folder from the index does: only
    /// with saved indexes on and Pro features, from the cached index, pruned of the exclusions and
    /// with the rules applied. The scanned root is taken again and the folder on screen found in
    /// it, so the totals and Up keep their meaning. Null leaves the view as it is.
    /// </summary>
    public static async Task<(ScanNode Root, ScanNode Current)?> ReloadViewFromIndexAsync(IndexStore store, AppSettings settings, FolderSpaceLicenseManager license, IReadOnlyCollection<CleanupRule> rules, string rootPath, string currentPath)
    {
        if (!settings.UseSavedIndexes || !license.HasProFeatures
            || await store.TrySnapshotCachedPathAsync(rootPath, settings.IndexedFolders, includeDescendants: true) is not { } cached
            || !PathExclusionService.ApplyToTree(cached.Root, settings.ExcludedFolders, settings.ExcludeWindowsRecycleBin))
        {
            return null;
        }

        var current = cached.Root.DescendantsAndSelf().FirstOrDefault(x => string.Equals(x.FullPath, currentPath, StringComparison.OrdinalIgnoreCase));
        if (current is null)
        {
            return null;
        }

        RuleMatcher.Apply(cached.Root, rules);
        return (cached.Root, current);
    }

    private static bool IsRelated(string a, string b)
    {
        try
        {
            return IndexStore.IsSameOrParent(a, b) || IndexStore.IsSameOrParent(b, a);
        }
        catch
        {
            return false;
        }
    }
}
