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

    /// <summary>The body is the state machine <see cref="cw"/>; this starts it as the compiler would.</summary>
    [AsyncStateMachine(typeof(cw))]
    private Task RefreshSearchMatchesAsync()
    {
        cw stateMachine = default;
        stateMachine.aku = this;
        stateMachine.akt = AsyncTaskMethodBuilder.Create();
        stateMachine.aks = -1;
        stateMachine.akt.Start(ref stateMachine);
        return stateMachine.akt.Task;
    }

    /// <summary>The query scope of one search run.</summary>
    private sealed class an
    {
        public MainWindow aci = null!;
        public string query = string.Empty;
        public SearchQueryMatcher.SearchPickSelection? pickSelection;
        public bool perNameGrouping;
        public CancellationTokenSource cts = null!;
    }

    /// <summary>The filter scope: the source rows and everything the background filter reads.</summary>
    private sealed class ao
    {
        public an ack = null!;
        public IReadOnlyList<ScanNode> source = Array.Empty<ScanNode>();
        public bool usingDirectCatalog;
        public bool allIndexedRootsComplete;
        public Func<ScanNode, bool> predicate = null!;
        public bool useLegacyUiOverlay;
        public List<ScanNode> liveUpserts = [];
        public HashSet<string> liveUpsertPaths = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> liveDeletedPrefixes = new(StringComparer.OrdinalIgnoreCase);

        internal void acl(bool complete)
        {
            allIndexedRootsComplete = complete;
        }

        /// <summary>
        /// Runs on the thread pool. The secondary filters (size, type, rule-only) read WPF
        /// controls, so they stay on the view built by CreateFilteredView (FilterNode).
        /// </summary>
        internal List<ScanNode> acm()
        {
            CancellationToken token = ack.cts.Token;
            // The direct catalogue search already applied pick: and per:name; a second pick over
            // its rows would drop them (the 2nd newest of one row is none).
            SearchQueryMatcher.SearchPickSelection? pick = usingDirectCatalog ? null : ack.pickSelection;
            var scope = new aq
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

            return ack.perNameGrouping
                ? SearchResultPicker.ApplyPerNameSelection(SearchResultPicker.FlattenPerNameCandidates(scope.perNameCandidates), pick)
                : SearchResultPicker.ApplyFinalSelection(scope.result, pick);
        }

        // False once the uncapped-by-pick result is full, which ends the scan.
        private bool Add(ref aq scope, ScanNode node, SearchQueryMatcher.SearchPickSelection? pick)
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

            if (ack.perNameGrouping)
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
    private sealed class ap
    {
        public ao acn = null!;
        public Dictionary<string, ScanNode>? pathPreview;

        /// <summary>Called on the UI thread with early rows of one root.</summary>
        internal void aco(IReadOnlyList<ScanNode> rows)
        {
            an queryScope = acn.ack;
            MainWindow window = queryScope.aci;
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

    /// <summary>The per-search scope of TrySearchAllIndexedSidecarsAsync; lw searches one root.</summary>
    private sealed partial class ar
    {
        public MainWindow acp = null!;
        public string query = string.Empty;
        public SearchQueryMatcher.SearchPickSelection? pickSelection;
        public Action<IReadOnlyList<ScanNode>>? onEarlyPathResults;
        public int maxResults;
        public Func<ScanNode, bool>? candidateFilter;
        public CancellationToken cancellationToken;
        public SemaphoreSlim rootSearchGate = null!;

        /// <summary>FastNtfsIndex calls this on a pool thread; the rows go to the UI thread.</summary>
        internal void acs(IReadOnlyList<ScanNode> rows)
        {
            var post = new au { acw = this, rows = rows };
            acp.Dispatcher.BeginInvoke(new Action(post.acx));
        }

        /// <summary>Searches one root (state machine <see cref="lw"/>): (index, merged rows, complete).</summary>
        [AsyncStateMachine(typeof(lw))]
        internal Task<(int folderIndex, IReadOnlyList<ScanNode>? rows, bool complete)> SearchRootAsync(IndexedFolderSettings folder, int index)
        {
            lw stateMachine = default;
            stateMachine.cmr = this;
            stateMachine.folder = folder;
            stateMachine.index = index;
            stateMachine.cmq = AsyncTaskMethodBuilder<(int, IReadOnlyList<ScanNode>, bool)>.Create();
            stateMachine.cmp = -1;
            stateMachine.cmq.Start(ref stateMachine);
            return stateMachine.cmq.Task!;
        }
    }
}
