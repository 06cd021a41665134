/*
 * Main window code-behind that wires scanning, cleanup, indexing and search services to the UI and
 * the timers that drive them. The constructor loads rules and settings, subscribes to index and
 * live-monitor events, hooks each timer's Tick, and creates the tray icon last. Closing either
 * hides the window to the tray or stops all timers and cancels outstanding work, and Closed then
 * disposes the remaining services. Quick Search over all indexed locations uses one cached
 * snapshot that is loaded in the background; a generation counter keeps a load that finishes after
 * an invalidation from being cached. `_exitRequested` is shared state: the session-ending handler
 * sets it, and Closing, the fast-index handlers and cache invalidation read it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public partial class MainWindow : Window
{
    private readonly FolderSpaceDetective.Services.FolderScanner _scanner = new();
    private readonly FolderSpaceDetective.Services.CleanupService _cleanup = new();
    private readonly RuleStore _ruleStore = new();
    private readonly SettingsStore _settingsStore = new();
    private readonly IndexStore _indexStore = new();
    private readonly FolderSpaceDetective.Services.FolderPathAutocompleteService _pathAutocomplete;
    private readonly FolderSpaceDetective.Services.AllIndexedSearchService _allIndexedSearchService;
    private readonly FolderSpaceDetective.Services.FolderSpaceLicenseManager _licenseManager = new();
    private readonly FolderSpaceDetective.Services.IndexServiceClient _indexServiceClient = new();
    private readonly FolderSpaceDetective.Services.IndexLiveMonitorService _liveIndexMonitor;
    private readonly FolderSpaceDetective.Services.IndexRefreshHandoffService _refreshHandoff;
    private readonly FolderSpaceDetective.Services.FastNtfsIndex _fastNtfsIndex = new();
    private FolderSpaceDetective.Services.TrayIconService? _trayIconService;
    /// <summary>
    /// These DispatcherTimers run their Tick handlers on the UI thread. Closing stops each of them
    /// before cancelling pending work.
    /// </summary>
    private readonly DispatcherTimer _backgroundIndexTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly DispatcherTimer _liveCacheRebuildTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _liveCurrentViewRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DispatcherTimer _liveUiDrainTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly LiveIndexUiCoalescer _liveUiCoalescer = new();
    private readonly SemaphoreSlim _backgroundIndexGate = new(1, 1);
    private readonly GlobalHotkeyService _globalHotkeyService = new();
    private List<CleanupRule> _rules = new();
    private AppSettings _settings = new();
    private ScanNode? _root;
    private ScanNode? _current;
    private ICollectionView? _view;
    private ICollectionView? _baseView;
    private string? _gridSortMemberPath;
    private ListSortDirection? _gridSortDirection;
    private IReadOnlyList<ScanNode> _viewItems = Array.Empty<ScanNode>();
    /// <summary>
    /// Replaced per search, and cancelled on close so that an in-flight filter stops.
    /// </summary>
    private CancellationTokenSource? _searchFilterCts;
    private DateTime _lastSearchTextChangedUtc = DateTime.MinValue;
    private string? _completeQuickSearchQuery;
    /// <summary>
    /// Cleared together with `_completeQuickSearchQuery` whenever Quick Search mode is entered.
    /// </summary>
    private IReadOnlyList<ScanNode>? _completeQuickSearchCandidates;
    private readonly DispatcherTimer _searchDebounceTimer = new() { Interval = TimeSpan.FromMilliseconds(140) };
    private readonly DispatcherTimer _liveSearchRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly DispatcherTimer _activeSearchExistenceTimer = new() { Interval = TimeSpan.FromMilliseconds(750) };
    private bool _searchRefreshPendingAfterLiveChange;
    private bool _suppressSearchTextChanged;
    private bool _activeSearchExistenceCheckRunning;
    private const int PeriodicSearchExistenceCheckLimit = 512;
    private const int MaxInteractiveSearchResults = 5000;
    private CancellationTokenSource? _scanCts;
    private readonly string? _initialPath;
    private long _largestVisibleBytes;
    private bool _updatingViewOptions;
    private bool _isForegroundScanning;
    private bool _exitRequested;
    private CancellationTokenSource? _backgroundIndexCts;
    private CancellationTokenSource? _pathSuggestionCts;
    private readonly DispatcherTimer _pathSuggestionTimer = new() { Interval = TimeSpan.FromMilliseconds(140) };
    private bool _suppressPathAutocomplete;
    private bool _allIndexedMode;
    private bool _demoActive;
    /// <summary>
    /// Cached result of the last load that finished without being cancelled or outdated; null means
    /// the next caller must load again.
    /// </summary>
    private FolderSpaceDetective.Services.AllIndexedSearchSnapshot? _allIndexedSnapshot;
    /// <summary>
    /// In-flight load that concurrent callers of EnsureAllIndexedSearchSnapshotAsync await instead
    /// of starting a second load.
    /// </summary>
    private Task<FolderSpaceDetective.Services.AllIndexedSearchSnapshot>? _allIndexedLoadTask;
    private CancellationTokenSource? _allIndexedLoadCts;
    /// <summary>
    /// Bumped on every invalidation or drop. A load captures the value at its start and caches its
    /// result only if the value has not changed by the time it finishes.
    /// </summary>
    private int _allIndexedCacheGeneration;
    private const int MaxLegacyLiveOverlayPaths = 4096;
    private int _liveOverlayGeneration;
    private int _pendingLiveViewChangeCount;
    private bool _liveCurrentViewRefreshRunning;
    private bool _liveCurrentViewRefreshPending;
    /// <summary>
    /// Keys are paths compared case-insensitively, so paths differing only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, ScanNode> _liveIndexUpserts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _liveIndexDeletedPrefixes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _liveMonitorRefreshes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _pendingAutomaticIndexRepairs = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _automaticIndexRecoveryTimer = new() { Interval = TimeSpan.FromSeconds(45) };
    private readonly CancellationTokenSource _liveMonitorRepairCts = new();
    private readonly bool _skipStartupLiveMonitoring;
    private readonly bool _skipStartupAutocompleteWarm;
    private readonly bool _skipStartupBackgroundRefresh;
    /// <summary>
    /// Starts at construction time and is refreshed on any key or mouse press in the window.
    /// </summary>
    private DateTime _lastIndexRecoveryUserActivityUtc = DateTime.UtcNow;
    private DateTime _lastLiveFolderViewRefreshUtc = DateTime.MinValue;

    public MainWindow(string? initialPath = null, bool skipStartupLiveMonitoring = false, bool skipStartupAutocompleteWarm = false, bool skipStartupBackgroundRefresh = false)
    {
        _skipStartupLiveMonitoring = skipStartupLiveMonitoring;
        _skipStartupAutocompleteWarm = skipStartupAutocompleteWarm;
        _skipStartupBackgroundRefresh = skipStartupBackgroundRefresh;
        // The injected fields are readonly and depend on `_indexStore`, so they are constructed
        // right after InitializeComponent and inside the constructor.
        InitializeComponent();
        Title = "Folder Space Detective " + AppVersion.DisplayWithPrefix;
        _pathAutocomplete = new FolderSpaceDetective.Services.FolderPathAutocompleteService(_indexStore);
        _allIndexedSearchService = new FolderSpaceDetective.Services.AllIndexedSearchService(_indexStore);
        _liveIndexMonitor = new FolderSpaceDetective.Services.IndexLiveMonitorService(_indexStore, _scanner, _indexServiceClient);
        _refreshHandoff = new FolderSpaceDetective.Services.IndexRefreshHandoffService(_scanner, _indexServiceClient);
            // BeginInvoke queues the work asynchronously at Background priority, so the event
            // handler never touches controls on the thread that raised the event.
            _fastNtfsIndex.Changed += (_, _) =>
            {
                // After exit has been requested, no more UI work is queued.
                if (_exitRequested) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateFastSearchHealth();
                    QueueLiveSearchRefresh();
                }), DispatcherPriority.Background);
            };
            _fastNtfsIndex.Status += (_, _) =>
            {
                if (_exitRequested) return;
                Dispatcher.BeginInvoke(new Action(UpdateFastSearchHealth), DispatcherPriority.Background);
            };
        _liveIndexMonitor.IndexUpdated += LiveIndexMonitor_IndexUpdated;
        _liveIndexMonitor.BulkIndexUpdated += LiveIndexMonitor_BulkIndexUpdated;
        _liveIndexMonitor.StatusChanged += LiveIndexMonitor_StatusChanged;
        _liveIndexMonitor.FullRefreshRequired += LiveIndexMonitor_FullRefreshRequired;
        _liveIndexMonitor.CheckpointSaved += LiveIndexMonitor_CheckpointSaved;
        _liveCacheRebuildTimer.Tick += LiveCacheRebuildTimer_Tick;
        _liveCurrentViewRefreshTimer.Tick += LiveCurrentViewRefreshTimer_Tick;
        _liveUiDrainTimer.Tick += LiveUiDrainTimer_Tick;
        // Rules and settings must be loaded before the calls below, which read `_settings`, for
        // example the size-coloring menu check.
        _rules = _ruleStore.Load();
        _settings = _settingsStore.Load();
        UpdateFastSearchHealth();
        ConfigureViewOptions(UseRecursiveDefaultView);
        UpdateDefaultViewMenuChecks();
        SizeColorMenuItem.IsChecked = _settings.SizeColoringEnabled;
        ApplyGridColumnVisibilitySettings();
        ApplyResponsiveGridColumnLayout();
        UpdateLicensePresentation();
        _initialPath = initialPath;

        _backgroundIndexTimer.Tick += BackgroundIndexTimer_Tick;
        _automaticIndexRecoveryTimer.Tick += AutomaticIndexRecoveryTimer_Tick;
        _pathSuggestionTimer.Tick += PathSuggestionTimer_Tick;
        _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
        _liveSearchRefreshTimer.Tick += LiveSearchRefreshTimer_Tick;
        _activeSearchExistenceTimer.Tick += ActiveSearchExistenceTimer_Tick;
        Activated += MainWindow_Activated;
        // Preview events tunnel to the window before child controls handle them, so any key or
        // mouse press counts as user activity.
        PreviewKeyDown += (_, _) => _lastIndexRecoveryUserActivityUtc = DateTime.UtcNow;
        PreviewMouseDown += (_, _) => _lastIndexRecoveryUserActivityUtc = DateTime.UtcNow;

        Loaded += MainWindow_Loaded;
        SourceInitialized += MainWindow_SourceInitialized;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        // Subscribes to an application-wide event; MainWindow_Closed unsubscribes so the
        // application no longer references this window.
        System.Windows.Application.Current.SessionEnding += Application_SessionEnding;
        // Runs last because UpdateTrayIconVisibility reads the loaded settings.
        InitializeTrayIcon();
    }

    private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        // Setting this flag makes MainWindow_Closing take the full shutdown path instead of hiding
        // to the tray, so the window really closes when the session ends.
        _exitRequested = true;
    }

    private async void MainWindow_Activated(object? sender, EventArgs e)
    {
        // Re-checks on every activation that the rows of an active Quick Search still exist,
        // scanning all of them rather than a limited subset.
        await VerifyActiveQuickSearchRowsExistAsync(forceFullScan: true);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // With close-to-tray enabled, a user close is cancelled and the window is hidden. Only an
        // explicit exit or a session end reaches the cleanup below.
        if (!_exitRequested && _settings.CloseToTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        // Timers are stopped before tokens are cancelled, so no tick can start new work after
        // cancellation.
        _backgroundIndexTimer.Stop();
        _automaticIndexRecoveryTimer.Stop();
        _liveCacheRebuildTimer.Stop();
        _liveCurrentViewRefreshTimer.Stop();
        _liveUiDrainTimer.Stop();
        _liveIndexMonitor.StopAll();
        // The fast NTFS index is disposed here, while the live monitor, hotkey and tray are
        // disposed later in MainWindow_Closed.
        _fastNtfsIndex.Dispose();
        _backgroundIndexCts?.Cancel();
        _liveMonitorRepairCts.Cancel();
        _pathSuggestionCts?.Cancel();
        _pathSuggestionTimer.Stop();
        _searchFilterCts?.Cancel();
        _searchDebounceTimer.Stop();
        _liveSearchRefreshTimer.Stop();
        _activeSearchExistenceTimer.Stop();
        _allIndexedLoadCts?.Cancel();
        _scanCts?.Cancel();
        // App use is recorded only on a real close, not when the window is hidden to the tray.
        _licenseManager.RecordAppUse();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        System.Windows.Application.Current.SessionEnding -= Application_SessionEnding;
        _globalHotkeyService.Dispose();
        _liveIndexMonitor.Dispose();
        _trayIconService?.Dispose();
        _trayIconService = null;
    }

    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // SourceInitialized fires once the window handle exists, which a hotkey registration bound
        // to this window needs. Startup failures are silent.
        ApplyGlobalSearchHotkey(showError: false);
    }

    private void InitializeTrayIcon()
    {
        // `??=` guarantees one tray service per window. Each callback marshals to the dispatcher
        // with BeginInvoke before touching the window.
        _trayIconService ??= new FolderSpaceDetective.Services.TrayIconService(
            () => Dispatcher.BeginInvoke(new Action(ShowSearchFromHotkey)),
            () => Dispatcher.BeginInvoke(new Action(() => ShowMainWindow(focusSearch: false))),
            () => Dispatcher.BeginInvoke(new Action(ExitApplication)));
        UpdateTrayIconVisibility();
    }

    private void UpdateTrayIconVisibility()
    {
        if (_trayIconService is null)
            return;

        // The icon shows whenever either tray setting is on or the window is hidden, so a hidden
        // window stays reachable. Example: both settings off and the window visible means no icon.
        _trayIconService.Visible = _settings.CloseToTray || _settings.StartWithWindowsMinimized || !IsVisible;
    }

    private bool ApplyGlobalSearchHotkey(bool showError)
    {
        // The previous registration is always removed first, so re-applying after a settings
        // change replaces the old shortcut rather than adding another.
        _globalHotkeyService.Unregister();
        if (!_settings.GlobalSearchHotkeyEnabled)
            return true;

        if (_globalHotkeyService.Register(this, _settings.GlobalSearchHotkey, ShowSearchFromHotkey, out var error))
            return true;

        // Only callers that pass showError, presumably from settings, get the warning dialog; the
        // startup call stays silent.
        if (showError)
        {
            System.Windows.MessageBox.Show(this,
                error + "\n\nChoose a different shortcut in Tools > Quick Access & Startup.",
                "Global Search Shortcut",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        return false;
    }

    private void ShowSearchFromHotkey()
    {
        ShowMainWindow(focusSearch: true);
        // Discarding the task is harmless because EnterAllIndexedSearchModeAsync finishes
        // synchronously and returns a completed task.
        if (!_allIndexedMode)
            _ = EnterAllIndexedSearchModeAsync();
    }

    private void ShowMainWindow(bool focusSearch)
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Focus();
        UpdateTrayIconVisibility();

        // Resume the coalesced UI drain and any queued current-folder refresh
        // when the window is brought back into view.
        if (!_liveUiDrainTimer.IsEnabled)
            _liveUiDrainTimer.Start();
        // A queued current-folder refresh resumes only when the window is shown for browsing. A
        // hotkey-driven show goes straight to search.
        if (!focusSearch && _liveCurrentViewRefreshPending && !_liveCurrentViewRefreshTimer.IsEnabled)
            _liveCurrentViewRefreshTimer.Start();

        if (focusSearch)
        {
            // Deferred at Input priority so focus and selection apply after the Show and Activate
            // calls above have been processed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
            }), DispatcherPriority.Input);
        }
    }

    private async Task WarmAllIndexedSearchCacheAsync()
    {
        // Warm-up runs only with Pro features and at least one enabled indexed folder.
        if (!_licenseManager.HasProFeatures) return;
        if (!_settings.IndexedFolders.Any(x => x.Enabled)) return;
        try
        {
            await EnsureAllIndexedSearchSnapshotAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private async Task WarmPathAutocompleteCacheAsync()
    {
        // Same gating as the snapshot warm-up, plus the UseSavedIndexes setting.
        if (!_licenseManager.HasProFeatures || !_settings.UseSavedIndexes || !_settings.IndexedFolders.Any(x => x.Enabled)) return;
        try
        {
            await _pathAutocomplete.WarmSavedIndexCacheAsync(_settings.IndexedFolders);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private async Task<FolderSpaceDetective.Services.AllIndexedSearchSnapshot> EnsureAllIndexedSearchSnapshotAsync(bool forceReload = false)
    {
        // forceReload skips only the cached snapshot. An in-flight load is still awaited and
        // reused, even when a reload was requested.
        if (!forceReload && _allIndexedSnapshot is not null)
            return _allIndexedSnapshot;

        if (_allIndexedLoadTask is not null)
            return await _allIndexedLoadTask;

        // The generation and copies of the settings and rules are captured on the UI thread, so
        // the background load works on a fixed copy even if settings change meanwhile.
        var generation = _allIndexedCacheGeneration;
        var configured = _settings.IndexedFolders
            .Select(x => new FolderSpaceDetective.Models.IndexedFolderSettings { Path = x.Path, Enabled = x.Enabled })
            .ToList();
        var rules = _rules.ToList();
        var excludedFolders = _settings.ExcludedFolders.ToList();
        var excludeRecycleBin = _settings.ExcludeWindowsRecycleBin;

        // Cancels any earlier load whose token source is still referenced before starting this
        // one.
        _allIndexedLoadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _allIndexedLoadCts = cts;
        // Task.Run moves the load off the UI thread. The same token is passed both to Task.Run and
        // to LoadAsync.
        var load = Task.Run(async () => await _allIndexedSearchService.LoadAsync(configured, rules, excludedFolders, excludeRecycleBin, cts.Token), cts.Token);
        _allIndexedLoadTask = load;
        try
        {
            var snapshot = await load;
            // A stale result still goes back to its caller but is not cached. Example: generation
            // 3 is captured, an invalidation during the load bumps it to 4, and because 3 != 4
            // `_allIndexedSnapshot` stays null.
            if (cts.IsCancellationRequested || generation != _allIndexedCacheGeneration)
                return snapshot;
            _allIndexedSnapshot = snapshot;
            // Runs only for a snapshot that is kept. It saves progress estimates, then lets the
            // index store drop recent roots that are not enabled and monitored.
            HydrateIndexProgressEstimates(snapshot);
            var activeRoots = _settings.IndexedFolders
                .Where(x => x.Enabled && x.MonitorChanges)
                .Select(x => x.Path);
            _indexStore.ReleaseRecentRootsExcept(activeRoots);
            return snapshot;
        }
        finally
        {
            // Fields are cleared only if they still point at this load, because an invalidation
            // may already have reset or replaced them.
            if (ReferenceEquals(_allIndexedLoadTask, load))
                _allIndexedLoadTask = null;
            if (ReferenceEquals(_allIndexedLoadCts, cts))
                _allIndexedLoadCts = null;
            cts.Dispose();
        }
    }

    private void HydrateIndexProgressEstimates(FolderSpaceDetective.Services.AllIndexedSearchSnapshot snapshot)
    {
        var changed = false;
        foreach (var configured in _settings.IndexedFolders.Where(x => x.Enabled))
        {
            // Folders missing from the snapshot keep their previously stored estimates.
            if (!snapshot.TryGetFolder(configured.Path, out var cached) || cached is null)
                continue;
            var node = cached.Node;
            // Values are clamped at zero. The folder figure is FolderCount plus one, so a node
            // with FolderCount 9 stores 10.
            var fileCount = Math.Max(0, node.FileCount);
            var folderCount = Math.Max(0, node.FolderCount + 1);
            var bytes = Math.Max(0, node.SizeBytes);
            if (configured.LastKnownFileCount == fileCount
                && configured.LastKnownFolderCount == folderCount
                && configured.LastKnownBytes == bytes)
            {
                continue;
            }

            configured.LastKnownFileCount = fileCount;
            configured.LastKnownFolderCount = folderCount;
            configured.LastKnownBytes = bytes;
            changed = true;
        }

        // Settings are written to disk only when at least one estimate actually changed, so an
        // unchanged reload causes no write.
        if (changed)
            _settingsStore.Save(_settings);
    }

    private void InvalidateAllIndexedSearchCache()
    {
        // Captured before any state changes, so a Quick Search in progress with text re-runs
        // against the fresh data.
        var wasActive = _allIndexedMode && !_exitRequested;
        // Bumping the generation keeps any load still in progress from caching its now outdated
        // snapshot.
        _allIndexedCacheGeneration++;
        _allIndexedSnapshot = null;
        _allIndexedLoadCts?.Cancel();
        _allIndexedLoadCts = null;
        _allIndexedLoadTask = null;
        _pathAutocomplete.InvalidateCaches();
        if (wasActive && !string.IsNullOrWhiteSpace(SearchTextBox.Text))
            QueueLiveSearchRefresh();
        if (!_exitRequested)
            Dispatcher.BeginInvoke(new Func<Task>(WarmPathAutocompleteCacheAsync), DispatcherPriority.Background);
    }

    private Task EnterAllIndexedSearchModeAsync()
    {
        // Without Pro features the mode is left unchanged and only the status text explains why.
        if (!_licenseManager.HasProFeatures)
        {
            StatusText.Text = "Quick Search needs an available saved index. Persistent indexing is a Pro feature.";
            return Task.CompletedTask;
        }

        _allIndexedMode = true;
        _completeQuickSearchCandidates = null;
        _completeQuickSearchQuery = null;
        ApplyAllIndexedScopeUi();
        ScanProgressBar.Visibility = Visibility.Collapsed;

        // Entering Quick Search is metadata-driven: drop any detailed snapshot
        // and show summary totals from the saved index settings.
        DropDetailedAllIndexedSnapshot();
        // Starts from an empty grid. Results appear only once a search runs.
        _viewItems = Array.Empty<ScanNode>();
        _baseView = CreateFilteredView(new List<ScanNode>());
        SetActiveView(_baseView, knownCount: 0, knownLargestBytes: 0);
        ApplyQuickSearchSummaryFromIndexMetadata();
        StatusText.Text = "Quick Search ready — type to search all indexed locations.";
        // Existing text in the search box is searched at once, without waiting for the debounce.
        if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
            ScheduleSearchFilter(immediate: true, showSearchingStatus: true);
        return Task.CompletedTask;
    }

    private void DropDetailedAllIndexedSnapshot()
    {
        // Unlike InvalidateAllIndexedSearchCache, this also discards the pending live-index
        // overlays and stops their rebuild timer, but it leaves the autocomplete caches in place.
        _allIndexedCacheGeneration++;
        _allIndexedSnapshot = null;
        _allIndexedLoadCts?.Cancel();
        _allIndexedLoadCts = null;
        _allIndexedLoadTask = null;
        _liveIndexUpserts.Clear();
        _liveIndexDeletedPrefixes.Clear();
        // Bumping the overlay generation marks any overlay work already queued as outdated.
        _liveOverlayGeneration++;
        _liveCacheRebuildTimer.Stop();
    }

    private void ApplyQuickSearchSummaryFromIndexMetadata()
    {
        var enabledRoots = _settings.IndexedFolders.Where(x => x.Enabled).ToList();
        // Stored totals are per root and are not summed, so figures appear only when exactly one
        // root is enabled. Example: two enabled roots show dashes in all three fields.
        if (enabledRoots.Count == 1)
        {
            var configured = enabledRoots[0];
            // Zero, meaning no estimate recorded yet, shows as a dash instead of 0.
            TotalSizeText.Text = configured.LastKnownBytes > 0 ? FolderSpaceDetective.Models.FileSizeFormatter.Format(configured.LastKnownBytes) : "—";
            FileCountText.Text = configured.LastKnownFileCount > 0 ? configured.LastKnownFileCount.ToString("N0") : "—";
            FolderCountText.Text = configured.LastKnownFolderCount > 0 ? configured.LastKnownFolderCount.ToString("N0") : "—";
        }
        else
        {
            TotalSizeText.Text = "—";
            FileCountText.Text = "—";
            FolderCountText.Text = "—";
        }
        // Rule size is always blank in this metadata-only summary.
        RuleSizeText.Text = "—";
    }
}
