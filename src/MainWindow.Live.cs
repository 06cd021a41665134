using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public partial class MainWindow : Window
{
    /// <summary>
    /// The shortest gap between two live refreshes of the folder on screen.
    /// </summary>
    private static readonly TimeSpan MinLiveFolderViewRefreshInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The latest live-monitor message per root, shown in the index health tooltip.
    /// </summary>
    private readonly Dictionary<string, string> _liveMonitorMessages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set once live monitoring has been configured. Startup does that after the fast catalogue's
    /// bootstrap wait, so until then a root whose catalogue is not ready is still loading.
    /// </summary>
    private bool _liveMonitoringConfigured;

    private void UpdateFastSearchHealth()
    {
        // A running repair shows its own stage and progress there.
        if (_liveMonitorRefreshes.Count > 0)
            return;

        var roots = _settings.IndexedFolders.Where(x => x.Enabled).Select(x => x.Path).ToList();
        int ready = roots.Count(_fastNtfsIndex.IsReady);
        bool bootstrapping = !_skipStartupLiveMonitoring
            && !_liveMonitoringConfigured
            && roots.Any(root => HasFastCatalogue(root) && !_fastNtfsIndex.IsReady(root));
        IndexHealthText.Text = IndexMaintenancePolicy.HealthText(roots.Count, ready, bootstrapping);
        IndexHealthText.ToolTip = roots.Count == 0
            ? "No indexed locations. Add one under Tools > Indexing & Background Scanning."
            : string.Join("\n", roots.Select(root =>
                root + ": " + _fastNtfsIndex.DescribeStatus(root)
                + (IndexStore.TryNormalizePath(root) is { } key && _liveMonitorMessages.TryGetValue(key, out var message) ? " Live: " + message : string.Empty)));
    }

    /// <summary>
    /// FastNtfsIndex.Start catalogues drive-letter volumes only.
    /// </summary>
    private static bool HasFastCatalogue(string path)
    {
        var root = IndexStore.TryNormalizePath(path) is { } normalized ? Path.GetPathRoot(normalized) : null;
        return root is { Length: 3 } && root[1] == ':';
    }

    /// <summary>
    /// Never throws: it is awaited after a scan has been saved, and a monitoring failure must not
    /// turn that into a failed scan.
    /// </summary>
    private async Task ConfigureLiveIndexMonitoringAsync()
    {
        if (_exitRequested)
            return;

        // After a journal catch-up the monitor reconciles the root with the fast MFT catalogue.
        _liveIndexMonitor.NamespaceSnapshotProvider ??= _fastNtfsIndex.SnapshotNamespaceAsync;
        var folders = _settings.IndexedFolders.Where(x => x.Enabled && x.MonitorChanges).ToList();
        try
        {
            await _liveIndexMonitor.ConfigureAsync(folders, _rules, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            ShowIndexMaintenanceStatus("Live index monitoring could not start: " + ex.Message);
        }

        _liveMonitoringConfigured = true;
        UpdateFastSearchHealth();
    }

    /// <summary>
    /// Index upkeep reports in the status bar only while no foreground scan or Quick Search owns it.
    /// </summary>
    private void ShowIndexMaintenanceStatus(string text)
    {
        if (!_isForegroundScanning && !_allIndexedMode)
            StatusText.Text = text;
    }

    // The monitor raises its events on worker threads. The coalescer is thread-safe; everything
    // else is done on the dispatcher.
    private void LiveIndexMonitor_IndexUpdated(object? sender, LiveIndexUpdatedEventArgs e)
    {
        if (!_exitRequested && _liveUiCoalescer.Enqueue(e))
            ScheduleLiveUiDrain();
    }

    private void LiveIndexMonitor_BulkIndexUpdated(object? sender, LiveIndexBulkUpdatedEventArgs e)
    {
        if (!_exitRequested && _liveUiCoalescer.Enqueue(e))
            ScheduleLiveUiDrain();
    }

    private void ScheduleLiveUiDrain()
    {
        // A hidden window keeps the batch queued: ShowMainWindow starts the drain again.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_exitRequested && IsVisible && !_liveUiDrainTimer.IsEnabled)
                _liveUiDrainTimer.Start();
        }));
    }

    private void LiveIndexMonitor_StatusChanged(object? sender, LiveIndexMonitorStatusEventArgs e)
    {
        if (_exitRequested)
            return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            ShowLiveMonitorMessage(e);
            if (!e.LiveMonitoringCanContinue)
                RequestIndexRepair(e.RootPath, e.Message, e.AutoRepairNow);
        }));
    }

    private void LiveIndexMonitor_FullRefreshRequired(object? sender, LiveIndexMonitorStatusEventArgs e)
    {
        if (_exitRequested)
            return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            ShowLiveMonitorMessage(e);
            RequestIndexRepair(e.RootPath, e.Message, e.AutoRepairNow);
        }));
    }

    private void ShowLiveMonitorMessage(LiveIndexMonitorStatusEventArgs e)
    {
        if (_exitRequested)
            return;

        _liveMonitorMessages[IndexStore.TryNormalizePath(e.RootPath) ?? e.RootPath] = e.Message;
        ShowIndexMaintenanceStatus(e.RootPath + ": " + e.Message);
        UpdateFastSearchHealth();
    }

    private void LiveIndexMonitor_CheckpointSaved(object? sender, LiveIndexCheckpointSavedEventArgs e)
    {
        // Written even while exiting: the monitor has already saved the index this position belongs to.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_settings.IndexedFolders.Contains(e.Settings))
                return;

            e.Settings.ChangeJournalId = e.JournalId;
            e.Settings.LastJournalPosition = e.NextUsn;
            e.Settings.LastMonitorCheckpointUtc = DateTime.UtcNow;
            _settingsStore.Save(_settings);
        }));
    }

    private void LiveUiDrainTimer_Tick(object? sender, EventArgs e)
    {
        var batch = _liveUiCoalescer.Drain();
        if (_exitRequested || !batch.HasAnyChanges)
        {
            _liveUiDrainTimer.Stop();
            return;
        }

        // The overlay only matters for a detailed snapshot, present or loading. What it cannot hold
        // in detail drops that snapshot, so searches read the live-updated catalogues directly.
        if (_allIndexedSnapshot is not null || _allIndexedLoadTask is not null)
        {
            if (batch.HasBulkChanges || !TryApplyLegacyLiveOverlay(batch))
            {
                DropDetailedAllIndexedSnapshot();
            }
            else
            {
                _liveOverlayGeneration++;
            }
        }

        // The caches are rebuilt once the changes have been quiet for the timer's interval.
        _liveCacheRebuildTimer.Stop();
        _liveCacheRebuildTimer.Start();
        QueueLiveSearchRefresh();
        QueueLiveCurrentViewRefresh(batch);
    }

    /// <summary>
    /// Merges as the coalescer does: a deleted prefix drops the upserts below it, and an upsert
    /// drops the deletions at or above it. False when the overlay would exceed its cap.
    /// </summary>
    private bool TryApplyLegacyLiveOverlay(LiveIndexUiBatch batch)
    {
        foreach (var prefix in batch.DeletedPrefixes)
        {
            foreach (var path in _liveIndexUpserts.Keys.Where(path => IndexStore.IsSameOrParent(prefix, path)).ToList())
                _liveIndexUpserts.Remove(path);
            _liveIndexDeletedPrefixes.RemoveWhere(old => IndexStore.IsSameOrParent(prefix, old));
            _liveIndexDeletedPrefixes.Add(prefix);
        }

        foreach (var node in batch.Upserts)
        {
            _liveIndexUpserts[node.FullPath] = node;
            _liveIndexDeletedPrefixes.RemoveWhere(prefix => IndexStore.IsSameOrParent(prefix, node.FullPath));
        }

        return _liveIndexUpserts.Count + _liveIndexDeletedPrefixes.Count <= MaxLegacyLiveOverlayPaths;
    }

    private void QueueLiveCurrentViewRefresh(LiveIndexUiBatch batch)
    {
        if (_allIndexedMode || _current is null || !IndexMaintenancePolicy.TouchesPath(_current.FullPath, batch))
            return;

        _pendingLiveViewChangeCount = (int)Math.Min(int.MaxValue, (long)_pendingLiveViewChangeCount + batch.ChangeCount);
        _liveCurrentViewRefreshPending = true;
        if (IsVisible && !_liveCurrentViewRefreshTimer.IsEnabled)
            _liveCurrentViewRefreshTimer.Start();
    }

    private void LiveCacheRebuildTimer_Tick(object? sender, EventArgs e)
    {
        _liveCacheRebuildTimer.Stop();
        if (_exitRequested)
            return;

        // The new snapshot is loaded from the live-updated trees, so the overlay starts empty.
        InvalidateAllIndexedSearchCache();
        ResetLiveSearchOverlay();
        // Quick Search deliberately works without the detailed snapshot.
        if (!_allIndexedMode)
            _ = WarmAllIndexedSearchCacheAsync();
    }

    /// <summary>
    /// Shows the folder on screen again from the live-updated in-memory index, as opening an
    /// indexed folder does, keeping the chosen view, sort and selection.
    /// </summary>
    private async void LiveCurrentViewRefreshTimer_Tick(object? sender, EventArgs e)
    {
        _liveCurrentViewRefreshTimer.Stop();
        if (_exitRequested || !_liveCurrentViewRefreshPending)
            return;

        if (_allIndexedMode || _current is null)
        {
            _liveCurrentViewRefreshPending = false;
            _pendingLiveViewChangeCount = 0;
            return;
        }

        if (_liveCurrentViewRefreshRunning
            || _isForegroundScanning
            || DateTime.UtcNow - _lastLiveFolderViewRefreshUtc < MinLiveFolderViewRefreshInterval)
        {
            _liveCurrentViewRefreshTimer.Start();
            return;
        }

        _liveCurrentViewRefreshRunning = true;
        _liveCurrentViewRefreshPending = false;
        int changes = _pendingLiveViewChangeCount;
        _pendingLiveViewChangeCount = 0;
        var current = _current;
        try
        {
            var view = await IndexMaintenancePolicy.ReloadViewFromIndexAsync(_indexStore, _settings, _licenseManager, _rules, _root?.FullPath ?? current.FullPath, current.FullPath);
            // Dropped when the user moved on, started a scan or entered Quick Search meanwhile.
            if (view is null || _exitRequested || _allIndexedMode || _isForegroundScanning || !ReferenceEquals(_current, current))
                return;

            (_root, _current) = view.Value;
            ShowCurrentNode();
            UpdateSummary();
            ShowIndexMaintenanceStatus($"Folder updated with {changes:N0} live change(s).");
        }
        catch
        {
            // A failed refresh leaves the folder as it was shown.
        }
        finally
        {
            _liveCurrentViewRefreshRunning = false;
            _lastLiveFolderViewRefreshUtc = DateTime.UtcNow;
            if (_liveCurrentViewRefreshPending && IsVisible && !_exitRequested)
                _liveCurrentViewRefreshTimer.Start();
        }
    }

    private void ResetLiveSearchOverlay()
    {
        _liveIndexUpserts.Clear();
        _liveIndexDeletedPrefixes.Clear();
        _liveOverlayGeneration++;
    }

    private void RequestIndexRepair(string rootPath, string reason, bool now)
    {
        if (_exitRequested)
            return;

        _pendingAutomaticIndexRepairs[IndexStore.TryNormalizePath(rootPath) ?? rootPath] = reason;
        if (now)
            _ = RepairMonitoredIndexAsync(rootPath);
    }

    /// <summary>
    /// Queued repairs run one per tick, once the user has been idle for a while.
    /// </summary>
    private async void AutomaticIndexRecoveryTimer_Tick(object? sender, EventArgs e)
    {
        if (_exitRequested
            || _pendingAutomaticIndexRepairs.Count == 0
            || _liveMonitorRefreshes.Count > 0
            || DateTime.UtcNow - _lastIndexRecoveryUserActivityUtc < IndexMaintenancePolicy.RecoveryIdleTime)
        {
            return;
        }

        foreach (var root in _pendingAutomaticIndexRepairs.Keys.ToList())
        {
            if (await RepairMonitoredIndexAsync(root))
                return;
        }
    }

    /// <summary>
    /// Rescans a monitored root whose live index cannot be trusted, replays the changes made
    /// meanwhile, saves it and restarts its monitoring (through SaveIndexIfConfiguredAsync).
    /// Returns false without starting when the repair cannot run now; it then stays queued,
    /// unless the root is no longer an enabled monitored folder.
    /// </summary>
    private async Task<bool> RepairMonitoredIndexAsync(string rootPath)
    {
        var scope = new LiveMonitorRepairScope { window = this, token = _liveMonitorRepairCts.Token, normalized = IndexStore.TryNormalizePath(rootPath) ?? rootPath };
        if (!_pendingAutomaticIndexRepairs.TryGetValue(scope.normalized, out var reason))
            return false;

        var repair = new IndexRepairProgress { scope = scope, folder = _settings.IndexedFolders.FirstOrDefault(scope.IsMonitoredFolder)!, stopwatch = new Stopwatch(), repairStage = string.Empty };
        if (repair.folder is null)
        {
            _pendingAutomaticIndexRepairs.Remove(scope.normalized);
            return false;
        }

        if (_exitRequested
            || scope.token.IsCancellationRequested
            || _isForegroundScanning
            || _liveMonitorRefreshes.Contains(scope.normalized)
            || !Directory.Exists(repair.folder.Path)
            || !IndexMaintenancePolicy.IsAutoRecoveryDue(repair.folder.LastAutoRecoveryAttemptUtc, DateTime.UtcNow)
            // One index rewrite at a time: a running background refresh keeps the repair queued.
            || !_backgroundIndexGate.Wait(0))
        {
            return false;
        }

        _pendingAutomaticIndexRepairs.Remove(scope.normalized);
        _liveMonitorRefreshes.Add(scope.normalized);
        repair.stopwatch.Start();
        var redraw = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        redraw.Tick += (sender, args) => repair.RedrawStage(sender!, args);
        redraw.Start();
        try
        {
            repair.folder.LastAutoRecoveryAttemptUtc = DateTime.UtcNow;
            _settingsStore.Save(_settings);
            Volatile.Write(ref repair.scanStage, 1);
            repair.ShowStage("Checking change journal");
            var checkpoint = await _refreshHandoff.CaptureBeforeScanAsync(repair.folder.Path, scope.token);
            // scanStage 0: the scan's progress callback draws the text.
            Volatile.Write(ref repair.scanStage, 0);
            var root = await _scanner.ScanAsync(repair.folder.Path, new Progress<ScanProgress>(repair.ShowScanProgress), _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin, scope.token);
            Volatile.Write(ref repair.scanStage, 2);
            repair.ShowStage("Applying rules");
            var ruleRun = new RepairRuleRun { root = root, repair = repair };
            await Task.Run(ruleRun.ApplyRules, scope.token);
            repair.ShowStage("Saving repaired index");
            if (!await SaveIndexIfConfiguredAsync(root, scope.token, repair.stopwatch.Elapsed, checkpoint))
            {
                ShowIndexMaintenanceStatus($"Index repair of {repair.folder.Path} saved nothing: it is no longer an enabled indexed folder.");
                return true;
            }

            _liveMonitorMessages.Remove(scope.normalized);
            ShowIndexMaintenanceStatus($"Index repaired: {repair.folder.Path} ({root.FileCount:N0} files). Reason: {reason}");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Retried by the recovery timer once the retry interval has passed.
            _pendingAutomaticIndexRepairs[scope.normalized] = reason;
            ShowIndexMaintenanceStatus($"Index repair of {repair.folder.Path} failed: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref repair.scanStage, 0);
            redraw.Stop();
            _liveMonitorRefreshes.Remove(scope.normalized);
            _backgroundIndexGate.Release();
            UpdateFastSearchHealth();
        }

        return true;
    }

    private void ApplyBackgroundIndexTimerState()
    {
        // Persistent indexing is a Pro feature.
        if (_settings.BackgroundIndexRefreshEnabled && _licenseManager.HasProFeatures && _settings.IndexedFolders.Any(x => x.Enabled))
        {
            if (!_backgroundIndexTimer.IsEnabled)
                _backgroundIndexTimer.Start();
            return;
        }

        _backgroundIndexTimer.Stop();
        _backgroundIndexCts?.Cancel();
    }

    private async void BackgroundIndexTimer_Tick(object? sender, EventArgs e)
    {
        await RunBackgroundIndexRefreshAsync(force: false);
    }

    /// <summary>
    /// Rescans the overdue configured folders one by one and saves each as a rescan does. force is
    /// the startup pass: it runs whatever the setting and takes the folders that refresh when
    /// overdue at startup. A foreground scan cancels it. Never throws.
    /// </summary>
    private async Task RunBackgroundIndexRefreshAsync(bool force)
    {
        if (_exitRequested
            || !_licenseManager.HasProFeatures
            || _isForegroundScanning
            || (!force && !_settings.BackgroundIndexRefreshEnabled)
            || !_backgroundIndexGate.Wait(0))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _backgroundIndexCts = cts;
        int refreshed = 0;
        try
        {
            var now = DateTime.UtcNow;
            var due = _settings.IndexedFolders.Where(x => IndexMaintenancePolicy.IsRefreshOverdue(x, now, startup: force)).ToList();
            foreach (var folder in due)
            {
                if (cts.IsCancellationRequested || _exitRequested)
                    break;
                if (IndexStore.TryNormalizePath(folder.Path) is not { } normalized || _liveMonitorRefreshes.Contains(normalized) || !Directory.Exists(folder.Path))
                    continue;

                ShowIndexMaintenanceStatus($"Refreshing the index of {folder.Path} in the background…");
                try
                {
                    var started = DateTime.UtcNow;
                    var checkpoint = await _refreshHandoff.CaptureBeforeScanAsync(folder.Path, cts.Token);
                    var root = await _scanner.ScanAsync(folder.Path, null, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin, cts.Token);
                    if (await SaveIndexIfConfiguredAsync(root, cts.Token, DateTime.UtcNow - started, checkpoint))
                        refreshed++;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ShowIndexMaintenanceStatus($"Background refresh of {folder.Path} failed: {ex.Message}");
                }
            }
        }
        finally
        {
            if (ReferenceEquals(_backgroundIndexCts, cts))
                _backgroundIndexCts = null;
            cts.Dispose();
            _backgroundIndexGate.Release();
        }

        if (refreshed > 0)
            ShowIndexMaintenanceStatus($"Background refresh updated {refreshed:N0} saved index(es).");
    }
}
