using System.Diagnostics;
using System.Windows;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective;

public enum HelpSection
{
    KeyboardShortcuts,
    PathAutocomplete
}

public partial class MainWindow : Window
{
    /// <summary>
    /// For a start in the tray (App, --minimized): a window that is never shown gets no Loaded, so
    /// its startup work runs now, and not a second time when the window is first shown.
    /// </summary>
    public void RunStartupWorkWhileHidden()
    {
        // Unsubscribing first means Loaded, when the window is shown later, does not run the
        // startup work again.
        Loaded -= MainWindow_Loaded;
        MainWindow_Loaded(this, new RoutedEventArgs(LoadedEvent, this));
    }

    /// <summary>
    /// Totals of the loaded tree, in the format of ApplyAllIndexedSnapshot. A rule match inside a
    /// matched folder is not counted again.
    /// </summary>
    private void UpdateSummary()
    {
        if (_root is null)
        {
            TotalSizeText.Text = FileCountText.Text = FolderCountText.Text = RuleSizeText.Text = "—";
            return;
        }

        TotalSizeText.Text = FileSizeFormatter.Format(_root.SizeBytes);
        FileCountText.Text = _root.FileCount.ToString("N0");
        FolderCountText.Text = _root.FolderCount.ToString("N0");
        long ruleBytes = 0, ruleCount = 0;
        // An explicit stack walks the tree without recursion, so deep folder trees cannot exhaust
        // the call stack.
        var pending = new Stack<ScanNode>();
        pending.Push(_root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node.IsRuleMatch)
            {
                ruleCount++;
                // A negative size counts as zero, so it cannot lower the total.
                ruleBytes += Math.Max(0, node.SizeBytes);
                // Children of a rule match are not pushed, so nothing inside it is counted twice.
                continue;
            }

            foreach (var child in node.Children)
                pending.Push(child);
        }

