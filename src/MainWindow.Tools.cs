using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public partial class MainWindow : Window
{
    /// <summary>
    /// Row backgrounds for size tiers 1 (low) to 4 (very high).
    /// </summary>
    private static readonly Brush[] SizeTierBrushes = new[] { "#FFFFF8DC", "#FFFFEDA8", "#FFFFD59A", "#FFFFB8B0" }
        .Select(color =>
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return (Brush)brush;
        })
        .ToArray();

    private async void ExcludedFoldersMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ExcludedFoldersWindow(_settings) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        _settings.ExcludedFolders = dialog.ExcludedFolders.ToList();
        _settings.ExcludeWindowsRecycleBin = dialog.ExcludeWindowsRecycleBin;
        _settingsStore.Save(_settings);
        // Exclusions feed the all-indexed snapshot, autocomplete and the search candidates; this
        // also re-runs an active Quick Search.
        InvalidateAllIndexedSearchCache();

        // A scanned tree is pruned as a loaded saved index is, and a current folder that is now
        // excluded falls back to the root.
        if (!_allIndexedMode && _root is not null)
        {
            PathExclusionService.ApplyToTree(_root, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin);
            if (_current is null || PathExclusionService.IsExcluded(_current.FullPath, _settings.ExcludedFolders, _settings.ExcludeWindowsRecycleBin))
                _current = _root;
            ShowCurrentNode();
            UpdateSummary();
        }

        StatusText.Text = "Excluded folders saved.";
        // The live monitor takes the new exclusions too.
        await ConfigureLiveIndexMonitoringAsync();
    }

    private void QuickAccessSettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new QuickAccessSettingsWindow(_settings) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        _settings.GlobalSearchHotkeyEnabled = dialog.GlobalSearchHotkeyEnabled;
        _settings.GlobalSearchHotkey = dialog.GlobalSearchHotkey;
        _settings.CycleViewHotkey = dialog.CycleViewHotkey;
        _settings.CycleTypeHotkey = dialog.CycleTypeHotkey;
        _settings.ToggleRuleMatchesHotkey = dialog.ToggleRuleMatchesHotkey;
        _settings.RevealSelectedHotkey = dialog.RevealSelectedHotkey;
        _settings.OpenSelectedHotkey = dialog.OpenSelectedHotkey;
        _settings.FocusPathHotkey = dialog.FocusPathHotkey;
        _settings.FocusFindHotkey = dialog.FocusFindHotkey;
        _settings.FocusGridHotkey = dialog.FocusGridHotkey;
        _settings.GoUpHotkey = dialog.GoUpHotkey;
        _settings.OpenFolderInFsdHotkey = dialog.OpenFolderInFsdHotkey;
        _settings.CloseToTray = dialog.CloseToTray;
        _settings.StartWithWindowsMinimized = dialog.StartWithWindowsMinimized;
        _settingsStore.Save(_settings);

        // The in-app shortcuts are read from _settings on each key press; only the global one
        // has to be registered again.
        ApplyGlobalSearchHotkey(showError: true);
        StatusText.Text = "Quick access settings saved.";
        try
        {
            StartupRegistrationService.Apply(_settings.StartWithWindowsMinimized);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Windows startup setting could not be applied: " + ex.Message;
        }

        UpdateTrayIconVisibility();
    }

    private async void IndexingSettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new IndexingSettingsWindow(_settings) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        // Edited copies go back into the existing entries, so journal checkpoints and refresh
        // times recorded while the dialog was open are kept; new folders are added as they are.
        var folders = new List<IndexedFolderSettings>();
        foreach (var edited in dialog.IndexedFolders)
        {
            var existing = _settings.IndexedFolders.FirstOrDefault(x => string.Equals(x.Path, edited.Path, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                folders.Add(edited);
                continue;
            }

            existing.Enabled = edited.Enabled;
            existing.RefreshInterval = edited.RefreshInterval;
            existing.RefreshIfOverdueOnStartup = edited.RefreshIfOverdueOnStartup;
            existing.MonitorChanges = edited.MonitorChanges;
            folders.Add(existing);
        }

        _settings.IndexedFolders = folders;
        _settings.UseSavedIndexes = dialog.UseSavedIndexes;
        _settings.BackgroundIndexRefreshEnabled = dialog.BackgroundIndexRefreshEnabled;
        _settingsStore.Save(_settings);

        // As after a saved index: reset the live overlay and the all-indexed caches, then start the
        // fast catalogue for new volumes, live monitoring and the background timer again.
        ResetLiveSearchOverlay();
        InvalidateAllIndexedSearchCache();
        if (!_skipStartupLiveMonitoring)
            _fastNtfsIndex.Start(_settings.IndexedFolders);
        ApplyBackgroundIndexTimerState();
        StatusText.Text = "Indexing settings saved.";
        await ConfigureLiveIndexMonitoringAsync();
    }

    private void SizeColorMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The item is checkable, so WPF has already flipped IsChecked.
        _settings.SizeColoringEnabled = SizeColorMenuItem.IsChecked;
        _settingsStore.Save(_settings);
        ItemsGrid.Items.Refresh();
    }

    private void ItemsGrid_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        var tier = _settings.SizeColoringEnabled && e.Row.Item is ScanNode node
            ? SizeColorTiers.GetTier(node.SizeBytes, _largestVisibleBytes, _settings.SizeColorRules)
            : 0;
        // Rows are recycled, so an uncoloured row must drop a colour it had before.
        if (tier == 0)
            e.Row.ClearValue(Control.BackgroundProperty);
        else
            e.Row.Background = SizeTierBrushes[tier - 1];
    }
}
