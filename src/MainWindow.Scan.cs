/*
 * Runs the main window's folder scans and shows their results, and switches the window into and
 * out of a search mode that spans all indexed locations. The Browse, Scan and Rescan buttons and
 * window load all lead to ScanPathAsync. It reuses the in-memory tree, a warmed index, a saved
 * index or a fresh disk scan, then stores the tree in _root and _current. ShowCurrentNode then
 * builds the grid's item list, which FilterNode narrows and FilterChanged refreshes. Scans share
 * _scanCts: each new scan cancels the previous one, and only the newest scan restores the buttons.
 * After load, startup work runs in stages and stops at the next stage once _exitRequested is set.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public partial class MainWindow
{
    /// <summary>
    /// Clears the path box and leaves "All indexed" as the only view option. It disables Up,
    /// Rescan, Scan and the view combo. It does not set _allIndexedMode, so the placeholder follows
    /// whatever value the flag already holds.
    /// </summary>
    private void ApplyAllIndexedScopeUi()
    {
        // The path box is cleared with autocomplete suppressed, so this change is not handled as
        // typing. The finally block clears the flag even if the setter throws.
        _suppressPathAutocomplete = true;
        try
        {
            PathTextBox.Text = string.Empty;
        }
        finally
        {
            _suppressPathAutocomplete = false;
        }

        UpdatePathScopePlaceholder();
        ClosePathAutocomplete();
        UpButton.IsEnabled = false;
        RescanButton.IsEnabled = false;
        // The flag stays set while the combo items are rebuilt, so code that checks it can tell
        // these changes from a user's choice.
        _updatingViewOptions = true;
        try
        {
            ViewCombo.Items.Clear();
            ViewCombo.Items.Add(new ComboBoxItem { Content = "All indexed" });
            ViewCombo.SelectedIndex = 0;
        }
        finally
        {
            _updatingViewOptions = false;
        }

        ViewCombo.IsEnabled = false;
        ScanButton.IsEnabled = false;
    }

    /// <summary>
    /// Does nothing unless the mode is active. It re-enables the scan controls and rebuilds the
    /// normal view options in place of the single "All indexed" entry. Up is not re-enabled here;
    /// ShowCurrentNode sets it.
    /// </summary>
    private void ExitAllIndexedSearchMode()
    {
        if (!_allIndexedMode)
        {
            return;
        }

        _allIndexedMode = false;
        PathScopePlaceholderText.Visibility = Visibility.Collapsed;
        ViewCombo.IsEnabled = true;
        ScanButton.IsEnabled = true;
        RescanButton.IsEnabled = true;
        ConfigureViewOptions(UseRecursiveDefaultView);
    }

    private void UpdatePathScopePlaceholder()
    {
        // The placeholder shows only in all-indexed mode with a blank box. A box holding only
        // spaces counts as blank.
        PathScopePlaceholderText.Visibility = _allIndexedMode && string.IsNullOrWhiteSpace(PathTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the grid and the summary fields from a search snapshot across all indexed locations.
    /// </summary>
    private void ApplyAllIndexedSnapshot(AllIndexedSearchSnapshot snapshot)
    {
        _viewItems = snapshot.Items;
        _baseView = CreateFilteredView([]);
        SetActiveView(_baseView, 0, 0L);

        TotalSizeText.Text = FileSizeFormatter.Format(snapshot.FileBytes);
        FileCountText.Text = snapshot.FileCount.ToString("N0");
        FolderCountText.Text = snapshot.FolderCount.ToString("N0");
        // With no rule matches this shows "0 B". Otherwise it shows the formatted matched size
        // followed by the match count in parentheses.
        RuleSizeText.Text = snapshot.RuleMatchCount == 0
            ? "0 B"
            : $"{FileSizeFormatter.Format(snapshot.RuleMatchBytes)} ({snapshot.RuleMatchCount:N0})";

        if (snapshot.IndexedRootCount == 0)
        {
            StatusText.Text = "No saved indexes are available. Add a location under Tools > Indexing & Background Scanning.";
        }
        else
        {
            // The newest save time may be absent, and then the status has no "Latest index"
            // suffix. A present time is converted to local time before formatting.
            var latest = snapshot.NewestSavedUtc is DateTime n
                ? $" Latest index: {n.ToLocalTime():yyyy-MM-dd HH:mm}."
                : string.Empty;
            StatusText.Text = $"All indexed locations ready — {snapshot.Items.Count:N0} item(s) across {snapshot.IndexedRootCount:N0} indexed root(s).{latest}";
        }

        // Any search text already typed is applied at once to the new item set.
        if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
        {
            ScheduleSearchFilter(immediate: true, true);
        }
    }

    /// <summary>
    /// Returns true when any filter other than search is active, using the same tests as
    /// FilterNode. A minimum size that does not parse, or is zero or negative, does not count.
    /// </summary>
    private bool HasSecondaryFilters()
    {
        return double.TryParse(MinMbTextBox.Text, out var minMb) && minMb > 0
               || TypeFilterCombo.SelectedIndex != 0
               || RuleOnlyCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Creates and shows the tray icon before hiding the window. It also stops the three
    /// live-update timers, so they do not run while the window is hidden.
    /// </summary>
    private void HideToTray()
    {
        InitializeTrayIcon();
        if (_trayIconService is not null)
        {
            _trayIconService.Visible = true;
        }

        _liveUiDrainTimer.Stop();
        _liveCurrentViewRefreshTimer.Stop();
        _liveCacheRebuildTimer.Stop();
        Hide();
    }

    public void HideForStartup()
    {
        HideToTray();
    }

    /// <summary>
    /// The flag is set before Close, and RunStartupBackgroundWorkAsync checks it to stop its
    /// remaining stages.
    /// </summary>
    private void ExitApplication()
    {
        _exitRequested = true;
        Close();
    }

    /// <summary>
    /// Runs once at load, in a fixed order. First the tray icon, window bounds, grid layout and
    /// timers are set up. Then the startup registration setting is applied; a failure is shown in
    /// the status bar and is not thrown. Pro or unvalidated licenses start a background check that
    /// is not awaited.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The constructor showed the tray icon for a window not yet shown.
        UpdateTrayIconVisibility();
        ConstrainInitialWindowToCurrentWorkArea();
        ApplyResponsiveGridColumnLayout();
        ApplyBackgroundIndexTimerState();
        _automaticIndexRecoveryTimer.Start();
        UpdateLicensePresentation();
        _activeSearchExistenceTimer.Start();

        try
        {
            StartupRegistrationService.Apply(_settings.StartWithWindowsMinimized);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Windows startup setting could not be applied: " + ex.Message;
        }

        var status = _licenseManager.CurrentStatus;
        if (status.Edition == LicenseEdition.Pro || status.NeedsOnlineValidation)
        {
            _ = ValidateLicenseInBackgroundAsync();
        }

        // The initial folder scan runs first; live monitoring and the remaining background work start after it.
        var path = _initialPath;
        // A blank or missing initial path skips the scan and goes straight to monitoring.
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
        {
            SetPathText(path);
            await ScanPathAsync(path);
        }

        if (!_skipStartupLiveMonitoring)
        {
            _fastNtfsIndex.Start(_settings.IndexedFolders);
        }

        // The background stages are not awaited, so the Loaded handler returns while they
        // continue.
        _ = RunStartupBackgroundWorkAsync();
    }

    /// <summary>
    /// Works through its stages in order: waiting for the index bootstrap, live monitoring, warming
    /// search accelerators, warming autocomplete, then a forced background refresh. Short fixed
    /// delays of 250, 100, 150 and 750 ms separate them, about 1.25 s in total before the refresh.
    /// _exitRequested is checked between stages, so closing stops the chain at the next check.
    /// </summary>
    private async Task RunStartupBackgroundWorkAsync()
    {
        await Task.Delay(250);
        if (_exitRequested)
        {
            return;
        }

        if (!_skipStartupLiveMonitoring)
        {
            // Waits at most 50 seconds. The default token means closing does not cut this wait
            // short; the flag check after it handles exit.
            await _fastNtfsIndex.WaitForBootstrapAsync(TimeSpan.FromSeconds(50), default);
            if (_exitRequested)
            {
                return;
            }

            await ConfigureLiveIndexMonitoringAsync();
        }

        if (_exitRequested)
        {
            return;
        }

        await Task.Delay(100);
        try
        {
            await _indexStore.WarmSearchAcceleratorsAsync(_settings.IndexedFolders, default);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Startup acceleration is opportunistic; stale or missing caches must never block launch.
        }
        if (_exitRequested)
        {
            return;
        }

        await Task.Delay(150);
        if (!_skipStartupAutocompleteWarm)
        {
            await WarmPathAutocompleteCacheAsync();
        }

        if (_exitRequested)
        {
            return;
        }

        if (!_skipStartupBackgroundRefresh && _settings.BackgroundIndexRefreshEnabled)
        {
            await Task.Delay(750);
            if (!_exitRequested)
            {
                await RunBackgroundIndexRefreshAsync(force: true);
            }
        }
    }

    /// <summary>
    /// Leaves all-indexed mode first. The dialog opens in the typed folder only if it exists.
    /// Cancelling the dialog leaves the current tree and scan state as they were.
    /// </summary>
    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        ExitAllIndexedSearchMode();
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder to analyze",
            Multiselect = false
        };

        if (Directory.Exists(PathTextBox.Text))
        {
            dialog.InitialDirectory = PathTextBox.Text;
        }

        if (dialog.ShowDialog(this) == true)
        {
            SetPathText(dialog.FolderName);
            await ScanPathAsync(dialog.FolderName);
        }
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        await ScanFromTextBoxAsync();
    }

    private async void Rescan_Click(object sender, RoutedEventArgs e)
    {
        // The path of the loaded tree takes priority over the text box, so edits to the box do not
        // change what Rescan refreshes. Rescan always reads from disk.
        var path = _root?.FullPath ?? PathTextBox.Text;
        if (!string.IsNullOrWhiteSpace(path))
        {
            await ScanPathAsync(path, forceDisk: true);
        }
    }

    /// <summary>
    /// In all-indexed mode with a blank path, Scan moves focus to the search box instead of
    /// scanning.
    /// </summary>
    private async Task ScanFromTextBoxAsync()
    {
        if (_allIndexedMode && string.IsNullOrWhiteSpace(PathTextBox.Text))
        {
            SearchTextBox.Focus();
            return;
        }

        ExitAllIndexedSearchMode();
        // Surrounding spaces and double quotes are removed, so a pasted path wrapped in quotes
        // still resolves.
        var path = PathTextBox.Text.Trim().Trim('"');
        if (!Directory.Exists(path))
        {
            MessageBox.Show(this, "That folder does not exist.", "Folder Space Detective",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await ScanPathAsync(path);
    }

    /// <summary>
    /// Uses the stored snapshot, or else the result of a load task that has already succeeded. It
    /// never waits for a load still running. It returns null when neither exists or the folder is
    /// not in the snapshot.
    /// </summary>
    private IndexedFolderCacheEntry? TryGetWarmedIndexedFolder(string path)
    {
        var snapshot = _allIndexedSnapshot;
        if (snapshot is null && _allIndexedLoadTask is { IsCompletedSuccessfully: true } loadTask)
        {
            snapshot = loadTask.Result;
        }

        return snapshot?.TryGetFolder(path, out var cached) == true ? cached : null;
    }

    /// <summary>
    /// Builds the size estimate used for the progress bar. Counts and bytes come from the matching
    /// enabled configured index, then each is raised to the larger of that and the in-memory tree
    /// or warmed cache for the same path. For example, a configured count of 1,000 files and a
    /// loaded tree of 1,200 give a baseline of 1,200. The folder count uses the node's FolderCount
    /// plus one. The previous refresh duration comes only from the configured entry.
    /// </summary>
    private IndexedFolderSettings BuildScanProgressBaseline(string path)
    {
        var baseline = new IndexedFolderSettings { Path = path };
        try
        {
            var normalized = IndexStore.NormalizePath(path);
            var configured = _settings.IndexedFolders.FirstOrDefault(indexed =>
                indexed.Enabled && string.Equals(IndexStore.NormalizePath(indexed.Path), normalized, StringComparison.OrdinalIgnoreCase));
            if (configured is not null)
            {
                baseline.LastKnownFileCount = configured.LastKnownFileCount;
                baseline.LastKnownFolderCount = configured.LastKnownFolderCount;
                baseline.LastKnownBytes = configured.LastKnownBytes;
                baseline.LastRefreshDurationSeconds = configured.LastRefreshDurationSeconds;
            }

            if (_root is not null && string.Equals(IndexStore.NormalizePath(_root.FullPath), normalized, StringComparison.OrdinalIgnoreCase))
            {
                baseline.LastKnownFileCount = Math.Max(baseline.LastKnownFileCount, _root.FileCount);
                baseline.LastKnownFolderCount = Math.Max(baseline.LastKnownFolderCount, _root.FolderCount + 1);
                baseline.LastKnownBytes = Math.Max(baseline.LastKnownBytes, _root.SizeBytes);
            }
            else
            {
                var cached = TryGetWarmedIndexedFolder(path);
                if (cached is not null)
                {
                    baseline.LastKnownFileCount = Math.Max(baseline.LastKnownFileCount, cached.Node.FileCount);
                    baseline.LastKnownFolderCount = Math.Max(baseline.LastKnownFolderCount, cached.Node.FolderCount + 1);
                    baseline.LastKnownBytes = Math.Max(baseline.LastKnownBytes, cached.Node.SizeBytes);
                }
            }
        }
        catch
        {
            // Progress estimation is advisory only.
        }

        return baseline;
    }

    /// <summary>
    /// Excluded paths are refused before anything is cancelled or changed.
    /// </summary>
    private async Task ScanPathAsync(string path, bool forceDisk = false)
    {
        if (PathExclusionService.IsExcluded(path, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin))
        {
            MessageBox.Show(this, "That folder is currently excluded. Remove it from Tools > Excluded Folders before scanning it.", "Excluded folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ClosePathAutocomplete();

        // When the normalized path matches the loaded tree, ignoring case, the tree is shown again
        // without a scan. No running work is cancelled in that case.
        if (!forceDisk && _root is not null)
        {
            try
            {
                if (string.Equals(IndexStore.NormalizePath(_root.FullPath), IndexStore.NormalizePath(path), StringComparison.OrdinalIgnoreCase))
                {
                    _current = _root;
                    ApplyDefaultViewSelection();
                    ShowCurrentNode();
                    UpdateSummary();
                    StatusText.Text = $"Using current in-memory scan. {_root.FileCount:N0} files. Use Rescan for a fresh disk scan.";
                    return;
                }
            }
            catch
            {
                // Ignore malformed paths here. The scanner will validate/open the target below.
            }
        }

        // Cancels any background index refresh and the previous scan, then replaces the token
        // source. The previous scan's finally block then sees a different token and leaves the
        // buttons alone.
        _backgroundIndexCts?.Cancel();
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();
        // This scan keeps its own token, so a later scan that replaces _scanCts still cancels it.
        var scanToken = _scanCts.Token;

        SetScanning(true);
        _isForegroundScanning = true;
        StatusText.Text = forceDisk ? "Refreshing from disk…" : "Starting scan…";
        var progressBaseline = BuildScanProgressBaseline(path);
        var scanStopwatch = Stopwatch.StartNew();
        // Progress<T> runs this callback on the UI thread that created it. With no percentage
        // estimate, the bar turns indeterminate and the label shows "…".
        var progress = new Progress<ScanProgress>(p =>
        {
            var estimate = IndexRefreshProgressEstimator.Estimate(progressBaseline, p, scanStopwatch.Elapsed);
            ScanProgressBar.IsIndeterminate = estimate.Percent is null;
            if (estimate.Percent is double pct)
            {
                ScanProgressBar.Value = pct;
                ScanProgressPercentText.Text = $"~{pct:0}%";
            }
            else
            {
                ScanProgressPercentText.Text = "…";
            }

            var eta = estimate.EstimatedRemaining is TimeSpan remaining
                ? " • est. " + IndexRefreshProgressEstimator.FormatDuration(remaining) + " left"
                : string.Empty;
            var prefix = forceDisk ? "Rescanning" : "Scanning";
            StatusText.Text = $"{prefix}… {p.Files:N0} files • {p.Folders:N0} folders • {FileSizeFormatter.Format(p.Bytes)} • elapsed {IndexRefreshProgressEstimator.FormatDuration(estimate.Elapsed)}{eta}";
        });

        try
        {
            // With Pro features, a plain Scan opens a warmed or saved index when one is available.
            // Rescan bypasses saved indexes and always scans the disk.
            IndexedFolderCacheEntry? cachedIndexed = null;
            IndexLoadResult? indexed = null;
            bool refreshedConfiguredIndex = false;
            if (!forceDisk && _settings.UseSavedIndexes && _licenseManager.HasProFeatures)
            {
                cachedIndexed = TryGetWarmedIndexedFolder(path);
                if (cachedIndexed is null)
                {
                    indexed = await _indexStore.TryLoadBestAsync(path, _settings.IndexedFolders, scanToken);
                }
            }

            ScanNode root;
            if (cachedIndexed is not null)
            {
                root = cachedIndexed.Node;
                StatusText.Text = "Opening warmed index…";
            }
            else if (indexed is not null)
            {
                root = indexed.Root;
                // Current exclusion settings are applied to the loaded saved tree, so excluded
                // folders are left out of what is shown.
                PathExclusionService.ApplyToTree(root, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin);
                StatusText.Text = "Loading saved index…";
            }
            else
            {
                var diskScanStarted = DateTime.UtcNow;
                // A disk scan of a folder that is exactly an enabled configured index captures a
                // journal checkpoint first. That lets SaveIndexIfConfiguredAsync replay changes
                // made during the scan. Any other folder gets no checkpoint.
                IndexedFolderSettings? configuredForHandoff = null;
                try
                {
                    var normalizedDiskPath = IndexStore.NormalizePath(path);
                    configuredForHandoff = _settings.IndexedFolders.FirstOrDefault(indexed =>
                        indexed.Enabled && string.Equals(IndexStore.NormalizePath(indexed.Path), normalizedDiskPath, StringComparison.OrdinalIgnoreCase));
                }
                catch
                {
                    configuredForHandoff = null;
                }

                var preScanCheckpoint = configuredForHandoff is null
                    ? null
                    : await _refreshHandoff.CaptureBeforeScanAsync(configuredForHandoff.Path, scanToken);
                root = await _scanner.ScanAsync(path, progress, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin, scanToken);
                // The elapsed time is measured from before the checkpoint capture, so it includes
                // that capture as well as the scan.
                refreshedConfiguredIndex = await SaveIndexIfConfiguredAsync(root, scanToken, DateTime.UtcNow - diskScanStarted, preScanCheckpoint);
            }

            _root = root;
            _current = root;
            SetPathText(root.FullPath);
            if (cachedIndexed is null)
            {
                // Rules are applied to saved-index and disk-scan trees, but not to a warmed cached
                // node.
                RuleMatcher.Apply(root, _rules);
            }
            ApplyDefaultViewSelection();
            ShowCurrentNode();
            UpdateSummary();
            if (cachedIndexed is not null)
            {
                StatusText.Text = $"Opened warmed index ({cachedIndexed.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm}). {root.FileCount:N0} files. Use Rescan for a fresh disk scan.";
            }
            else if (indexed is not null)
            {
                StatusText.Text = $"Loaded saved index ({indexed.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm}). {root.FileCount:N0} files. Use Rescan for a fresh disk scan.";
            }
            else if (forceDisk)
            {
                // False means the rescanned folder is not itself an enabled configured index, so
                // no saved index was written.
                StatusText.Text = refreshedConfiguredIndex
                    ? $"Rescan complete and saved index refreshed. {root.FileCount:N0} files in {root.FolderCount:N0} folders."
                    : $"Rescan complete. {root.FileCount:N0} files in {root.FolderCount:N0} folders. Existing configured parent indexes were left unchanged.";
            }
            else
            {
                StatusText.Text = $"Scan complete. {root.FileCount:N0} files in {root.FolderCount:N0} folders.";
            }
        }
        catch (OperationCanceledException)
        {
            // On cancel or failure, _root and _current keep the previous tree.
            StatusText.Text = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Scan failed.";
            MessageBox.Show(this, ex.Message, "Scan failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success, cancel and failure, so the Scan and Cancel buttons are always
            // restored, unless a newer scan has taken them over.
            if (_scanCts?.Token == scanToken)
            {
                _isForegroundScanning = false;
                SetScanning(false);
            }
        }
    }

    /// <summary>
    /// Saves an index only when the scanned root's normalized path equals an enabled configured
    /// folder, ignoring case. Otherwise it returns false and writes nothing. The steps run in
    /// order: replay journal changes onto the tree, save it, update and persist the folder's
    /// settings, reset the live overlay, invalidate the all-indexed cache, and reconfigure
    /// monitoring.
    /// </summary>
    private async Task<bool> SaveIndexIfConfiguredAsync(ScanNode root, CancellationToken cancellationToken, TimeSpan scanElapsed, IndexRefreshJournalCheckpoint? preScanCheckpoint)
    {
        IndexedFolderSettings? configured;
        try
        {
            var normalized = IndexStore.NormalizePath(root.FullPath);
            configured = _settings.IndexedFolders.FirstOrDefault(x => x.Enabled && string.Equals(IndexStore.NormalizePath(x.Path), normalized, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }

        if (configured is null)
        {
            return false;
        }

        // Without a pre-scan checkpoint, a placeholder carrying a reason message is passed, so the
        // replay still runs.
        var checkpoint = preScanCheckpoint ?? new IndexRefreshJournalCheckpoint(false, 0, 0, "No pre-scan journal checkpoint was available.");
        var handoff = await _refreshHandoff.ReplayAfterScanAsync(root, checkpoint, _rules, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin, cancellationToken);

        await _indexStore.SaveAsync(root, cancellationToken);
        configured.LastRefreshUtc = DateTime.UtcNow;
        IndexRefreshProgressEstimator.RecordCompleted(configured, root, scanElapsed);
        IndexRefreshHandoffService.ApplyCheckpoint(configured, handoff);
        _settingsStore.Save(_settings);
        ResetLiveSearchOverlay();
        InvalidateAllIndexedSearchCache();
        await ConfigureLiveIndexMonitoringAsync();
        return true;
    }


    /// <summary>
    /// Starting a scan resets the bar to indeterminate at zero with "…". Ending one hides the bar
    /// and clears the label.
    /// </summary>
    private void SetScanning(bool scanning)
    {
        ScanButton.IsEnabled = !scanning;
        CancelButton.IsEnabled = scanning;
        ScanProgressBar.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        ScanProgressPercentText.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        if (scanning)
        {
            ScanProgressBar.IsIndeterminate = true;
            ScanProgressBar.Value = 0;
            ScanProgressPercentText.Text = "…";
        }
        else
        {
            ScanProgressPercentText.Text = string.Empty;
        }
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e)
    {
        // Cancels only the newest scan. ScanPathAsync catches the resulting
        // OperationCanceledException and reports "Scan cancelled."
        _scanCts?.Cancel();
    }

    /// <summary>
    /// With no current node, this cancels pending search filtering and clears the grid, views and
    /// counts. Otherwise the view combo picks the source: index 1 lists all descendants except the
    /// current node itself, and any other index lists direct children. Items are sorted largest
    /// first.
    /// </summary>
    private void ShowCurrentNode()
    {
        if (_allIndexedMode)
        {
            ExitAllIndexedSearchMode();
        }

        if (_current is null)
        {
            _searchFilterCts?.Cancel();
            _searchDebounceTimer.Stop();
            _viewItems = [];
            ItemsGrid.ItemsSource = null;
            _view = null;
            _baseView = null;
            _largestVisibleBytes = 0;
            UpdateMatchCount();
            UpdateSelectionCount();
            return;
        }

        SetPathText(_current.FullPath);
        UpButton.IsEnabled = CanGoUpFromCurrent();

        IEnumerable<ScanNode> sourceItems;
        if (ViewCombo.SelectedIndex == 1)
        {
            var descendants = _current.DescendantsAndSelf().Where(n => !ReferenceEquals(n, _current));
            // In the descendants view the type filter is applied here as well as in FilterNode.
            // That shrinks the list before the view is built.
            sourceItems = TypeFilterCombo.SelectedIndex switch
            {
                1 => descendants.Where(n => n.IsDirectory),
                2 => descendants.Where(n => !n.IsDirectory),
                _ => descendants
            };
        }
        else
        {
            sourceItems = _current.Children;
        }

        var sortedItems = sourceItems.OrderByDescending(n => n.SizeBytes).ToList();
        // Pending search filtering is cancelled before the item list is replaced, so it cannot act
        // on the old list.
        _searchFilterCts?.Cancel();
        _searchDebounceTimer.Stop();
        _viewItems = sortedItems;
        _baseView = CreateFilteredView(sortedItems);
        SetActiveView(_baseView);

        if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
        {
            ScheduleSearchFilter(immediate: true, true);
        }
    }

    /// <summary>
    /// The grid's filter test. Anything that is not a ScanNode is rejected.
    /// </summary>
    private bool FilterNode(object item)
    {
        if (item is not ScanNode node)
        {
            return false;
        }

        // A positive minimum is in MiB. For example, 5 gives 5 × 1024 × 1024 = 5,242,880 bytes,
        // and smaller nodes are hidden. A value that does not parse turns this check off.
        if (double.TryParse(MinMbTextBox.Text, out var minMb) && minMb > 0 && node.SizeBytes < minMb * 1024 * 1024)
        {
            return false;
        }

        // Type index 1 keeps folders only, index 2 keeps files only, and index 0 keeps both.
        if (TypeFilterCombo.SelectedIndex == 1 && !node.IsDirectory)
        {
            return false;
        }

        if (TypeFilterCombo.SelectedIndex == 2 && node.IsDirectory)
        {
            return false;
        }

        if (RuleOnlyCheckBox.IsChecked == true && !node.IsRuleMatch)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Ignored until the window has loaded.
    /// </summary>
    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        if (sender == SearchTextBox)
        {
            // Changes made while _suppressSearchTextChanged is set are ignored entirely.
            if (_suppressSearchTextChanged)
            {
                return;
            }

            _lastSearchTextChangedUtc = DateTime.UtcNow;
            _liveSearchRefreshTimer.Stop();
            // Typing with no folder loaded switches to searching all indexed locations. The mode
            // switch is started without being awaited.
            if (_current is null && !_allIndexedMode && !string.IsNullOrWhiteSpace(SearchTextBox.Text))
            {
                EnterAllIndexedSearchModeAsync();
                ScheduleSearchFilter(immediate: true, true);
                return;
            }

            // Passes immediate only when the box is blank, so clearing the search applies at once.
            // Typed text goes through the scheduler without immediate.
            ScheduleSearchFilter(immediate: string.IsNullOrWhiteSpace(SearchTextBox.Text), true);
            return;
        }

        // Without Pro features, the rule-only box is unchecked again and a Pro prompt is shown
        // instead of filtering.
        if (sender == RuleOnlyCheckBox && RuleOnlyCheckBox.IsChecked == true && !_licenseManager.HasProFeatures)
        {
            RuleOnlyCheckBox.IsChecked = false;
            EnsureProFeature("Rule Matches Only");
            return;
        }

        RefreshFilterView();
    }
}
