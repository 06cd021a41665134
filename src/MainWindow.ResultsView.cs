/*
 * Drives the results grid: it debounces and schedules indexed searches, narrows the rows already
 * shown while a query runs, and keeps the grid, selection, sort and counters consistent whenever
 * the bound view is replaced. ScheduleSearchFilter is the entry point for query changes: it
 * cancels pending work, may narrow the visible rows at once, then starts the debounce timer or
 * calls RefreshSearchMatchesAsync directly. Index changes come in through QueueLiveSearchRefresh,
 * which waits until no query is running or pending and typing has paused, using the live refresh
 * timer to retry. A periodic existence check removes vanished paths from the search catalogues and
 * then queues such a refresh. Every view swap goes through SetActiveView, which reapplies the
 * remembered sort and restores selection by path.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public partial class MainWindow : Window
{
    private void ScheduleSearchFilter(bool immediate = false, bool showSearchingStatus = true)
    {
        // Stopping the timer and cancelling the running filter first means only the newest query
        // text can still produce results.
        _searchDebounceTimer.Stop();
        _searchFilterCts?.Cancel();

        string query = SearchTextBox.Text;
        // Saved candidates stay valid only while the new query equals the saved one
        // (case-insensitive) or adds filtering to it; any other edit makes them unusable, so they
        // are dropped.
        if (_completeQuickSearchQuery is not null
            && !string.Equals(_completeQuickSearchQuery, query, StringComparison.OrdinalIgnoreCase)
            && !QuickSearchPresentation.IsAdditionalFilter(_completeQuickSearchQuery, query))
        {
            _completeQuickSearchQuery = null;
            _completeQuickSearchCandidates = null;
        }

        // These flags choose the debounce interval and whether the "Searching…" status is shown;
        // all are false outside all-indexed mode.
        bool usesFastNameOnlyPath = _allIndexedMode && SearchQueryMatcher.IsNameOnlyQuery(query);
        bool usesFastNameAndExtensionPath = _allIndexedMode && SearchQueryMatcher.IsFastNameAndExtensionQuery(query);
        bool usesFastNameCandidatePath = _allIndexedMode && SearchQueryMatcher.IsFastNameCandidateQuery(query);
        bool usesFastExactPrefixPath = _allIndexedMode && SearchQueryMatcher.GetFastPathPrefixes(query) is not null;

        // Keep the last complete result visible instead of blanking the grid.
        // "vi" narrows to "vid"; backspacing back to "vi" reuses its saved set.
        if (_allIndexedMode
            && _allIndexedSnapshot is null
            && !HasSecondaryFilters()
            && _completeQuickSearchCandidates is not null
            && QuickSearchPresentation.IsAdditionalFilter(_completeQuickSearchQuery, query)
            && !SearchQueryMatcher.IsIncompleteShorthandExtension(query))
        {
            // Narrowing the saved full candidate set, rather than the visible rows, lets a shorter
            // query widen the grid again without waiting for the engine.
            IReadOnlyList<ScanNode> narrowedRows = QuickSearchPresentation.NarrowPathRows(
                _completeQuickSearchCandidates,
                query);

            // The view is rebuilt only when the rows actually differ, so an unchanged grid keeps
            // its scroll position and selection.
            if (_view is null
                || !QuickSearchPresentation.AreSameRows(_view.Cast<object>().OfType<ScanNode>(), narrowedRows))
            {
                SetActiveView(
                    CreateFilteredView(narrowedRows.ToList()),
                    knownCount: narrowedRows.Count,
                    knownLargestBytes: narrowedRows.Count == 0 ? 0 : narrowedRows.Max(x => x.SizeBytes));
            }
            else
            {
                UpdateMatchCount(narrowedRows.Count);
            }

            StatusText.Text = "Filtered current matches — verifying index…";
        }

        // Second pass on whatever is visible now, possibly the rows just set above, so the grid
        // shrinks at once to rows that still match.
        if (_allIndexedMode
            && _allIndexedSnapshot is null
            && _view is not null
            && !HasSecondaryFilters()
            && !string.IsNullOrWhiteSpace(query))
        {
            var visible = _view.Cast<object>().OfType<ScanNode>().ToArray();
            if (visible.Length > 0)
            {
                var narrowed = QuickSearchPresentation.NarrowPathRows(visible, query);
                // For an incomplete shorthand extension, an empty narrowing would blank the grid
                // although the engine may still find matches, so the old rows stay and only the
                // counter changes.
                if (SearchQueryMatcher.IsIncompleteShorthandExtension(query)
                    && narrowed.Count == 0)
                {
                    MatchCountText.Text = "Searching…";
                }
                else if (!QuickSearchPresentation.AreSameRows(visible, narrowed))
                {
                    SetActiveView(
                        CreateFilteredView(narrowed.ToList()),
                        knownCount: narrowed.Count,
                        knownLargestBytes: narrowed.Count == 0 ? 0 : narrowed.Max(x => x.SizeBytes));
                }
            }
        }

        // The name-only and name-plus-extension fast paths return quickly, so they skip the
        // searching status to avoid flicker.
        if (showSearchingStatus
            && !usesFastNameOnlyPath
            && !usesFastNameAndExtensionPath
            && _allIndexedMode
            && !string.IsNullOrWhiteSpace(query))
        {
            MatchCountText.Text = "Searching…";
            StatusText.Text = "Searching indexed locations…";
        }

        if (immediate)
        {
            // The task is discarded; the method returns right away and the debounce timer stays
            // stopped.
            _ = RefreshSearchMatchesAsync();
            return;
        }

        // Example: with an incomplete shorthand extension on the name-plus-extension fast path the
        // wait is 650 ms; any other fast path waits 95 ms; a query that needs a path waits 300 ms
        // with another constraint and 550 ms without; everything else waits 140 ms.
        _searchDebounceTimer.Interval = usesFastNameAndExtensionPath && SearchQueryMatcher.IsIncompleteShorthandExtension(query)
            // Holding one letter down or pasting a whole word must not
            // flood the sidecar with searches.
            ? TimeSpan.FromMilliseconds(650)
            : usesFastNameOnlyPath || usesFastExactPrefixPath || usesFastNameAndExtensionPath || usesFastNameCandidatePath
            ? TimeSpan.FromMilliseconds(95)
            : SearchQueryMatcher.RequiresPath(query)
                ? SearchQueryMatcher.HasNonPathConstraint(query)
                    ? TimeSpan.FromMilliseconds(300)
                    : TimeSpan.FromMilliseconds(550)
                : TimeSpan.FromMilliseconds(140);
        _searchDebounceTimer.Start();
    }

    /// <summary>
    /// Called when indexed content changes; it reruns the current query once things are quiet
    /// rather than on every change.
    /// </summary>
    private void QueueLiveSearchRefresh()
    {
        if (_exitRequested || !_allIndexedMode || string.IsNullOrWhiteSpace(SearchTextBox.Text))
        {
            return;
        }

        // The pending flag is set before any early return, so it still records the request when a
        // search is already running.
        _searchRefreshPendingAfterLiveChange = true;
        // The index has changed, so candidates saved from an earlier complete result may be stale
        // and cannot be used for instant narrowing.
        _completeQuickSearchQuery = null;
        _completeQuickSearchCandidates = null;

        // A query is already running. When it finishes, run exactly one more
        // refresh after the burst settles instead of hammering the engine per file.
        if (_searchFilterCts is not null)
        {
            return;
        }

        // The typing guard keeps a live refresh from replacing rows while the user is still
        // editing the query.
        bool typingCooldownOpen =
            DateTime.UtcNow - _lastSearchTextChangedUtc < LiveSearchTypingGuard;

        // Keep the grid exactly as it is while the query timer is running or
        // the user may still be typing.
        if (_searchDebounceTimer.IsEnabled || typingCooldownOpen)
        {
            // The live timer is started only if it is not already running, so repeated changes do
            // not restart its wait.
            if (!_liveSearchRefreshTimer.IsEnabled)
            {
                _liveSearchRefreshTimer.Start();
            }
            return;
        }

        _liveSearchRefreshTimer.Stop();
        _searchRefreshPendingAfterLiveChange = false;
        // showSearchingStatus is false so a background refresh does not put "Searching…" over a
        // grid the user is reading.
        ScheduleSearchFilter(immediate: true, showSearchingStatus: false);
    }

    private void LiveSearchRefreshTimer_Tick(object? sender, EventArgs e)
    {
        // The timer works as a one-shot; it is restarted below only while the refresh still has to
        // wait.
        _liveSearchRefreshTimer.Stop();

        // Leaving all-indexed mode or clearing the query drops the pending refresh instead of
        // retrying it.
        if (_exitRequested
            || !_allIndexedMode
            || string.IsNullOrWhiteSpace(SearchTextBox.Text))
        {
            _searchRefreshPendingAfterLiveChange = false;
            return;
        }

        var sinceTyping = DateTime.UtcNow - _lastSearchTextChangedUtc;
        bool activeSearch = _searchFilterCts is not null;
        bool queryPending = _searchDebounceTimer.IsEnabled;
        // A positive remainder means the typing guard has not yet expired since the last
        // keystroke.
        var remainingTypingCooldown = LiveSearchTypingGuard - sinceTyping;

        // Any running search, pending debounce or open typing guard postpones the refresh by
        // another timer interval, so the tick keeps polling until all three are clear.
        if (activeSearch || queryPending || remainingTypingCooldown > TimeSpan.Zero)
        {
            if (!_liveSearchRefreshTimer.IsEnabled)
            {
                _liveSearchRefreshTimer.Start();
            }
            return;
        }

        _searchRefreshPendingAfterLiveChange = false;
        ScheduleSearchFilter(immediate: true, showSearchingStatus: false);
    }

    private async void ActiveSearchExistenceTimer_Tick(object? sender, EventArgs e)
    {
        // Checks run only while the window is active, so a window in the background does not touch
        // the file system on every tick.
        if (!IsActive)
        {
            return;
        }

        await VerifyActiveQuickSearchRowsExistAsync(forceFullScan: false);
    }

    /// <summary>
    /// Confirms that the listed result paths still exist on disk and removes missing ones from the
    /// search catalogues of the enabled roots that contain them.
    /// </summary>
    private async Task VerifyActiveQuickSearchRowsExistAsync(bool forceFullScan)
    {
        // The running flag stops overlapping checks, and no check runs while a search is in
        // flight, since its result would replace the rows being checked.
        if (_activeSearchExistenceCheckRunning
            || _exitRequested
            || !_allIndexedMode
            || _searchFilterCts is not null
            || string.IsNullOrWhiteSpace(SearchTextBox.Text)
            || _view is null
            || ItemsGrid.Items.Count == 0)
        {
            return;
        }

        // Only verify the manageable results the user is actively looking at.
        if (!forceFullScan && ItemsGrid.Items.Count > PeriodicSearchExistenceCheckLimit)
        {
            return;
        }

        // The view enumerates in its current sort and filter order, so the rows checked are the
        // ones shown first.
        List<ScanNode> visibleResults = _view.Cast<object>()
            .OfType<ScanNode>()
            .Take(forceFullScan ? MaxInteractiveSearchResults : PeriodicSearchExistenceCheckLimit)
            .ToList();

        if (visibleResults.Count == 0)
        {
            return;
        }

        _activeSearchExistenceCheckRunning = true;
        try
        {
            // The existence checks run on the thread pool so disk access does not block the UI
            // thread; the set drops duplicate paths that differ only in case.
            List<string> missingPaths = await Task.Run(() =>
            {
                var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ScanNode node in visibleResults)
                {
                    if (!QuickSearchExistenceVerifier.PathStillExists(node.FullPath))
                    {
                        missing.Add(node.FullPath);
                    }
                }
                return missing.ToList();
            });

            // Nothing is written to the catalogues when every path still exists or the window is
            // closing.
            if (missingPaths.Count == 0 || _exitRequested)
            {
                return;
            }

            var enabledRoots = _settings.IndexedFolders
                .Where(x => x.Enabled)
                .Select(x => x.Path)
                .ToList();

            var missingPathsByRoot = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string missingPath in missingPaths)
            {
                // A missing path is added under every enabled root that contains it, so with
                // nested roots each catalogue drops it; a root whose path comparison throws is
                // treated as not containing it.
                foreach (string enabledRoot in enabledRoots)
                {
                    bool covered;
                    try
                    {
                        covered = IndexStore.IsSameOrParent(enabledRoot, missingPath);
                    }
                    catch
                    {
                        covered = false;
                    }

                    if (covered)
                    {
                        if (!missingPathsByRoot.TryGetValue(enabledRoot, out List<string>? rootMissingPaths))
                        {
                            rootMissingPaths = new List<string>();
                            missingPathsByRoot[enabledRoot] = rootMissingPaths;
                        }
                        rootMissingPaths.Add(missingPath);
                    }
                }
            }

            foreach (KeyValuePair<string, List<string>> group in missingPathsByRoot)
            {
                // Each delta adds no rows and removes only that root's missing paths; compaction
                // is then scheduled for the same root.
                _indexStore.ApplySearchCatalogDelta(
                    group.Key,
                    Array.Empty<ScanNode>(),
                    group.Value);
                _indexStore.ScheduleSearchCatalogCompactionIfNeeded(group.Key);
            }

            // The rows shown still include the removed paths, so the query is rerun through the
            // live refresh path.
            QueueLiveSearchRefresh();
        }
        finally
        {
            // Reset in finally so a failed check cannot block every later check.
            _activeSearchExistenceCheckRunning = false;
        }
    }

    private async void SearchDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each debounce fire once per scheduled query.
        _searchDebounceTimer.Stop();
        await RefreshSearchMatchesAsync();
    }

    /// <summary>
    /// Runs the query against every enabled indexed root at once and merges their rows. It returns
    /// null when no root produced a row list, which includes the case of no enabled roots.
    /// </summary>
    private async Task<IReadOnlyList<ScanNode>?> TrySearchAllIndexedSidecarsAsync(
        string query,
        CancellationToken cancellationToken,
        int maxResults = MaxInteractiveSearchResults,
        Action<IReadOnlyList<ScanNode>>? onEarlyPathResults = null,
        Action<bool>? onCompleteness = null)
    {
        // Rows are keyed by case-insensitive full path, so a file returned by overlapping roots
        // appears once; the root processed later replaces the earlier entry.
        var byPath = new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase);
        SearchQueryMatcher.SearchPickSelection? pickSelection = SearchQueryMatcher.GetPickSelection(query);
        bool perNameGrouping = pickSelection is not null
            && SearchQueryMatcher.UsesPerNameGrouping(query);
        Func<ScanNode, string?> matchRule = RuleMatcher.Compile(_rules.ToList());
        var exclusions = PathExclusionService.NormalizeExcludedFolders(_settings.ExcludedFolders);
        bool excludeRecycleBin = _settings.ExcludeWindowsRecycleBin;
        // No filter delegate is built when nothing is excluded, so candidates are not tested per
        // row. The recycle bin test is separate from the folder exclusions and only used when that
        // setting is on.
        Func<ScanNode, bool>? candidateFilter = exclusions.Count == 0 && !excludeRecycleBin
            ? null
            : node => !PathExclusionService.IsExcluded(node.FullPath, exclusions, excludeWindowsRecycleBin: false)
                      && (!excludeRecycleBin || !PathExclusionService.IsInWindowsRecycleBin(node.FullPath));

        var enabledFolders = _settings.IndexedFolders
            .Where(x => x.Enabled)
            .ToList();

        // Do not query roots one at a time. A slow drive must not delay fast
        // roots. Query at most two roots at once; fan-in remains complete at the end.
        using var rootSearchGate = new SemaphoreSlim(2, 2);
        // Each root runs through AllIndexedSidecarSearch.SearchRootAsync: its saved catalogue and,
        // where ready, the fast NTFS catalogue, merged by QuickSearchResultMerge; early fast rows
        // go to onEarlyPathResults.
        var rootSearch = new AllIndexedSidecarSearch
        {
            window = this, query = query, pickSelection = pickSelection, onEarlyPathResults = onEarlyPathResults,
            maxResults = maxResults, candidateFilter = candidateFilter, cancellationToken = cancellationToken,
            rootSearchGate = rootSearchGate
        };
        // Select is deferred; the root searches start when Task.WhenAll enumerates it.
        var tasks = enabledFolders.Select(rootSearch.SearchRootAsync);

        var roots = await Task.WhenAll(tasks);
        // Cancellation is checked before completeness is reported, so a superseded query reports
        // nothing.
        cancellationToken.ThrowIfCancellationRequested();
        // Completeness is true only if there is at least one root and every root says it finished;
        // zero roots report false.
        onCompleteness?.Invoke(
            roots.Length > 0 && roots.All(x => x.complete));
        if (roots.All(root => root.rows is null))
        {
            return null;
        }

        // Merging in folder order keeps the result independent of which root finished first.
        foreach (var (_, rootResults, _) in roots.OrderBy(x => x.folderIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (rootResults is null)
            {
                continue;
            }

            foreach (ScanNode node in rootResults)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The rule match reason is written onto the returned node objects, so rows shown
                // in the grid carry it.
                node.RuleMatchReason = matchRule(node);
                byPath[node.FullPath] = node;

                // Without a pick selection the merge stops at maxResults. With one, every row is
                // kept so the picker can choose across the full set.
                if (pickSelection is null && byPath.Count >= maxResults)
                {
                    break;
                }
            }

            if (pickSelection is null && byPath.Count >= maxResults)
            {
                break;
            }
        }

        if (pickSelection is not null)
        {
            return perNameGrouping
                ? SearchResultPicker.ApplyPerNameSelection(byPath.Values, pickSelection)
                // One final merged, path-ordered choice across all index roots.
                : SearchResultPicker.ApplyFinalSelection(byPath.Values, pickSelection);
        }

        // Dictionary order follows insertion here, so rows keep root order and each root's own
        // order.
        return byPath.Values.ToList();
    }

    private ICollectionView CreateFilteredView(IList<ScanNode> items)
    {
        // For a List this default view is a ListCollectionView, which ApplyRememberedGridSort
        // sorts through a custom comparer.
        ICollectionView view = CollectionViewSource.GetDefaultView(items);
        // With no secondary filters the filter is left null, so the view does no per-row filter
        // calls.
        view.Filter = HasSecondaryFilters() ? FilterNode : null;
        return view;
    }

    private void SetActiveView(
        ICollectionView view,
        int? knownCount = null,
        long? knownLargestBytes = null)
    {
        // Selection and focus are captured before ItemsSource changes, because rebinding the grid
        // clears them.
        HashSet<string> selectedPaths = CaptureSelectedGridPaths();
        bool hadGridKeyboardFocus = ItemsGrid.IsKeyboardFocusWithin;

        // A largest size passed by the caller avoids another full pass over the rows; otherwise it
        // is recomputed after binding.
        if (knownLargestBytes.HasValue)
        {
            _largestVisibleBytes = knownLargestBytes.Value;
        }

        _view = view;
        // Sorting before binding means the grid never shows the new rows unsorted.
        ApplyRememberedGridSort(_view);
        ItemsGrid.ItemsSource = _view;

        SyncGridSortIndicators();
        RestoreGridSelectionByPath(selectedPaths);

        if (!knownLargestBytes.HasValue)
        {
            UpdateVisibleSizeReference();
        }

        UpdateMatchCount(knownCount);
        UpdateSelectionCount();
        RestoreGridKeyboardFocusAfterViewReplacement(hadGridKeyboardFocus);
    }

    private HashSet<string> CaptureSelectedGridPaths()
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object selectedItem in ItemsGrid.SelectedItems)
        {
            if (selectedItem is ScanNode node && !string.IsNullOrWhiteSpace(node.FullPath))
            {
                selected.Add(node.FullPath);
            }
        }
        return selected;
    }

    /// <summary>
    /// Selection is matched by case-insensitive full path because a new view holds different node
    /// objects.
    /// </summary>
    private void RestoreGridSelectionByPath(IReadOnlySet<string> selectedPaths)
    {
        if (selectedPaths.Count == 0 || _view is null)
        {
            return;
        }

        List<ScanNode> rowsToSelect = _view.Cast<object>()
            .OfType<ScanNode>()
            .Where(node => selectedPaths.Contains(node.FullPath))
            .ToList();
        // If none of the old rows survive, the current selection is left alone instead of being
        // cleared.
        if (rowsToSelect.Count == 0)
        {
            return;
        }

        ItemsGrid.SelectedItems.Clear();
        foreach (ScanNode row in rowsToSelect)
        {
            ItemsGrid.SelectedItems.Add(row);
        }

    }

    private void RestoreGridKeyboardFocusAfterViewReplacement(bool shouldRestore)
    {
        if (!shouldRestore)
        {
            return;
        }

        // Restore only after the DataGrid has had one layout pass.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // The state is checked again when the callback runs, since the window may have closed,
            // lost activation or focus may already be back.
            if (_exitRequested || !IsActive || !IsVisible || ItemsGrid.Items.Count == 0 || ItemsGrid.IsKeyboardFocusWithin)
            {
                return;
            }

            Keyboard.Focus(ItemsGrid);
            if (ItemsGrid.SelectedItem is not null)
            {
                ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem);
            }
        });
    }

    /// <summary>
    /// Replaces the DataGrid's built-in sort so the choice is remembered and applied to every later
    /// view.
    /// </summary>
    private void ItemsGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        string? memberPath = e.Column.SortMemberPath;
        if (string.IsNullOrWhiteSpace(memberPath))
        {
            return;
        }

        // Marking the event handled stops the DataGrid from applying its own sort on top of this
        // one.
        e.Handled = true;
        // Clicking the sorted column while it is ascending flips it to descending; any other
        // click, including a descending column, sorts ascending.
        ListSortDirection direction = string.Equals(_gridSortMemberPath, memberPath, StringComparison.Ordinal)
            && _gridSortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

        _gridSortMemberPath = memberPath;
        _gridSortDirection = direction;
        ApplyRememberedGridSort(_view);
        SyncGridSortIndicators();
    }

    private void ApplyRememberedGridSort(ICollectionView? view)
    {
        if (view is null || string.IsNullOrWhiteSpace(_gridSortMemberPath) || _gridSortDirection is null)
        {
            return;
        }

        if (view is ListCollectionView listCollectionView)
        {
            // Index and search results can contain hundreds of thousands of rows.
            // A ListCollectionView sorts the underlying list once with this
            // comparer, rather than virtualising the whole collection through the
            // base CollectionView.Refresh path before selecting a large grid.
            listCollectionView.CustomSort = new ScanNodeSortComparer(
                _gridSortMemberPath,
                _gridSortDirection.Value);
            return;
        }

        if (!view.CanSort)
        {
            return;
        }

        // DeferRefresh makes the clear and add cause one refresh instead of two.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(_gridSortMemberPath, _gridSortDirection.Value));
        }
    }

    private void SyncGridSortIndicators()
    {
        foreach (DataGridColumn column in ItemsGrid.Columns)
        {
            // Only the column whose sort path matches the remembered one shows a glyph; all others
            // are cleared.
            column.SortDirection = !string.IsNullOrWhiteSpace(_gridSortMemberPath)
                && string.Equals(column.SortMemberPath, _gridSortMemberPath, StringComparison.Ordinal)
                    ? _gridSortDirection
                    : null;
        }
    }

    /// <summary>
    /// Used after a secondary filter changes: it reapplies the filter and then recomputes the size
    /// reference and both counters from the filtered rows.
    /// </summary>
    private void RefreshFilterView()
    {
        if (_view is null)
        {
            return;
        }

        _view.Filter = HasSecondaryFilters() ? FilterNode : null;
        _view.Refresh();
        UpdateVisibleSizeReference();
        UpdateMatchCount();
        UpdateSelectionCount();
    }

    private void UpdateMatchCount(int? knownCount = null)
    {
        // Without a known count the view is enumerated, which counts only rows that pass its
        // filter.
        int count = knownCount ?? (_view is null ? 0 : _view.Cast<object>().Count());
        MatchCountText.Text = $"Showing {count:N0} matching item(s).";
    }



    private void UpdateSelectionCount()
    {
        int count = ItemsGrid.SelectedItems.Count;
        // Example: 1 gives "Selected: 1 item" and 1234 gives "Selected: 1,234 items" under a
        // culture that groups with commas.
        SelectionCountText.Text = $"Selected: {count:N0} item{(count == 1 ? string.Empty : "s")}";
    }

    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectionCount();
    }

    private void UpdateVisibleSizeReference()
    {
        // The largest size is 0 when there is no view or no rows. Items.Refresh afterwards lets
        // rows that depend on this value re-render.
        _largestVisibleBytes = _view?.Cast<object>().OfType<ScanNode>().Select(n => n.SizeBytes).DefaultIfEmpty(0).Max() ?? 0;
        ItemsGrid.Items.Refresh();
    }

    private void TypeFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire while the window is still loading; they are ignored until it
        // is loaded.
        if (!IsLoaded)
        {
            return;
        }

        if (_allIndexedMode)
        {
            // Search mode has no current node/children source. Let filters
            // operate on the returned search set only.
            RefreshFilterView();
            return;
        }

        // Index 1 of ViewCombo selects the all-descendants listing; any other index gives the
        // current-folder listing.
        bool showAll = ViewCombo.SelectedIndex == 1;
        ConfigureViewOptions(showAll);
        ShowCurrentNode();
    }

    private bool UseRecursiveDefaultView => _settings.DefaultFolderView == DefaultFolderView.AllDescendants;

    private void UpdateDefaultViewMenuChecks()
    {
        DefaultViewCurrentMenuItem.IsChecked = !UseRecursiveDefaultView;
        DefaultViewRecursiveMenuItem.IsChecked = UseRecursiveDefaultView;
    }

    private void SetDefaultFolderView(DefaultFolderView defaultView)
    {
        // The settings are saved only when the value actually changes.
        if (_settings.DefaultFolderView != defaultView)
        {
            _settings.DefaultFolderView = defaultView;
            _settingsStore.Save(_settings);
        }

        UpdateDefaultViewMenuChecks();

        // The menu checks are already updated above, so the new choice shows even though the
        // search results stay as they are.
        if (_allIndexedMode)
        {
            // Search mode has no Current Folder/All Descendants browsing source.
            // Keep the saved preference for normal browsing, but do not replace
            // the active all-indexed search result set.
            return;
        }

        ConfigureViewOptions(UseRecursiveDefaultView);

        // Without a current node there is nothing to redisplay; only the view options change.
        if (_current is not null)
        {
            ShowCurrentNode();
        }

        StatusText.Text = UseRecursiveDefaultView
            ? "Default View set to all files and folders below here."
            : "Default View set to current folder.";
    }

    private void DefaultViewCurrent_Click(object sender, RoutedEventArgs e)
    {
        SetDefaultFolderView(DefaultFolderView.CurrentFolder);
    }

    private void DefaultViewRecursive_Click(object sender, RoutedEventArgs e)
    {
        SetDefaultFolderView(DefaultFolderView.AllDescendants);
    }

    private void ApplyDefaultViewSelection()
    {
        // Do not reload/display anything at startup. The user must choose a
        // managed location; this keeps startup quiet until they explicitly ask
        // the app to read an existing index or create a missing one.
        ConfigureViewOptions(UseRecursiveDefaultView);
    }
}
