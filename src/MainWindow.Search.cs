using System.Runtime.CompilerServices;
using System.Windows;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public partial class MainWindow : Window
{
    // Live-index refreshes wait this long after the last keystroke; it equals the longest search
    // debounce (650 ms), so a refresh never lands between two keystrokes of the same query.
    private static readonly TimeSpan LiveSearchTypingGuard = TimeSpan.FromMilliseconds(650);

    /// <summary>The body is the state machine <see cref="RefreshSearchMatchesStateMachine"/>; this starts it as the compiler would.</summary>
    [AsyncStateMachine(typeof(RefreshSearchMatchesStateMachine))]
    private Task RefreshSearchMatchesAsync()
    {
        RefreshSearchMatchesStateMachine stateMachine = default;
        stateMachine.owner = this;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.resumePoint = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>The query scope of one search run.</summary>
    private sealed class SearchQueryScope
    {
        public MainWindow window = null!;
        public string query = string.Empty;
        public SearchQueryMatcher.SearchPickSelection? pickSelection;
        public bool perNameGrouping;
        public CancellationTokenSource cts = null!;
    }

    /// <summary>The filter scope: the source rows and everything the background filter reads.</summary>
    private sealed class SearchFilterScope
    {
        public SearchQueryScope queryScope = null!;
        public IReadOnlyList<ScanNode> source = Array.Empty<ScanNode>();
        public bool usingDirectCatalog;
        public bool allIndexedRootsComplete;
        public Func<ScanNode, bool> predicate = null!;
        public bool useLegacyUiOverlay;
        public List<ScanNode> liveUpserts = [];
        public HashSet<string> liveUpsertPaths = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> liveDeletedPrefixes = new(StringComparer.OrdinalIgnoreCase);

        internal void SetAllIndexedRootsComplete(bool complete)
        {
            allIndexedRootsComplete = complete;
        }

        /// <summary>
        /// Runs on the thread pool. The secondary filters (size, type, rule-only) read WPF
        /// controls, so they stay on the view built by CreateFilteredView (FilterNode).
        /// </summary>
        internal List<ScanNode> Filter()
        {
            CancellationToken token = queryScope.cts.Token;
            // The direct catalogue search already applied pick: and per:name; a second pick over
            // its rows would drop them (the 2nd newest of one row is none).
            SearchQueryMatcher.SearchPickSelection? pick = usingDirectCatalog ? null : queryScope.pickSelection;
            var scope = new FilterAccumulator
            {
                result = new List<ScanNode>(),
                perNameCandidates = new Dictionary<string, List<ScanNode>>(StringComparer.OrdinalIgnoreCase)
            };

            int checkedRows = 0;
            foreach (ScanNode node in source)
            {
                if ((++checkedRows & 1023) == 0)
                {
                    token.ThrowIfCancellationRequested();
                }

                // Live upserts replace the snapshot row of the same path; deleted prefixes hide
                // the rows at or below them.
                if (useLegacyUiOverlay && (liveUpsertPaths.Contains(node.FullPath) || liveDeletedPrefixes.Any(prefix => IndexStore.IsSameOrParent(prefix, node.FullPath))))
                {
                    continue;
                }

                if (!Add(ref scope, node, pick))
                {
                    break;
                }
            }

            if (useLegacyUiOverlay)
            {
                foreach (ScanNode node in liveUpserts)
                {
                    if (!liveDeletedPrefixes.Any(prefix => IndexStore.IsSameOrParent(prefix, node.FullPath)) && !Add(ref scope, node, pick))
                    {
                        break;
                    }
                }
            }

            token.ThrowIfCancellationRequested();
            if (pick is null)
            {
                return scope.result;
            }

            return queryScope.perNameGrouping
                ? SearchResultPicker.ApplyPerNameSelection(SearchResultPicker.FlattenPerNameCandidates(scope.perNameCandidates), pick)
                : SearchResultPicker.ApplyFinalSelection(scope.result, pick);
        }

        // False once the uncapped-by-pick result is full, which ends the scan.
        private bool Add(ref FilterAccumulator scope, ScanNode node, SearchQueryMatcher.SearchPickSelection? pick)
        {
            if (!predicate(node))
            {
                return true;
            }

            if (pick is null)
            {
                scope.result.Add(node);
                return scope.result.Count < MaxInteractiveSearchResults;
            }

            if (queryScope.perNameGrouping)
            {
                SearchResultPicker.AddCandidatePerName(scope.perNameCandidates, node, pick);
            }
            else
            {
                SearchResultPicker.AddCandidate(scope.result, node, pick);
            }
            return true;
        }
    }

    /// <summary>The preview scope: early fast-index rows shown before the full search ends.</summary>
    private sealed class SearchPreviewScope
    {
        public SearchFilterScope filterScope = null!;
        public Dictionary<string, ScanNode>? pathPreview;

        /// <summary>Called on the UI thread with early rows of one root.</summary>
        internal void ShowEarlyRows(IReadOnlyList<ScanNode> rows)
        {
            SearchQueryScope queryScope = filterScope.queryScope;
            MainWindow window = queryScope.window;
            // Only the current, uncancelled search whose text is still in the box may paint.
            if (pathPreview is null
                || queryScope.cts.IsCancellationRequested
                || window._searchFilterCts != queryScope.cts
                || !string.Equals(queryScope.query, window.SearchTextBox.Text, StringComparison.Ordinal))
            {
                return;
            }

            foreach (ScanNode node in rows)
            {
                if (pathPreview.Count >= MaxInteractiveSearchResults)
                {
                    break;
                }
                pathPreview[node.FullPath] = node;
            }

            List<ScanNode> preview = pathPreview.Values.ToList();
            if (window._view is not null
                && QuickSearchPresentation.AreSameRows(window._view.Cast<object>().OfType<ScanNode>(), preview))
            {
                window.UpdateMatchCount(preview.Count);
            }
            else
            {
                window.SetActiveView(
                    window.CreateFilteredView(preview),
                    preview.Count,
                    preview.Count == 0 ? 0 : preview.Max(x => x.SizeBytes));
            }
            window.StatusText.Text = "Showing fast matches — verifying index…";
        }
    }

    /// <summary>The per-search scope of TrySearchAllIndexedSidecarsAsync; SearchRootStateMachine searches one root.</summary>
    private sealed partial class AllIndexedSidecarSearch
    {
        public MainWindow window = null!;
        public string query = string.Empty;
        public SearchQueryMatcher.SearchPickSelection? pickSelection;
        public Action<IReadOnlyList<ScanNode>>? onEarlyPathResults;
        public int maxResults;
        public Func<ScanNode, bool>? candidateFilter;
        public CancellationToken cancellationToken;
        public SemaphoreSlim rootSearchGate = null!;

        /// <summary>FastNtfsIndex calls this on a pool thread; the rows go to the UI thread.</summary>
        internal void PostEarlyRows(IReadOnlyList<ScanNode> rows)
        {
            var post = new EarlyRowsPost { search = this, rows = rows };
            window.Dispatcher.BeginInvoke(new Action(post.Deliver));
        }

        /// <summary>Searches one root (state machine <see cref="SearchRootStateMachine"/>): (index, merged rows, complete).</summary>
        [AsyncStateMachine(typeof(SearchRootStateMachine))]
        internal Task<(int folderIndex, IReadOnlyList<ScanNode>? rows, bool complete)> SearchRootAsync(IndexedFolderSettings folder, int index)
        {
            SearchRootStateMachine stateMachine = default;
            stateMachine.owner = this;
            stateMachine.folder = folder;
            stateMachine.index = index;
            stateMachine.builder = AsyncTaskMethodBuilder<(int, IReadOnlyList<ScanNode>, bool)>.Create();
            stateMachine.resumePoint = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task!;
        }
    }
}
