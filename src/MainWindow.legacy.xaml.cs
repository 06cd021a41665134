/*
 * Runs the window's quick search and reports progress while a live-monitored index is repaired.
 * RefreshSearchMatchesStateMachine reads the search box and validates the query. It replaces and
 * cancels any earlier search token, then either filters the current view items or, in all-indexed
 * mode without a snapshot, gathers rows from every indexed root. The filter itself runs on a
 * worker thread, and results are applied only if the query is still current. Each root is searched
 * by SearchRootStateMachine under rootSearchGate, racing the saved catalog against the fast NTFS
 * index and merging both. IndexRepairProgress writes repair stages and scan counts into
 * IndexHealthText and, when nothing else owns it, StatusText.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public partial class MainWindow : Window {
    /// <summary>
    /// Carries the normalized folder path, the window and the cancellation token shared by the
    /// repair progress callbacks for one monitored folder.
    /// </summary>
    private sealed class LiveMonitorRepairScope {
        public string normalized;
        public MainWindow window;
        public System.Threading.CancellationToken token;
        /// <summary>
        /// Accepts a folder only if it is enabled, monitors changes, and its normalized path equals
        /// normalized ignoring case; a disabled folder with the same path is rejected.
        /// </summary>
        internal bool IsMonitoredFolder(FolderSpaceDetective.Models.IndexedFolderSettings x) {
            return x.Enabled && x.MonitorChanges && string.Equals(FolderSpaceDetective.Services.IndexStore.NormalizePath(x.Path), normalized, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Holds what a repair needs to redraw its progress: the folder, a running stopwatch, the last
    /// named stage and the scan/stage switch.
    /// </summary>
    private sealed class IndexRepairProgress {
        public string repairStage;
        public FolderSpaceDetective.Models.IndexedFolderSettings folder;
        public System.Diagnostics.Stopwatch stopwatch;
        /// <summary>
        /// Read through Volatile.Read, so another thread may write it; zero lets ShowScanProgress
        /// draw file counts, nonzero makes RedrawStage repaint the stored stage instead.
        /// </summary>
        public int scanStage;
        public MainWindow.LiveMonitorRepairScope scope;
        /// <summary>
        /// Stores the stage so RedrawStage can later repaint it with a fresh elapsed time.
        /// StatusText is left alone during a foreground scan or all-indexed mode, which write their
        /// own status there.
        /// </summary>
        internal void ShowStage(string stage) {
            repairStage = stage;
            scope.window.IndexHealthText.Text = "Index: " + stage + "…";
            scope.window.IndexHealthText.ToolTip = $"{folder.Path}: {stage}. Elapsed {FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed)}.";
            if (!scope.window._isForegroundScanning && !scope.window._allIndexedMode) {
                scope.window.StatusText.Text = stage + "… elapsed " + FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed);
            }
        }
        /// <summary>
        /// Has an event-handler signature so it can be attached to a periodic event. It repaints
        /// only while this folder is still in _liveMonitorRefreshes and a named stage is active, so
        /// the elapsed time keeps moving between stage changes.
        /// </summary>
        internal void RedrawStage(object sender, System.EventArgs args) {
            if (scope.window._liveMonitorRefreshes.Contains(scope.normalized) && System.Threading.Volatile.Read(in scanStage) != 0) {
                ShowStage(repairStage);
            }
        }
        /// <summary>
        /// Drops the update after cancellation, during a named stage, or once the folder has left
        /// _liveMonitorRefreshes, so a late callback cannot overwrite newer text.
        /// </summary>
        internal void ShowScanProgress(FolderSpaceDetective.Services.ScanProgress scan) {
            if (scope.token.IsCancellationRequested || System.Threading.Volatile.Read(in scanStage) != 0 || !scope.window._liveMonitorRefreshes.Contains(scope.normalized)) {
                return;
            }
            FolderSpaceDetective.Services.IndexRefreshProgressUpdate p = FolderSpaceDetective.Services.IndexRefreshProgressEstimator.Estimate(folder, scan, stopwatch.Elapsed);
            // Percent and EstimatedRemaining are optional and missing values add no text; for
            // example, a Percent of 42.6 renders as " ~43%".
            string percentText = p.Percent is double percent ? $" ~{percent:0}%" : string.Empty;
            string remainingText = p.EstimatedRemaining is System.TimeSpan remaining
                ? " • est. " + FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(remaining) + " left"
                : string.Empty;
            scope.window.IndexHealthText.Text = "Index: Repairing…" + percentText;
            scope.window.IndexHealthText.ToolTip = $"{folder.Path}: {scan.Files:N0} files, {scan.Folders:N0} folders verified. " + $"Elapsed {FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed)}{remainingText}. Current: {scan.CurrentPath}";
            if (!scope.window._isForegroundScanning && !scope.window._allIndexedMode) {
                scope.window.StatusText.Text = $"Verifying index… {scan.Files:N0} files • {scan.Folders:N0} folders • " + $"elapsed {FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed)}{remainingText}";
            }
        }
    }

    /// <summary>
    /// Pairs a scanned tree root with the repair that produced it, so ApplyRules can run
    /// RuleMatcher.Apply using the window's _rules as they stand at call time.
    /// </summary>
    private sealed class RepairRuleRun {
        public FolderSpaceDetective.Models.ScanNode root;
        public MainWindow.IndexRepairProgress repair;
        internal void ApplyRules() {
            FolderSpaceDetective.Services.RuleMatcher.Apply(root, repair.scope.window._rules);
        }
    }

    private sealed partial class AllIndexedSidecarSearch {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct SearchRootStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int resumePoint;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.ValueTuple<int, System.Collections.Generic.IReadOnlyList<FolderSpaceDetective.Models.ScanNode>, bool>> builder;
            public MainWindow.AllIndexedSidecarSearch owner;
            public FolderSpaceDetective.Models.IndexedFolderSettings folder;
            /// <summary>
            /// Holds the folder and the deferral flag used by SearchSavedCatalogAsync; it is
            /// cleared when the search finishes or fails.
            /// </summary>
            private MainWindow.RootCatalogSearch rootSearch;
            public int index;
            private TaskAwaiter pendingGate;
            private Task<IReadOnlyList<ScanNode>> savedTask;
            private Task<IReadOnlyList<ScanNode>> fastTask;
            private IReadOnlyList<ScanNode> savedRows;
            private TaskAwaiter<IReadOnlyList<ScanNode>> pendingRows;
            private TaskAwaiter<IReadOnlyList<ScanNode>[]> pendingAll;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                // -1 means running, 0 means waiting for the root gate, 1 to 4 mean waiting on a
                // search task, and -2 means finished.
                int state = resumePoint;
                MainWindow.AllIndexedSidecarSearch search = owner;
                System.ValueTuple<int, IReadOnlyList<ScanNode>, bool> result;
                try {
                    TaskAwaiter gateAwaiter;
                    // A fresh start creates the per-root search and waits on the gate. States 1 to
                    // 4 skip the gate, because it is already held across those suspensions.
                    if (state != 0) {
                        if (state >= 1 && state <= 4) {
                            goto Resume;
                        }
                        rootSearch = new MainWindow.RootCatalogSearch();
                        rootSearch.search = search;
                        rootSearch.folder = folder;
                        // The gate wait honours the search token. If it is cancelled, GetResult
                        // throws outside the inner try, so the finally block never releases a gate
                        // that was not acquired.
                        gateAwaiter = search.rootSearchGate.WaitAsync(search.cancellationToken).GetAwaiter();
                        if (!gateAwaiter.IsCompleted) {
                            resumePoint = state = 0;
                            pendingGate = gateAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref gateAwaiter, ref this);
                            return;
                        }
                    } else {
                        gateAwaiter = pendingGate;
                        pendingGate = default;
                        resumePoint = state = -1;
                    }
                    gateAwaiter.GetResult();
                    Resume:
                    try {
                        bool useFastIndex;
                        IReadOnlyList<ScanNode> earlyRows;
                        IReadOnlyList<ScanNode> fastRows;
                        IReadOnlyList<ScanNode> merged;
                        bool complete;
                        TaskAwaiter<IReadOnlyList<ScanNode>> rowsAwaiter;
                        TaskAwaiter<IReadOnlyList<ScanNode>[]> allAwaiter;
                        switch (state) {
                        default:
                            // The fast index is used only when there are no secondary filters and
                            // no pick: selection, and the query is name-only, a fast name
                            // candidate, or yields fast path prefixes.
                            useFastIndex = !search.window.HasSecondaryFilters() && (SearchQueryMatcher.IsNameOnlyQuery(search.query) || SearchQueryMatcher.IsFastNameCandidateQuery(search.query) || SearchQueryMatcher.GetFastPathPrefixes(search.query) != null) && search.pickSelection is null;
                            // Deferral needs an early-results callback, a fast index that is ready
                            // for this root, and useFastIndex. The non-short-circuit & evaluates
                            // every operand, and the deferral delays the saved search by 350 ms.
                            rootSearch.deferSavedPathScan = (search.onEarlyPathResults != null && search.window._fastNtfsIndex.IsReady(rootSearch.folder.Path)) & useFastIndex;
                            // Both tasks are started before any await, so the saved catalog and
                            // the fast index run concurrently.
                            savedTask = rootSearch.SearchSavedCatalogAsync();
                            if (useFastIndex) {
                                fastTask = search.window._fastNtfsIndex.SearchAsync(rootSearch.folder.Path, search.query, search.maxResults, search.candidateFilter, search.cancellationToken, search.onEarlyPathResults == null ? null : new Action<IReadOnlyList<ScanNode>>(search.PostEarlyRows));
                            } else {
                                // Without the fast index, fastTask completes with null. The merge
                                // then sees null fast rows, and completeness depends on the saved
                                // rows alone.
                                fastTask = Task.FromResult<IReadOnlyList<ScanNode>>(null);
                            }
                            // Early delivery happens only when a callback exists and the fast
                            // index is in use; otherwise the code goes straight to waiting on both
                            // tasks.
                            if (!(search.onEarlyPathResults != null && useFastIndex)) {
                                goto AwaitBoth;
                            }
                            rowsAwaiter = fastTask.GetAwaiter();
                            if (!rowsAwaiter.IsCompleted) {
                                resumePoint = state = 1;
                                pendingRows = rowsAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref rowsAwaiter, ref this);
                                return;
                            }
                            break;
                        case 1:
                            rowsAwaiter = pendingRows;
                            pendingRows = default;
                            resumePoint = state = -1;
                            break;
                        case 2:
                            goto ResumeBoth;
                        case 3:
                            goto ResumeSaved;
                        case 4:
                            goto ResumeFast;
                        }
                        earlyRows = rowsAwaiter.GetResult();
                        // Fast rows are pushed early only if some were found and the saved search
                        // is still running; once the saved search is done, the merged result
                        // follows immediately anyway.
                        if (earlyRows != null && earlyRows.Count > 0 && !savedTask.IsCompleted) {
                            search.onEarlyPathResults.Invoke(earlyRows);
                        }
                        AwaitBoth:
                        allAwaiter = Task.WhenAll(new[] { savedTask, fastTask }).GetAwaiter();
                        if (allAwaiter.IsCompleted) {
                            goto BothDone;
                        }
                        resumePoint = state = 2;
                        pendingAll = allAwaiter;
                        builder.AwaitUnsafeOnCompleted(ref allAwaiter, ref this);
                        return;
                        ResumeBoth:
                        allAwaiter = pendingAll;
                        pendingAll = default;
                        resumePoint = state = -1;
                        BothDone:
                        allAwaiter.GetResult();
                        // After WhenAll both tasks are finished, so these awaiters are normally
                        // already complete; states 3 and 4 are resume paths for the case where
                        // they are not.
                        rowsAwaiter = savedTask.GetAwaiter();
                        if (rowsAwaiter.IsCompleted) {
                            goto SavedDone;
                        }
                        resumePoint = state = 3;
                        pendingRows = rowsAwaiter;
                        builder.AwaitUnsafeOnCompleted(ref rowsAwaiter, ref this);
                        return;
                        ResumeSaved:
                        rowsAwaiter = pendingRows;
                        pendingRows = default;
                        resumePoint = state = -1;
                        SavedDone:
                        savedRows = rowsAwaiter.GetResult();
                        rowsAwaiter = fastTask.GetAwaiter();
                        if (rowsAwaiter.IsCompleted) {
                            goto FastDone;
                        }
                        resumePoint = state = 4;
                        pendingRows = rowsAwaiter;
                        builder.AwaitUnsafeOnCompleted(ref rowsAwaiter, ref this);
                        return;
                        ResumeFast:
                        rowsAwaiter = pendingRows;
                        pendingRows = default;
                        resumePoint = state = -1;
                        FastDone:
                        fastRows = rowsAwaiter.GetResult();
                        // MergeRoot combines the saved and fast rows and is given maxResults as
                        // the cap.
                        merged = QuickSearchResultMerge.MergeRoot(savedRows, fastRows, search.maxResults);
                        // A root counts as complete only when saved rows exist and neither source
                        // reached maxResults. With maxResults 500, 120 saved rows and null fast
                        // rows, it is complete; with 500 saved rows it is not, since more matches
                        // may exist.
                        complete = savedRows != null && savedRows.Count < search.maxResults && (fastRows == null || fastRows.Count < search.maxResults);
                        result = (index, merged, complete);
                        goto Done;
                    } finally {
                        // A negative state means the method is finishing rather than suspending,
                        // so the gate is released once, on success or on an exception, and is kept
                        // while an await is pending.
                        if (state < 0) {
                            search.rootSearchGate.Release();
                        }
                    }
                } catch (Exception exception) {
                    // Marks the search finished and drops the per-root data before faulting the
                    // returned task.
                    resumePoint = -2;
                    rootSearch = null;
                    builder.SetException(exception);
                    return;
                }
                Done:
                resumePoint = -2;
                rootSearch = null;
                builder.SetResult(result);
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Runs the saved-catalog half of a root search using the shared query, token, result cap and
    /// candidate filter.
    /// </summary>
    private sealed class RootCatalogSearch {
        public FolderSpaceDetective.Models.IndexedFolderSettings folder;
        public bool deferSavedPathScan;
        public MainWindow.AllIndexedSidecarSearch search;
        internal async Task<IReadOnlyList<ScanNode>> SearchSavedCatalogAsync() {
            // The 350 ms pause gives the fast index a head start. Cancellation during the pause
            // throws, so the saved task ends cancelled and WhenAll rethrows.
            if (deferSavedPathScan) {
                await Task.Delay(350, search.cancellationToken);
            }
            return await search.window._indexStore.SearchCatalogAsync(folder.Path, search.query, search.cancellationToken, search.maxResults, false, search.candidateFilter, null);
        }
    }

    /// <summary>
    /// Holds rows to hand to onEarlyPathResults later. Deliver checks cancellation at delivery
    /// time, so rows from a superseded search are dropped.
    /// </summary>
    private sealed class EarlyRowsPost {
        public IReadOnlyList<ScanNode> rows;
        public MainWindow.AllIndexedSidecarSearch search;
        internal void Deliver() {
            if (!search.cancellationToken.IsCancellationRequested) {
                search.onEarlyPathResults.Invoke(rows);
            }
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct RefreshSearchMatchesStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
        public int resumePoint;
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
        public MainWindow owner;
        private MainWindow.SearchPreviewScope previewScope;
        private MainWindow.SearchFilterScope filterScope;
        private MainWindow.SearchQueryScope queryScope;
        private bool indexUnavailable;
        private int overlayGeneration;
        private TaskAwaiter<IReadOnlyList<ScanNode>> pendingSidecar;
        private TaskAwaiter<List<ScanNode>> pendingFilter;
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
            int state = resumePoint;
            MainWindow window = owner;
            try {
                // Only a fresh start reads the query, validates it and replaces the token; resumed
                // states skip ahead to their await.
                if (state != 0 && state != 1) {
                    queryScope = new MainWindow.SearchQueryScope();
                    queryScope.window = owner;
                    queryScope.query = window.SearchTextBox.Text;
                    // An empty query restores the base view. All-indexed mode passes a count of 0
                    // and a largest size of 0, while other modes pass nulls.
                    if (string.IsNullOrWhiteSpace(queryScope.query)) {
                        if (window._baseView is not null) {
                            if (window._allIndexedMode) {
                                window.SetActiveView(window._baseView, 0, 0L);
                            } else {
                                window.SetActiveView(window._baseView, null, null);
                            }
                        }
                        goto Done;
                    }
                    queryScope.pickSelection = SearchQueryMatcher.GetPickSelection(queryScope.query);
                    queryScope.perNameGrouping = SearchQueryMatcher.UsesPerNameGrouping(queryScope.query);
                    // An unsupported per: grouping, or per:name without pick:, shows an empty view
                    // and an explanatory status instead of running a search.
                    if (SearchQueryMatcher.HasUnsupportedPerGrouping(queryScope.query)) {
                        window.SetActiveView(window.CreateFilteredView([]), 0, 0L);
                        window.StatusText.Text = "Unsupported per: grouping. Currently use per:name.";
                        goto Done;
                    }
                    if (queryScope.perNameGrouping && queryScope.pickSelection is null) {
                        window.SetActiveView(window.CreateFilteredView([]), 0, 0L);
                        window.StatusText.Text = "per:name requires pick: — for example pick:latest per:name.";
                        goto Done;
                    }
                    // The new token source is installed before the old one is cancelled. Any check
                    // of _searchFilterCts made by the older search therefore already sees it as
                    // superseded.
                    CancellationTokenSource cts = window._searchFilterCts;
                    queryScope.cts = new CancellationTokenSource();
                    window._searchFilterCts = queryScope.cts;
                    cts?.Cancel();
                }

                try {
                    TaskAwaiter<IReadOnlyList<ScanNode>> sidecarAwaiter;
                    IReadOnlyList<ScanNode> sidecarRows;
                    TaskAwaiter<List<ScanNode>> filterAwaiter;
                    List<ScanNode> result;
                    bool noSecondaryFilters;
                    switch (state) {
                    case 0:
                        goto ResumeSidecar;
                    case 1:
                        goto ResumeFilter;
                    }

                    filterScope = new MainWindow.SearchFilterScope();
                    filterScope.queryScope = queryScope;
                    filterScope.source = window._viewItems!;
                    filterScope.usingDirectCatalog = false;
                    indexUnavailable = false;
                    filterScope.allIndexedRootsComplete = false;
                    // Sidecars are queried only in all-indexed mode without a snapshot; otherwise
                    // the filter runs over _viewItems.
                    if (!window._allIndexedMode || window._allIndexedSnapshot is not null) {
                        goto Filter;
                    }

                    previewScope = new MainWindow.SearchPreviewScope();
                    previewScope.filterScope = filterScope;
                    // The preview dictionary, and with it the early-rows callback, exists only for
                    // queries eligible for the fast index under the same conditions the root
                    // search uses.
                    previewScope.pathPreview = ((SearchQueryMatcher.GetFastPathPrefixes(previewScope.filterScope.queryScope.query) is not null || SearchQueryMatcher.IsNameOnlyQuery(previewScope.filterScope.queryScope.query) || SearchQueryMatcher.IsFastNameCandidateQuery(previewScope.filterScope.queryScope.query)) && !window.HasSecondaryFilters() && previewScope.filterScope.queryScope.pickSelection is null) ? new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase) : null;
                    sidecarAwaiter = window.TrySearchAllIndexedSidecarsAsync(previewScope.filterScope.queryScope.query, previewScope.filterScope.queryScope.cts.Token, MaxInteractiveSearchResults, previewScope.pathPreview is null ? null : new Action<IReadOnlyList<ScanNode>>(previewScope.ShowEarlyRows), new Action<bool>(previewScope.filterScope.SetAllIndexedRootsComplete)).GetAwaiter();
                    if (sidecarAwaiter.IsCompleted) {
                        goto SidecarDone;
                    }

                    resumePoint = state = 0;
                    pendingSidecar = sidecarAwaiter;
                    builder.AwaitUnsafeOnCompleted(ref sidecarAwaiter, ref this);
                    return;
                    ResumeSidecar:
                    sidecarAwaiter = pendingSidecar;
                    pendingSidecar = default;
                    resumePoint = state = -1;
                    SidecarDone:
                    sidecarRows = sidecarAwaiter.GetResult();
                    previewScope.filterScope.usingDirectCatalog = true;
                    // A null sidecar result means the index could not be used. Filtering then runs
                    // over an empty source and the status later reports the index as unavailable.
                    if (sidecarRows is null) {
                        previewScope.filterScope.source = System.Array.Empty<ScanNode>();
                        indexUnavailable = true;
                    } else {
                        previewScope.filterScope.source = sidecarRows;
                    }

                    // The preview scope is released once the rows are in, so the early-rows
                    // callback can no longer be reached through this search.
                    previewScope = null;
                    Filter:
                    filterScope.predicate = SearchQueryMatcher.Compile(filterScope.queryScope.query);
                    // The live overlay generation is captured now, so a live change that arrives
                    // during filtering can be detected afterwards.
                    overlayGeneration = window._liveOverlayGeneration;
                    // The overlay applies only in all-indexed mode with a snapshot. Live upserts,
                    // their paths and the deleted prefixes are copied into fresh collections, so
                    // the worker thread does not read the window's own ones.
                    filterScope.useLegacyUiOverlay = window._allIndexedMode && window._allIndexedSnapshot is not null;
                    filterScope.liveUpserts = (filterScope.useLegacyUiOverlay ? window._liveIndexUpserts.Values.ToList() : []);
                    filterScope.liveUpsertPaths = (filterScope.useLegacyUiOverlay ? new HashSet<string>(window._liveIndexUpserts.Keys, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    filterScope.liveDeletedPrefixes = (filterScope.useLegacyUiOverlay ? new HashSet<string>(window._liveIndexDeletedPrefixes, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    // Filtering runs on the thread pool. If the token is cancelled, the awaited
                    // result throws OperationCanceledException, which is caught below and ignored.
                    filterAwaiter = Task.Run<List<ScanNode>>(new Func<List<ScanNode>>(filterScope.Filter), filterScope.queryScope.cts.Token).GetAwaiter();
                    if (filterAwaiter.IsCompleted) {
                        goto FilterDone;
                    }

                    resumePoint = state = 1;
                    pendingFilter = filterAwaiter;
                    builder.AwaitUnsafeOnCompleted(ref filterAwaiter, ref this);
                    return;
                    ResumeFilter:
                    filterAwaiter = pendingFilter;
                    pendingFilter = default;
                    resumePoint = state = -1;
                    FilterDone:
                    result = filterAwaiter.GetResult();
                    // The result is discarded if the search was cancelled, if the source or the
                    // overlay generation changed while _viewItems was being filtered, or if the
                    // text box no longer holds this query.
                    if (filterScope.queryScope.cts.IsCancellationRequested || (!filterScope.usingDirectCatalog && filterScope.source != window._viewItems) || (!filterScope.usingDirectCatalog && overlayGeneration != window._liveOverlayGeneration) || !string.Equals(filterScope.queryScope.query, window.SearchTextBox.Text, StringComparison.Ordinal)) {
                        goto Done;
                    }

                    noSecondaryFilters = !window.HasSecondaryFilters();
                    if (filterScope.usingDirectCatalog) {
                        // The query and its rows are recorded only when every root reported
                        // complete, no filters, pick: or per:name apply, and the result count is
                        // below the interactive cap; otherwise both are cleared.
                        if (filterScope.allIndexedRootsComplete && noSecondaryFilters && filterScope.queryScope.pickSelection is null && !filterScope.queryScope.perNameGrouping && result.Count < MaxInteractiveSearchResults) {
                            window._completeQuickSearchQuery = filterScope.queryScope.query;
                            window._completeQuickSearchCandidates = result;
                        } else {
                            window._completeQuickSearchQuery = null;
                            window._completeQuickSearchCandidates = null;
                        }
                    }
                    // The match count is shown only without secondary filters; with filters it is
                    // null.
                    int? matchCount = noSecondaryFilters ? result.Count : null;
                    // In direct all-indexed mode without filters, rows identical to the current
                    // view only update the count, so the existing view is not rebuilt.
                    if (!(((window._allIndexedMode && window._allIndexedSnapshot is null) && noSecondaryFilters && window._view is not null) && QuickSearchPresentation.AreSameRows(window._view.Cast<object>().OfType<ScanNode>(), result))) {
                        ICollectionView collectionView = window.CreateFilteredView(result);
                        // The largest size is computed only when there are no secondary filters
                        // and at least one result, since Max would throw on an empty list.
                        long? largestSize = (!noSecondaryFilters || result.Count <= 0) ? null : result.Max((ScanNode x) => x.SizeBytes);
                        window.SetActiveView(collectionView, matchCount, largestSize);
                    } else {
                        window.UpdateMatchCount(matchCount);
                    }

                    // Status messages take priority in this order: index unavailable, pick:
                    // description, result cap reached, then readiness of the direct catalog.
                    if (indexUnavailable) {
                        window.StatusText.Text = "Quick Search index is unavailable or stale. Refresh the index to rebuild it.";
                    } else if (filterScope.queryScope.pickSelection is not null) {
                        window.StatusText.Text = (filterScope.queryScope.perNameGrouping ? ("Quick Search pick: " + SearchResultPicker.Describe(filterScope.queryScope.pickSelection) + " per unique name by Modified date.") : ("Quick Search pick: " + SearchResultPicker.Describe(filterScope.queryScope.pickSelection) + " match by Modified date."));
                    } else if (result.Count >= MaxInteractiveSearchResults) {
                        window.StatusText.Text = $"Showing the first {MaxInteractiveSearchResults:N0} matches — keep typing to narrow the search.";
                    } else if (filterScope.usingDirectCatalog && window._allIndexedSnapshot is null) {
                        window.StatusText.Text = ((result.Count == 0 && window.IndexHealthText.Text.StartsWith("Index: Loading live index", StringComparison.Ordinal)) ? "No saved-index matches yet; checking restart/live changes…" : (string.Equals(window.IndexHealthText.Text, "Index: Current", StringComparison.Ordinal) ? "Quick Search ready — index current." : "Quick Search ready; live index updating."));
                    }

                    filterScope = null;
                } catch (OperationCanceledException) {
                } catch (Exception ex) {
                    if (window._searchFilterCts == queryScope.cts && string.Equals(queryScope.query, window.SearchTextBox.Text, StringComparison.Ordinal)) {
                        window.StatusText.Text = "Search failed safely: " + ex.Message;
                    }
                } finally {
                    // Runs only when the method is finishing, not suspending. It clears
                    // _searchFilterCts only if it still holds this search's source, always
                    // disposes that source, and queues another refresh if a live change arrived
                    // while this search ran.
                    if (state < 0) {
                        bool isCurrentSearch = window._searchFilterCts == queryScope.cts;
                        if (isCurrentSearch) {
                            window._searchFilterCts = null;
                        }

                        queryScope.cts.Dispose();
                        if (isCurrentSearch && window._searchRefreshPendingAfterLiveChange && window._allIndexedMode && !string.IsNullOrWhiteSpace(window.SearchTextBox.Text)) {
                            window.QueueLiveSearchRefresh();
                        }
                    }
                }
            } catch (Exception exception) {
                // Marks the method finished and releases the query scope before faulting the
                // returned task.
                resumePoint = -2;
                queryScope = null;
                builder.SetException(exception);
                return;
            }

            Done:
            resumePoint = -2;
            queryScope = null;
            builder.SetResult();
        }

        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
            builder.SetStateMachine(stateMachine);
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct FilterAccumulator {
        public List<ScanNode> result;
        public Dictionary<string, List<ScanNode>> perNameCandidates;
    }
}
