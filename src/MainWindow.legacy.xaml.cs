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
    private sealed class bk {
        public string normalized;
        public MainWindow aec;
        public System.Threading.CancellationToken token;
        public bk() {
        }
        /// <summary>
        /// A folder matches only if it is enabled, monitors changes, and its normalized path equals
        /// normalized, ignoring case.
        /// </summary>
        internal bool aed(FolderSpaceDetective.Models.IndexedFolderSettings x) {
            return x.Enabled && x.MonitorChanges && string.Equals(FolderSpaceDetective.Services.IndexStore.NormalizePath(x.Path), normalized, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class bl {
        public string repairStage;
        public FolderSpaceDetective.Models.IndexedFolderSettings folder;
        public System.Diagnostics.Stopwatch stopwatch;
        public int scanStage;
        public MainWindow.bk aee;
        public bl() {
        }
        /// <summary>
        /// The stage is stored so the timer handler can redraw it with a fresh elapsed time.
        /// StatusText is left alone during a foreground scan or in all-indexed mode.
        /// </summary>
        internal void aef(string stage) {
            repairStage = stage;
            aee.aec.IndexHealthText.Text = "Index: " + stage + "…";
            aee.aec.IndexHealthText.ToolTip = $"{folder.Path}: {stage}. Elapsed {FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed)}.";
            if (!aee.aec._isForegroundScanning && !aee.aec._allIndexedMode) {
                aee.aec.StatusText.Text = stage + "… elapsed " + FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed);
            }
        }
        internal void aeg(object sender, System.EventArgs args) {
            // Volatile.Read sees the latest scanStage written from another thread. Redraws stop
            // once the folder leaves _liveMonitorRefreshes.
            if (aee.aec._liveMonitorRefreshes.Contains(aee.normalized) && System.Threading.Volatile.Read(in scanStage) != 0) {
                aef(repairStage);
            }
        }
        internal void aeh(FolderSpaceDetective.Services.ScanProgress scan) {
            // Progress is ignored after cancellation, while a named stage is shown (scanStage
            // non-zero), or once this folder is no longer being refreshed.
            if (aee.token.IsCancellationRequested || System.Threading.Volatile.Read(in scanStage) != 0 || !aee.aec._liveMonitorRefreshes.Contains(aee.normalized)) {
                return;
            }
            FolderSpaceDetective.Services.IndexRefreshProgressUpdate p = FolderSpaceDetective.Services.IndexRefreshProgressEstimator.Estimate(folder, scan, stopwatch.Elapsed);
            // Percent is rounded to whole numbers, so 42.6 shows as " ~43%". A missing percent or
            // estimate adds nothing to the text.
            string percentText = p.Percent is double percent ? $" ~{percent:0}%" : string.Empty;
            string remainingText = p.EstimatedRemaining is System.TimeSpan remaining
                ? " • est. " + FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(remaining) + " left"
                : string.Empty;
            aee.aec.IndexHealthText.Text = "Index: Repairing…" + percentText;
            aee.aec.IndexHealthText.ToolTip = $"{folder.Path}: {scan.Files:N0} files, {scan.Folders:N0} folders verified. " + $"Elapsed {FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed)}{remainingText}. Current: {scan.CurrentPath}";
            if (!aee.aec._isForegroundScanning && !aee.aec._allIndexedMode) {
                aee.aec.StatusText.Text = $"Verifying index… {scan.Files:N0} files • {scan.Folders:N0} folders • " + $"elapsed {FolderSpaceDetective.Services.IndexRefreshProgressEstimator.FormatDuration(stopwatch.Elapsed)}{remainingText}";
            }
        }
    }

    private sealed class bm {
        public FolderSpaceDetective.Models.ScanNode root;
        public MainWindow.bl aei;
        public bm() {
        }
        internal void aej() {
            FolderSpaceDetective.Services.RuleMatcher.Apply(root, aei.aee.aec._rules);
        }
    }

    private sealed partial class ar {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal struct lw : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int cmp;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.ValueTuple<int, System.Collections.Generic.IReadOnlyList<FolderSpaceDetective.Models.ScanNode>, bool>> cmq;
            public MainWindow.ar cmr;
            public FolderSpaceDetective.Models.IndexedFolderSettings folder;
            private MainWindow.RootCatalogSearch rootSearch;
            public int index;
            private TaskAwaiter pendingGate;
            private Task<IReadOnlyList<ScanNode>> savedTask;
            private Task<IReadOnlyList<ScanNode>> fastTask;
            private IReadOnlyList<ScanNode> savedRows;
            private TaskAwaiter<IReadOnlyList<ScanNode>> pendingRows;
            private TaskAwaiter<IReadOnlyList<ScanNode>[]> pendingAll;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                // cmp holds the resume point. -1 means running, 0 means waiting for the root gate,
                // 1 to 4 mean waiting on a search task, and -2 means finished.
                int state = cmp;
                MainWindow.ar search = cmr;
                System.ValueTuple<int, IReadOnlyList<ScanNode>, bool> result;
                try {
                    TaskAwaiter gateAwaiter;
                    if (state != 0) {
                        // States 1 to 4 resume inside the gated block. The gate is already held,
                        // so WaitAsync must not be called again.
                        if (state >= 1 && state <= 4) {
                            goto Resume;
                        }
                        rootSearch = new MainWindow.RootCatalogSearch();
                        rootSearch.search = search;
                        rootSearch.folder = folder;
                        // If the token cancels while waiting, the exception goes straight to the
                        // outer catch without entering the releasing finally. This is correct
                        // because the gate was never acquired.
                        gateAwaiter = search.rootSearchGate.WaitAsync(search.cancellationToken).GetAwaiter();
                        if (!gateAwaiter.IsCompleted) {
                            cmp = state = 0;
                            pendingGate = gateAwaiter;
                            cmq.AwaitUnsafeOnCompleted(ref gateAwaiter, ref this);
                            return;
                        }
                    } else {
                        gateAwaiter = pendingGate;
                        pendingGate = default;
                        cmp = state = -1;
                    }
                    gateAwaiter.GetResult();
                    Stopwatch.StartNew();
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
                            // The fast index is used only without secondary filters or a pick:
                            // selection, and only for name-only, fast-name or path-prefix queries.
                            useFastIndex = !search.acp.HasSecondaryFilters() && (SearchQueryMatcher.IsNameOnlyQuery(search.query) || SearchQueryMatcher.IsFastNameCandidateQuery(search.query) || SearchQueryMatcher.GetFastPathPrefixes(search.query) != null) && search.pickSelection is null;
                            // The saved-catalog search is delayed only when early results have a
                            // receiver, the fast index is ready for this folder and the fast path
                            // is in use. This lets fast rows reach the screen first.
                            rootSearch.deferSavedPathScan = (search.onEarlyPathResults != null && search.acp._fastNtfsIndex.IsReady(rootSearch.folder.Path)) & useFastIndex;
                            savedTask = rootSearch.SearchSavedCatalogAsync();
                            if (useFastIndex) {
                                fastTask = search.acp._fastNtfsIndex.SearchAsync(rootSearch.folder.Path, search.query, search.maxResults, search.candidateFilter, search.cancellationToken, search.onEarlyPathResults == null ? null : new Action<IReadOnlyList<ScanNode>>(search.acs));
                            } else {
                                // A null fast result tells MergeRoot and the completeness check
                                // that no fast-index rows exist.
                                fastTask = Task.FromResult<IReadOnlyList<ScanNode>>(null);
                            }
                            if (!(search.onEarlyPathResults != null && useFastIndex)) {
                                goto AwaitBoth;
                            }
                            rowsAwaiter = fastTask.GetAwaiter();
                            if (!rowsAwaiter.IsCompleted) {
                                cmp = state = 1;
                                pendingRows = rowsAwaiter;
                                cmq.AwaitUnsafeOnCompleted(ref rowsAwaiter, ref this);
                                return;
                            }
                            break;
                        case 1:
                            rowsAwaiter = pendingRows;
                            pendingRows = default;
                            cmp = state = -1;
                            break;
                        case 2:
                            goto ResumeBoth;
                        case 3:
                            goto ResumeSaved;
                        case 4:
                            goto ResumeFast;
                        }
                        earlyRows = rowsAwaiter.GetResult();
                        // Early rows are forwarded only while the saved-catalog search is still
                        // running. Once it has finished, the merged result replaces them anyway.
                        if (earlyRows != null && earlyRows.Count > 0 && !savedTask.IsCompleted) {
                            search.onEarlyPathResults.Invoke(earlyRows);
                        }
                        AwaitBoth:
                        allAwaiter = Task.WhenAll(new[] { savedTask, fastTask }).GetAwaiter();
                        if (allAwaiter.IsCompleted) {
                            goto BothDone;
                        }
                        cmp = state = 2;
                        pendingAll = allAwaiter;
                        cmq.AwaitUnsafeOnCompleted(ref allAwaiter, ref this);
                        return;
                        ResumeBoth:
                        allAwaiter = pendingAll;
                        pendingAll = default;
                        cmp = state = -1;
                        BothDone:
                        allAwaiter.GetResult();
                        rowsAwaiter = savedTask.GetAwaiter();
                        if (rowsAwaiter.IsCompleted) {
                            goto SavedDone;
                        }
                        cmp = state = 3;
                        pendingRows = rowsAwaiter;
                        cmq.AwaitUnsafeOnCompleted(ref rowsAwaiter, ref this);
                        return;
                        ResumeSaved:
                        rowsAwaiter = pendingRows;
                        pendingRows = default;
                        cmp = state = -1;
                        SavedDone:
                        savedRows = rowsAwaiter.GetResult();
                        rowsAwaiter = fastTask.GetAwaiter();
                        if (rowsAwaiter.IsCompleted) {
                            goto FastDone;
                        }
                        cmp = state = 4;
                        pendingRows = rowsAwaiter;
                        cmq.AwaitUnsafeOnCompleted(ref rowsAwaiter, ref this);
                        return;
                        ResumeFast:
                        rowsAwaiter = pendingRows;
                        pendingRows = default;
                        cmp = state = -1;
                        FastDone:
                        fastRows = rowsAwaiter.GetResult();
                        // The merged list is capped at maxResults.
                        merged = QuickSearchResultMerge.MergeRoot(savedRows, fastRows, search.maxResults);
                        // The root counts as complete only if both sources stayed under the cap
                        // and the saved catalog answered at all. For example, with maxResults 500,
                        // saved 120 and fast 500, the result is not complete, because the fast
                        // side may have been cut off.
                        complete = savedRows != null && savedRows.Count < search.maxResults && (fastRows == null || fastRows.Count < search.maxResults);
                        result = (index, merged, complete);
                        goto Done;
                    } finally {
                        // Runs only when the method is not suspended: states 1 to 4 return from
                        // inside this try with the gate still held. The gate is therefore released
                        // exactly once, when the root search finishes or throws.
                        if (state < 0) {
                            search.rootSearchGate.Release();
                        }
                    }
                } catch (Exception exception) {
                    cmp = -2;
                    rootSearch = null;
                    cmq.SetException(exception);
                    return;
                }
                Done:
                cmp = -2;
                rootSearch = null;
                cmq.SetResult(result);
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                cmq.SetStateMachine(stateMachine);
            }
        }
    }

    private sealed class RootCatalogSearch {
        public FolderSpaceDetective.Models.IndexedFolderSettings folder;
        public bool deferSavedPathScan;
        public MainWindow.ar search;
        public RootCatalogSearch() {
        }
        internal async Task<IReadOnlyList<ScanNode>> SearchSavedCatalogAsync() {
            if (deferSavedPathScan) {
                // On cancellation the delay throws, so the catalog search never starts.
                await Task.Delay(350, search.cancellationToken);
            }
            return await search.acp._indexStore.SearchCatalogAsync(folder.Path, search.query, search.cancellationToken, search.maxResults, false, search.candidateFilter, null);
        }
    }

    private sealed class au {
        public IReadOnlyList<ScanNode> rows;
        public MainWindow.ar acw;
        public au() {
        }
        internal void acx() {
            // Early rows arriving after cancellation are dropped so a superseded search cannot
            // repaint results.
            if (!acw.cancellationToken.IsCancellationRequested) {
                acw.onEarlyPathResults.Invoke(rows);
            }
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct cw : System.Runtime.CompilerServices.IAsyncStateMachine {
        public int aks;
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder akt;
        public MainWindow aku;
        private MainWindow.ap previewScope;
        private MainWindow.ao filterScope;
        private MainWindow.an queryScope;
        private bool indexUnavailable;
        private int overlayGeneration;
        private TaskAwaiter<IReadOnlyList<ScanNode>> pendingSidecar;
        private TaskAwaiter<List<ScanNode>> pendingFilter;
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
            int state = aks;
            MainWindow window = aku;
            try {
                if (state != 0 && state != 1) {
                    queryScope = new MainWindow.an();
                    queryScope.aci = aku;
                    queryScope.query = window.SearchTextBox.Text;
                    // An empty query restores the base view. All-indexed mode passes zero count
                    // and size, and other modes pass null.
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
                    if (SearchQueryMatcher.HasUnsupportedPerGrouping(queryScope.query)) {
                        window.SetActiveView(window.CreateFilteredView([]), 0, 0L);
                        window.StatusText.Text = "Unsupported per: grouping. Currently use per:name.";
                        goto Done;
                    }
                    // per:name without pick: is rejected with an empty view rather than running
                    // the search.
                    if (queryScope.perNameGrouping && queryScope.pickSelection is null) {
                        window.SetActiveView(window.CreateFilteredView([]), 0, 0L);
                        window.StatusText.Text = "per:name requires pick: — for example pick:latest per:name.";
                        goto Done;
                    }
                    // The new source is published before the old one is cancelled. The older
                    // search then sees it is no longer current and will not clear or overwrite
                    // this one.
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

                    filterScope = new MainWindow.ao();
                    filterScope.ack = queryScope;
                    filterScope.source = window._viewItems!;
                    filterScope.usingDirectCatalog = false;
                    indexUnavailable = false;
                    filterScope.allIndexedRootsComplete = false;
                    // Direct sidecar search is used only in all-indexed mode without a snapshot.
                    // Every other mode filters the in-memory _viewItems.
                    if (!window._allIndexedMode || window._allIndexedSnapshot is not null) {
                        goto Filter;
                    }

                    previewScope = new MainWindow.ap();
                    previewScope.acn = filterScope;
                    // The preview dictionary, case-insensitive by path, exists only for fast-path
                    // query shapes with no filters and no pick:. Otherwise no early-results
                    // callback is passed.
                    previewScope.pathPreview = ((SearchQueryMatcher.GetFastPathPrefixes(previewScope.acn.ack.query) is not null || SearchQueryMatcher.IsNameOnlyQuery(previewScope.acn.ack.query) || SearchQueryMatcher.IsFastNameCandidateQuery(previewScope.acn.ack.query)) && !window.HasSecondaryFilters() && previewScope.acn.ack.pickSelection is null) ? new Dictionary<string, ScanNode>(StringComparer.OrdinalIgnoreCase) : null;
                    sidecarAwaiter = window.TrySearchAllIndexedSidecarsAsync(previewScope.acn.ack.query, previewScope.acn.ack.cts.Token, MaxInteractiveSearchResults, previewScope.pathPreview is null ? null : new Action<IReadOnlyList<ScanNode>>(previewScope.aco), new Action<bool>(previewScope.acn.acl)).GetAwaiter();
                    if (sidecarAwaiter.IsCompleted) {
                        goto SidecarDone;
                    }

                    aks = state = 0;
                    pendingSidecar = sidecarAwaiter;
                    akt.AwaitUnsafeOnCompleted(ref sidecarAwaiter, ref this);
                    return;
                    ResumeSidecar:
                    sidecarAwaiter = pendingSidecar;
                    pendingSidecar = default;
                    aks = state = -1;
                    SidecarDone:
                    sidecarRows = sidecarAwaiter.GetResult();
                    previewScope.acn.usingDirectCatalog = true;
                    // A null sidecar result means the index could not be searched. An empty source
                    // is filtered and the unavailable message is shown.
                    if (sidecarRows is null) {
                        previewScope.acn.source = System.Array.Empty<ScanNode>();
                        indexUnavailable = true;
                    } else {
                        previewScope.acn.source = sidecarRows;
                    }

                    previewScope = null;
                    Filter:
                    filterScope.predicate = SearchQueryMatcher.Compile(filterScope.ack.query);
                    // The overlay generation is captured before filtering. If live changes bump it
                    // meanwhile, the result is dropped below.
                    overlayGeneration = window._liveOverlayGeneration;
                    filterScope.useLegacyUiOverlay = window._allIndexedMode && window._allIndexedSnapshot is not null;
                    // These are copies of the live overlay collections, so the background filter
                    // never reads them while they change.
                    filterScope.liveUpserts = (filterScope.useLegacyUiOverlay ? window._liveIndexUpserts.Values.ToList() : []);
                    filterScope.liveUpsertPaths = (filterScope.useLegacyUiOverlay ? new HashSet<string>(window._liveIndexUpserts.Keys, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    filterScope.liveDeletedPrefixes = (filterScope.useLegacyUiOverlay ? new HashSet<string>(window._liveIndexDeletedPrefixes, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    // If the token is cancelled before the filter starts, awaiting throws
                    // OperationCanceledException, which is swallowed below.
                    filterAwaiter = Task.Run<List<ScanNode>>(new Func<List<ScanNode>>(filterScope.acm), filterScope.ack.cts.Token).GetAwaiter();
                    if (filterAwaiter.IsCompleted) {
                        goto FilterDone;
                    }

                    aks = state = 1;
                    pendingFilter = filterAwaiter;
                    akt.AwaitUnsafeOnCompleted(ref filterAwaiter, ref this);
                    return;
                    ResumeFilter:
                    filterAwaiter = pendingFilter;
                    pendingFilter = default;
                    aks = state = -1;
                    FilterDone:
                    result = filterAwaiter.GetResult();
                    // Stale results are dropped without touching the UI when the search was
                    // cancelled, the source list or live overlay changed, or the box text no
                    // longer matches. The source and overlay checks apply only when filtering
                    // _viewItems.
                    if (filterScope.ack.cts.IsCancellationRequested || (!filterScope.usingDirectCatalog && filterScope.source != window._viewItems) || (!filterScope.usingDirectCatalog && overlayGeneration != window._liveOverlayGeneration) || !string.Equals(filterScope.ack.query, window.SearchTextBox.Text, StringComparison.Ordinal)) {
                        goto Done;
                    }

                    noSecondaryFilters = !window.HasSecondaryFilters();
                    if (filterScope.usingDirectCatalog) {
                        // Results are cached as complete candidates only when every root finished
                        // under its cap and no filter, pick or per:name grouping reshaped them. A
                        // count equal to MaxInteractiveSearchResults may be truncated, so it is
                        // not cached.
                        if (filterScope.allIndexedRootsComplete && noSecondaryFilters && filterScope.ack.pickSelection is null && !filterScope.ack.perNameGrouping && result.Count < MaxInteractiveSearchResults) {
                            window._completeQuickSearchQuery = filterScope.ack.query;
                            window._completeQuickSearchCandidates = result;
                        } else {
                            window._completeQuickSearchQuery = null;
                            window._completeQuickSearchCandidates = null;
                        }
                    }
                    int? matchCount = noSecondaryFilters ? result.Count : null;
                    // When sidecar search returns the same rows already shown, only the count is
                    // updated, and the view and its selection are kept.
                    if (!(((window._allIndexedMode && window._allIndexedSnapshot is null) && noSecondaryFilters && window._view is not null) && QuickSearchPresentation.AreSameRows(window._view.Cast<object>().OfType<ScanNode>(), result))) {
                        ICollectionView collectionView = window.CreateFilteredView(result);
                        // Max throws on an empty sequence, so the Count > 0 guard is required.
                        // With secondary filters, count and largest size are passed as null.
                        long? largestSize = (!noSecondaryFilters || result.Count <= 0) ? null : result.Max((ScanNode x) => x.SizeBytes);
                        window.SetActiveView(collectionView, matchCount, largestSize);
                    } else {
                        window.UpdateMatchCount(matchCount);
                    }

                    if (indexUnavailable) {
                        window.StatusText.Text = "Quick Search index is unavailable or stale. Refresh the index to rebuild it.";
                    } else if (filterScope.ack.pickSelection is not null) {
                        window.StatusText.Text = (filterScope.ack.perNameGrouping ? ("Quick Search pick: " + SearchResultPicker.Describe(filterScope.ack.pickSelection) + " per unique name by Modified date.") : ("Quick Search pick: " + SearchResultPicker.Describe(filterScope.ack.pickSelection) + " match by Modified date."));
                    } else if (result.Count >= MaxInteractiveSearchResults) {
                        window.StatusText.Text = $"Showing the first {MaxInteractiveSearchResults:N0} matches — keep typing to narrow the search.";
                    } else if (filterScope.usingDirectCatalog && window._allIndexedSnapshot is null) {
                        // These comparisons depend on the exact IndexHealthText strings set
                        // elsewhere, such as "Index: Current". Changing that wording silently
                        // changes which message shows here.
                        window.StatusText.Text = ((result.Count == 0 && window.IndexHealthText.Text.StartsWith("Index: Loading live index", StringComparison.Ordinal)) ? "No saved-index matches yet; checking restart/live changes…" : (string.Equals(window.IndexHealthText.Text, "Index: Current", StringComparison.Ordinal) ? "Quick Search ready — index current." : "Quick Search ready; live index updating."));
                    }

                    filterScope = null;
                } catch (OperationCanceledException) {
                } catch (Exception ex2) {
                    // The failure is reported only when this search is still current and its text
                    // still matches the box, so an old search cannot overwrite a newer status.
                    if (window._searchFilterCts == queryScope.cts && string.Equals(queryScope.query, window.SearchTextBox.Text, StringComparison.Ordinal)) {
                        window.StatusText.Text = "Search failed safely: " + ex2.Message;
                    }
                } finally {
                    // Cleanup runs only when the method is not suspended on an await.
                    // _searchFilterCts is cleared only if it still belongs to this search, so a
                    // newer search keeps its source.
                    if (state < 0) {
                        bool isCurrentSearch = window._searchFilterCts == queryScope.cts;
                        if (isCurrentSearch) {
                            window._searchFilterCts = null;
                        }

                        queryScope.cts.Dispose();
                        // Any live-change refresh deferred during this search is queued once this
                        // search ends, as long as the box still holds a query.
                        if (isCurrentSearch && window._searchRefreshPendingAfterLiveChange && window._allIndexedMode && !string.IsNullOrWhiteSpace(window.SearchTextBox.Text)) {
                            window.QueueLiveSearchRefresh();
                        }
                    }
                }
            } catch (Exception exception) {
                aks = -2;
                queryScope = null;
                akt.SetException(exception);
                return;
            }

            Done:
            aks = -2;
            queryScope = null;
            akt.SetResult();
        }

        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
            akt.SetStateMachine(stateMachine);
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct aq {
        public List<ScanNode> result;
        public Dictionary<string, List<ScanNode>> perNameCandidates;
    }
}