        RuleSizeText.Text = ruleCount == 0 ? "0 B" : $"{FileSizeFormatter.Format(ruleBytes)} ({ruleCount:N0})";
    }

    private Task RecycleSelectedAsync() => RemoveSelectedAsync(permanently: false);

    private Task DeleteSelectedPermanentlyAsync() => RemoveSelectedAsync(permanently: true);

    /// <summary>
    /// Items whose cleanup guidance does not allow direct cleanup (Windows- or app-managed and
    /// protected locations) and those ProtectedPathService refuses are left alone and named in the
    /// confirmation; items inside a selected folder go with it (CleanupService.Plan).
    /// </summary>
    private async Task RemoveSelectedAsync(bool permanently)
    {
        var caption = permanently ? "Delete permanently" : "Move to Recycle Bin";
        var (items, skipped) = CleanupService.Plan(ItemsGrid.SelectedItems.OfType<ScanNode>());
        if (items.Count == 0)
        {
            // Nothing was removable. The user is told why only if something was skipped; an empty
            // selection returns silently.
            if (skipped.Count > 0)
                MessageBox.Show(this, "These items are managed by Windows or an app, or protected, and are not removed here:\n\n" + ListLines(skipped), caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // One item is named by its full path; several are given as a count, such as "3 items".
        var what = items.Count == 1 ? items[0].FullPath : $"{items.Count:N0} items";
        var question = (permanently ? $"Permanently delete {what} ({FileSizeFormatter.Format(items.Sum(x => x.SizeBytes))})?\n\nThis cannot be undone."
                                    : $"Move {what} ({FileSizeFormatter.Format(items.Sum(x => x.SizeBytes))}) to the Recycle Bin?")
                       + (skipped.Count > 0 ? "\n\nLeft alone (managed or protected):\n" + ListLines(skipped) : string.Empty);
        // Any answer other than Yes, including closing the box, cancels.
        if (MessageBox.Show(this, question, caption, MessageBoxButton.YesNo, permanently ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        CleanupResult result;
        try
        {
            StatusText.Text = permanently ? "Deleting…" : "Moving to the Recycle Bin…";
            result = permanently ? await _cleanup.DeletePermanentlyAsync(items) : await _cleanup.RecycleAsync(items);
        }
        catch (Exception ex)
        {
            StatusText.Text = caption + " failed.";
            MessageBox.Show(this, ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            // If the cleanup call throws, the view and the indexes are left unchanged.
            return;
        }

        // Items that were removed leave the view even if others failed.
        RemoveDeletedPathsFromViewAndIndexes(result.Removed);
        StatusText.Text = $"{(permanently ? "Deleted" : "Moved to the Recycle Bin")}: {result.Removed.Count:N0} item(s)."
                          + (result.Failed.Count > 0 ? $" {result.Failed.Count:N0} failed." : string.Empty);
        if (result.Failed.Count > 0)
            MessageBox.Show(this, "These items could not be removed:\n\n" + ListLines(result.Failed), caption, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string ListLines(IReadOnlyList<string> lines) =>
        string.Join("\n", lines.Take(15)) + (lines.Count > 15 ? $"\n… and {lines.Count - 15:N0} more." : string.Empty);

    /// <summary>
    /// Unlinks removed items from the loaded tree (the live-index tree helper also corrects the
    /// ancestors' totals), drops them from the saved search catalogues as vanished Quick Search rows
    /// are, and resets the all-indexed and autocomplete caches, which re-runs an active Quick Search.
    /// </summary>
    private void RemoveDeletedPathsFromViewAndIndexes(IReadOnlyList<string> removed)
    {
        if (removed.Count == 0)
            return;

        if (_root is not null)
        {
            // The tree helper updates the ancestors' totals as it unlinks each path.
            var tree = new MutableIndexTree(_root);
            foreach (var path in removed)
                tree.Delete(path);
            // In all-indexed mode the grid is not redrawn here; the cache reset below re-runs the
            // search instead.
            if (!_allIndexedMode)
            {
                ShowCurrentNode();
                UpdateSummary();
            }
        }

        foreach (var root in _settings.IndexedFolders.Where(x => x.Enabled).Select(x => x.Path))
        {
            // Each enabled root gets only the paths under it; a path under two nested roots goes
            // to both catalogues.
            var under = removed.Where(path => IndexStore.IsSameOrParent(root, path)).ToList();
            if (under.Count == 0)
                continue;
            // No upserts, only removals; the removed paths are dropped from the catalogue.
            _indexStore.ApplySearchCatalogDelta(root, Array.Empty<ScanNode>(), under);
            _indexStore.ScheduleSearchCatalogCompactionIfNeeded(root);
        }

        // This runs even when _root is null, so the catalogue changes still reach an active
        // search.
        InvalidateAllIndexedSearchCache();
    }

    private void ShowHelp(HelpSection section)
    {
        string text;
        if (section == HelpSection.PathAutocomplete)
        {
            text = "Type part of a folder path; up to 40 matching folders are suggested.\n\n"
                   + "word1 word2\tevery word must occur in the path\n"
                   + "!word\t\tleaves out paths that contain the word\n"
                   + "\\word or /word\ta folder name starts with the word\n"
                   + "a\\b\t\tfolder a directly followed by folder b\n\n"
                   + "Folders whose own name matches, and shorter paths, come first.\n\n"
                   + "Down: into the list    Enter or double-click: scan the folder\n"
                   + "Up on the first entry: back to the box    Esc: close the list";
        }
        else
        {
            var s = _settings;
            text = (s.GlobalSearchHotkeyEnabled ? $"{s.GlobalSearchHotkey}\tQuick Search from anywhere\n" : string.Empty)
                   + $"{s.FocusPathHotkey}\tFocus folder / path\n"
                   + $"{s.FocusFindHotkey}\tFocus Find\n"
                   + $"{s.FocusGridHotkey}\tFocus results grid\n"
                   + $"{s.GoUpHotkey}\tGo up one folder\n"
                   + $"{s.CycleViewHotkey}\tCycle View\n"
                   + $"{s.CycleTypeHotkey}\tCycle Type\n"
                   + $"{s.ToggleRuleMatchesHotkey}\tToggle Rule matches only\n"
                   + $"{s.RevealSelectedHotkey}\tReveal in Explorer\n"
                   + $"{s.OpenSelectedHotkey}\tOpen / Run\n"
                   + $"{s.OpenFolderInFsdHotkey}\tOpen folder in Folder Space Detective\n"
                   + "Delete\tMove to the Recycle Bin\n"
                   + "Shift+Delete\tDelete permanently\n"
                   + "Tab, or Up on the first row\tFrom the grid to Find\n"
                   + "Down\tFrom Find to the grid\n"
                   + "PageUp, PageDown, Home, End\tMove in the grid\n"
                   + "F1\tHelp (in the path box: path autocomplete)\n\n"
                   + "Change the shortcuts in Tools > Quick Access & Startup.";
        }

        MessageBox.Show(this, text, section == HelpSection.PathAutocomplete ? "Help — Path autocomplete" : "Help — Keyboard shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// status is the answer of an online check; otherwise the stored state is shown.
    /// </summary>
    private void UpdateLicensePresentation(LicenseStatus? status = null)
    {
        // Without an online answer, the manager's stored state is shown.
        status ??= _licenseManager.CurrentStatus;
        LicenseStatusText.Text = status.Edition switch
        {
            LicenseEdition.Pro => "Pro",
            LicenseEdition.Trial => $"Pro trial: {status.TrialDaysLeft} day{(status.TrialDaysLeft == 1 ? "" : "s")} left",
            _ => "Free edition (trial ended)"
        };
        LicenseStatusText.ToolTip = status.Message;
    }

    private bool EnsureProFeature(string featureName)
    {
        if (_licenseManager.HasProFeatures)
            return true;

        var answer = MessageBox.Show(this,
            $"{featureName} is a Pro feature. {_licenseManager.CurrentStatus.Message}\n\nOpen the purchase page?",
            "Folder Space Detective Pro", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
        {
            try
            {
                // UseShellExecute is needed to open a URL in the default browser; without it .NET
                // tries to start the URL as an executable.
                Process.Start(new ProcessStartInfo(CommercialConfig.CheckoutUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The URL is shown so the user can open it by hand.
                MessageBox.Show(this, "Could not open the purchase page.\n\n" + CommercialConfig.CheckoutUrl + "\n\n" + ex.Message,
                    "Folder Space Detective Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Returns false even when the page opened, so the caller does not run the feature in this
        // call.
        return false;
    }

    private async Task ValidateLicenseInBackgroundAsync()
    {
        LicenseStatus status;
        try
        {
            status = await _licenseManager.ValidateOnlineAsync();
        }
        catch (Exception ex)
        {
            // The manager keeps its stored state; the failure is only shown beside the edition.
            status = _licenseManager.CurrentStatus with { Message = "The licence could not be checked: " + ex.Message };
        }

        // The await resumes on the window's dispatcher.
        if (!_exitRequested)
            UpdateLicensePresentation(status);
    }
}
