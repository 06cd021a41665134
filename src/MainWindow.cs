/*
 * Drives navigation and keyboard handling for the main window. It switches between a
 * current-folder view and a recursive view, and opens folders either from a saved index snapshot
 * or by scanning. It also moves up the tree, runs debounced and cancellable path autocomplete,
 * handles keyboard movement in the results grid, dispatches configurable shortcuts, and lays out
 * grid columns and the startup window size. The methods share the _root and _current tree pointers
 * and the _allIndexedMode flag. Suppression flags are raised around programmatic text and
 * selection changes so the matching change handlers skip the work they would normally start.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace FolderSpaceDetective
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Rebuilds the view list with exactly two entries. The label of the second entry follows
        /// the type filter: index 1 gives folders, index 2 gives files, and any other index gives
        /// both. For example, with the type filter at index 2 and selectRecursive true, "All files
        /// below here" ends up selected.
        /// </summary>
        private void ConfigureViewOptions(bool selectRecursive = false)
        {
            // Clear, Add and setting SelectedIndex all raise selection events, so the flag makes
            // ViewChanged ignore them. The finally block resets the flag even if a step throws, so
            // later user changes are not ignored.
            _updatingViewOptions = true;
            try
            {
                ViewCombo.Items.Clear();
                ViewCombo.Items.Add(new ComboBoxItem { Content = "Current folder" });
                var recursiveLabel = TypeFilterCombo.SelectedIndex switch
                {
                    1 => "All folders below here",
                    2 => "All files below here",
                    _ => "All files and folders below here"
                };
                ViewCombo.Items.Add(new ComboBoxItem { Content = recursiveLabel });
                ViewCombo.SelectedIndex = selectRecursive ? 1 : 0;
            }
            finally
            {
                _updatingViewOptions = false;
            }
        }

        private void ViewChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes are ignored before the window has loaded, during a
            // ConfigureViewOptions rebuild, and while all-indexed search mode owns the grid.
            if (!IsLoaded || _updatingViewOptions || _allIndexedMode) return;
            ShowCurrentNode();
        }

        private async void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsGrid.SelectedItem is ScanNode selected)
            {
                await OpenSelectedFolderInFsdAsync(selected);
            }
        }

        /// <summary>
        /// Returns true only when a folder ends up displayed, and rejects files with a status
        /// message. In all-indexed mode it first leaves that mode and clears the find text. It then
        /// prefers a cached index snapshot, and otherwise scans the path. A scan counts as success
        /// only if the new root's normalized path matches the request, compared case-insensitively.
        /// Outside that mode, the cached snapshot is also preferred, and otherwise the node is
        /// shown from the tree already loaded.
        /// </summary>
        private async Task<bool> OpenSelectedFolderInFsdAsync(ScanNode node)
        {
            if (!node.IsDirectory)
            {
                StatusText.Text = "Select a folder to open it in Folder Space Detective.";
                return false;
            }

            var path = node.FullPath;
            if (_allIndexedMode)
            {
                ExitAllIndexedSearchMode();
                ClearGlobalFindForFolderNavigation();
                if (await TryOpenCachedIndexedFolderAsync(path)) return true;

                // Clearing both pointers first means that if ScanPathAsync leaves _root unset, the
                // check below sees null and returns false rather than comparing against the tree
                // that was loaded before.
                _root = null;
                _current = null;
                await ScanPathAsync(path);
                return _root != null && string.Equals(IndexStore.NormalizePath(_root.FullPath), IndexStore.NormalizePath(path), StringComparison.OrdinalIgnoreCase);
            }

            if (await TryOpenCachedIndexedFolderAsync(path)) return true;

            // The node already belongs to the loaded tree, so navigating only repoints _current
            // and does not scan the disk again.
            _current = node;
            ApplyDefaultViewSelection();
            ShowCurrentNode();
            return true;
        }

        /// <summary>
        /// Stops any pending or running find filtering and empties the find box. The suppression
        /// flag keeps the search text-changed handler from starting a new search for the empty
        /// text, and finally always lowers the flag again.
        /// </summary>
        private void ClearGlobalFindForFolderNavigation()
        {
            // The debounce timer is stopped first so that a search queued before this call cannot
            // fire after the box has been cleared.
            _searchDebounceTimer.Stop();
            _searchFilterCts?.Cancel();
            _searchRefreshPendingAfterLiveChange = false;
            _suppressSearchTextChanged = true;
            try
            {
                SearchTextBox.Text = string.Empty;
            }
            finally
            {
                _suppressSearchTextChanged = false;
            }
        }

        private async Task<bool> TryOpenCachedIndexedFolderAsync(string path)
        {
            // Snapshots are only used when saved indexes are enabled and pro features are
            // available. A false result makes the caller fall back to a disk scan.
            if (!_settings.UseSavedIndexes || !_licenseManager.HasProFeatures) return false;

            // Asks the index store for a snapshot of the path among the configured indexed
            // folders. It passes whether the recursive view entry is selected; a null result means
            // no usable snapshot.
            var cached = await _indexStore.TrySnapshotCachedPathAsync(
                path,
                _settings.IndexedFolders,
                ViewCombo.SelectedIndex == 1);

            if (cached is null) return false;

            // Rules are matched against the snapshot tree before it becomes the root, so the view
            // and summary built below carry the current rule results.
            RuleMatcher.Apply(cached.Root, _rules);
            _root = cached.Root;
            _current = cached.Root;
            SetPathText(cached.Root.FullPath);
            ApplyDefaultViewSelection();
            ShowCurrentNode();
            UpdateSummary();
            // The save time is converted from UTC to local time, and the file count is formatted
            // with thousand separators.
            StatusText.Text = $"Opened indexed folder immediately ({cached.SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm}). {cached.Root.FileCount:N0} files. Use Rescan for a fresh disk scan.";
            return true;
        }

        private async void Up_Click(object sender, RoutedEventArgs e)
        {
            await GoUpOneFolderAsync();
        }

        /// <summary>
        /// Checks the same two cases as GoUpOneFolderAsync without acting on them: an in-tree
        /// parent below the scan root, or a parent directory on disk. It returns false at a drive
        /// root, where GetParent returns null, and when GetParent throws on the path.
        /// </summary>
        private bool CanGoUpFromCurrent()
        {
            if (_current is null) return false;
            // A node that is the scan root counts as having no in-tree parent even if its Parent
            // is set, so going up from the root goes to the disk instead.
            if (_current.Parent is not null && !ReferenceEquals(_current, _root)) return true;

            try
            {
                return Directory.GetParent(_current.FullPath) is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inside the tree, moves _current to the parent without any disk access. At the scan root,
        /// it resolves the parent directory and scans it. For example, a root at C:\Data\Photos
        /// leads to a scan of C:\Data. At C:\ GetParent yields null and nothing happens; a parent
        /// that no longer exists is also skipped.
        /// </summary>
        private async Task GoUpOneFolderAsync()
        {
            if (_current is null) return;

            if (_current.Parent is not null && !ReferenceEquals(_current, _root))
            {
                _current = _current.Parent;
                ApplyDefaultViewSelection();
                ShowCurrentNode();
                return;
            }

            string? parent;
            try
            {
                parent = Directory.GetParent(_current.FullPath)?.FullName;
            }
            catch
            {
                parent = null;
            }

            if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)) return;
            await ScanPathAsync(parent);
        }

        private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder is refreshed on every change, including programmatic ones.
            // Suggestions are only scheduled for focused user typing. Typing a non-empty path in
            // all-indexed mode leaves that mode.
            UpdatePathScopePlaceholder();
            if (_suppressPathAutocomplete || !PathTextBox.IsKeyboardFocusWithin) return;
            if (_allIndexedMode && !string.IsNullOrWhiteSpace(PathTextBox.Text))
            {
                ExitAllIndexedSearchMode();
            }
            SchedulePathSuggestions(immediate: false);
        }

        /// <summary>
        /// Both branches first cancel the pending tick and any query in flight. With immediate, the
        /// query starts now and its task is discarded. Otherwise the timer restarts, so the query
        /// only runs once typing pauses for the timer interval.
        /// </summary>
        private void SchedulePathSuggestions(bool immediate)
        {
            _pathSuggestionTimer.Stop();
            _pathSuggestionCts?.Cancel();

            if (immediate)
            {
                _ = UpdatePathSuggestionsAsync();
                return;
            }

            _pathSuggestionTimer.Start();
        }

        private void PathSuggestionTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping the timer makes each scheduled tick run the query once instead of
            // repeating.
            _pathSuggestionTimer.Stop();
            _ = UpdatePathSuggestionsAsync();
        }

        /// <summary>
        /// Each run cancels and disposes the previous token source and creates a new one. Results
        /// are then dropped if that token was cancelled, focus has left the box, or the text has
        /// changed since the query was captured. This keeps a slow older search from overwriting a
        /// newer one. An empty query simply closes the popup.
        /// </summary>
        private async Task UpdatePathSuggestionsAsync()
        {
            if (!PathTextBox.IsKeyboardFocusWithin) return;

            var query = PathTextBox.Text.Trim();
            if (query.Length == 0)
            {
                _pathSuggestionCts?.Cancel();
                PathSuggestionsPopup.IsOpen = false;
                return;
            }

            _pathSuggestionCts?.Cancel();
            _pathSuggestionCts?.Dispose();
            _pathSuggestionCts = new CancellationTokenSource();
            var token = _pathSuggestionCts.Token;

            try
            {
                // Suggestions are capped at 40. Saved indexes are consulted only under the same
                // settings and pro-feature condition used for opening cached folders.
                var suggestions = await _pathAutocomplete.SearchAsync(
                    query,
                    _root,
                    _settings.IndexedFolders,
                    _settings.UseSavedIndexes && _licenseManager.HasProFeatures,
                    _settings.ExcludedFolders,
                    _settings.ExcludeWindowsRecycleBin,
                    limit: 40,
                    cancellationToken: token);

                // The text comparison is ordinal and uses trimmed text, so any change in case or
                // characters counts as stale.
                if (token.IsCancellationRequested || !PathTextBox.IsKeyboardFocusWithin || !string.Equals(query, PathTextBox.Text.Trim(), StringComparison.Ordinal))
                    return;

                PathSuggestionsList.ItemsSource = suggestions;
                PathSuggestionsList.SelectedIndex = -1;
                // The popup is at least 520 units wide, or as wide as the path box if that is
                // wider, and it is shown only when there is at least one suggestion.
                PathSuggestionsBorder.Width = Math.Max(520, PathTextBox.ActualWidth);
                PathSuggestionsPopup.IsOpen = suggestions.Count > 0;
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Any failure other than cancellation just hides the popup. Cancellation leaves
                // the popup unchanged, because a newer query now owns it.
                PathSuggestionsPopup.IsOpen = false;
            }
        }

        private async void PathTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this
            // line unwraps it.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape && PathSuggestionsPopup.IsOpen)
            {
                e.Handled = true;
                ClosePathAutocomplete();
                return;
            }

            if (key == Key.Down && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                // Stopping the debounce timer keeps a late tick from replacing the list while
                // focus is moving into it.
                _pathSuggestionTimer.Stop();
                // The policy decides from the popup state and item count whether to run the query
                // first. FocusFirstPathSuggestion then does nothing if the popup is still closed
                // or empty.
                var downAction = PathAutocompleteKeyboardPolicy.GetDownAction(PathSuggestionsPopup.IsOpen, PathSuggestionsList.Items.Count);
                if (downAction == PathAutocompleteDownAction.RefreshThenFocusFirst)
                {
                    await UpdatePathSuggestionsAsync();
                }

                FocusFirstPathSuggestion();
                return;
            }

            if (key != Key.Enter) return;

            e.Handled = true;
            // In all-indexed mode, Enter on an empty path box moves focus to the find box instead
            // of scanning.
            if (_allIndexedMode && string.IsNullOrWhiteSpace(PathTextBox.Text))
            {
                ClosePathAutocomplete();
                SearchTextBox.Focus();
                return;
            }
            if (PathSuggestionsPopup.IsOpen && PathSuggestionsList.SelectedItem is FolderPathSuggestion suggestion)
            {
                await AcceptPathSuggestionAsync(suggestion);
                return;
            }

            ClosePathAutocomplete();
            await ScanFromTextBoxAsync();
        }

        /// <summary>
        /// Selects the first row and focuses it. UpdateLayout forces the list to generate its item
        /// containers, so ContainerFromIndex(0) can return the row under virtualization. Focusing
        /// that item, rather than the list, lets the arrow keys continue from it.
        /// </summary>
        private void FocusFirstPathSuggestion()
        {
            if (!PathSuggestionsPopup.IsOpen || PathSuggestionsList.Items.Count == 0) return;
            PathSuggestionsList.SelectedIndex = 0;
            PathSuggestionsList.ScrollIntoView(PathSuggestionsList.SelectedItem);
            PathSuggestionsList.Focus();
            PathSuggestionsList.UpdateLayout();
            if (PathSuggestionsList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem firstItem)
            {
                Keyboard.Focus(firstItem);
            }
        }

        private async void PathSuggestionsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (PathSuggestionsList.SelectedItem is FolderPathSuggestion suggestion)
            {
                await AcceptPathSuggestionAsync(suggestion);
            }
        }

        /// <summary>
        /// Escape returns to the path box and closes the popup. Up on the first row, or with
        /// nothing selected, returns to the path box with the caret at the end. Enter accepts the
        /// selected suggestion, and is left unhandled if no suggestion is selected.
        /// </summary>
        private async void PathSuggestionsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                ClosePathAutocomplete();
                PathTextBox.Focus();
                return;
            }

            if (e.Key == Key.Up && PathSuggestionsList.SelectedIndex <= 0)
            {
                e.Handled = true;
                PathTextBox.Focus();
                PathTextBox.CaretIndex = PathTextBox.Text.Length;
                return;
            }

            if (e.Key != Key.Enter) return;

            if (PathSuggestionsList.SelectedItem is not FolderPathSuggestion suggestion) return;

            e.Handled = true;
            await AcceptPathSuggestionAsync(suggestion);
        }

        private async Task AcceptPathSuggestionAsync(FolderPathSuggestion suggestion)
        {
            // The popup is closed before the text is set, and SetPathText suppresses autocomplete,
            // so the chosen path does not reopen suggestions while it is being scanned.
            ClosePathAutocomplete();
            SetPathText(suggestion.FullPath);
            await ScanPathAsync(suggestion.FullPath);
        }

        private void ClosePathAutocomplete()
        {
            _pathSuggestionTimer.Stop();
            _pathSuggestionCts?.Cancel();
            PathSuggestionsPopup.IsOpen = false;
        }

        /// <summary>
        /// The suppression flag makes PathTextBox_TextChanged skip scheduling suggestions for this
        /// programmatic change. The placeholder is refreshed again after the flag is lowered.
        /// </summary>
        private void SetPathText(string path)
        {
            _suppressPathAutocomplete = true;
            try
            {
                PathTextBox.Text = path;
            }
            finally
            {
                _suppressPathAutocomplete = false;
            }
            UpdatePathScopePlaceholder();
        }

        private void FilterTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down with no modifiers moves from the filter box into the results grid; any other
            // key falls through to the box.
            if (e.Key != Key.Down || Keyboard.Modifiers != ModifierKeys.None) return;

            e.Handled = true;
            FocusResultsGrid();
        }

        /// <summary>
        /// An empty grid still takes focus. Otherwise the first row is selected if nothing is
        /// selected, then scrolled into view and focused.
        /// </summary>
        private void FocusResultsGrid()
        {
            if (ItemsGrid.Items.Count == 0)
            {
                ItemsGrid.Focus();
                return;
            }

            if (ItemsGrid.SelectedIndex < 0)
            {
                ItemsGrid.SelectedIndex = 0;
            }

            ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem);
            Keyboard.Focus(ItemsGrid);
        }

        /// <summary>
        /// Moves relative to the current row, clamped to the list bounds, and treats no selection
        /// as row 0. For example, with 10 rows, row 8 selected and delta +5, the target is
        /// Clamp(13, 0, 9), which is 9.
        /// </summary>
        private void MoveGridSelection(int delta)
        {
            if (ItemsGrid.Items.Count == 0) return;

            var currentIndex = ItemsGrid.SelectedIndex < 0 ? 0 : ItemsGrid.SelectedIndex;
            var targetIndex = Math.Clamp(currentIndex + delta, 0, ItemsGrid.Items.Count - 1);
            if (ItemsGrid.SelectedIndex != targetIndex)
            {
                ItemsGrid.SelectedIndex = targetIndex;
            }

            ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem);
            Keyboard.Focus(ItemsGrid);
        }

        /// <summary>
        /// Absolute version used for Home and End. With 10 rows, End targets index 9, and any index
        /// outside the list is clamped.
        /// </summary>
        private void MoveGridSelectionTo(int targetIndex)
        {
            if (ItemsGrid.Items.Count == 0) return;

            var clampedIndex = Math.Clamp(targetIndex, 0, ItemsGrid.Items.Count - 1);
            if (ItemsGrid.SelectedIndex != clampedIndex)
            {
                ItemsGrid.SelectedIndex = clampedIndex;
            }

            ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem);
            Keyboard.Focus(ItemsGrid);
        }

        /// <summary>
        /// Uses the selected row's real height when it is realized and taller than 1, and falls
        /// back to 26 otherwise. One row is kept back as overlap and the result is at least 1. For
        /// example, a grid 500 high with 26-unit rows gives Floor(19.2), which is 19, and a page of
        /// 18.
        /// </summary>
        private int GetGridPageSize()
        {
            var rowHeight = 26.0;
            if (ItemsGrid.SelectedIndex >= 0 &&
                ItemsGrid.ItemContainerGenerator.ContainerFromIndex(ItemsGrid.SelectedIndex) is DataGridRow selectedRow &&
                selectedRow.ActualHeight > 1)
            {
                rowHeight = selectedRow.ActualHeight;
            }

            var rowsVisible = (int)Math.Floor(ItemsGrid.ActualHeight / Math.Max(1, rowHeight));
            return Math.Max(1, rowsVisible - 1);
        }

        private void FocusPathBox()
        {
            // Closing the popup first keeps stale suggestions from lingering. SelectAll lets new
            // typing replace the whole path.
            ClosePathAutocomplete();
            PathTextBox.Focus();
            PathTextBox.SelectAll();
        }

        private void FocusFindBox()
        {
            SearchTextBox.Focus();
            // Puts the caret at the end so typing appends to the existing find text.
            SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
        }

        /// <summary>
        /// True only when a text box has focus and the gesture is plain Ctrl with C, X, V, A, Y or
        /// Z. This lets a cycle-view binding on one of these keys give way to normal text editing.
        /// </summary>
        private static bool ShouldPreserveStandardTextEditingShortcut(KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is not TextBoxBase)
                return false;

            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            return Keyboard.Modifiers == ModifierKeys.Control
                && key is Key.C or Key.X or Key.V or Key.A or Key.Y or Key.Z;
        }

        /// <summary>
        /// Compares the event with each configured gesture in a fixed order: path, find, grid, go
        /// up, cycle view, cycle type, then rule toggle. The first match wins, so a gesture shared
        /// by two settings runs only the earlier action. Returns true when the key was consumed.
        /// </summary>
        private bool HandleConfigurableShortcut(KeyEventArgs e)
        {
            if (GlobalHotkeyService.MatchesGesture(_settings.FocusPathHotkey, e))
            {
                e.Handled = true;
                FocusPathBox();
                return true;
            }

            if (GlobalHotkeyService.MatchesGesture(_settings.FocusFindHotkey, e))
            {
                e.Handled = true;
                FocusFindBox();
                return true;
            }

            if (GlobalHotkeyService.MatchesGesture(_settings.FocusGridHotkey, e))
            {
                e.Handled = true;
                FocusResultsGrid();
                return true;
            }

            if (GlobalHotkeyService.MatchesGesture(_settings.GoUpHotkey, e))
            {
                e.Handled = true;
                // The handler is synchronous, so going up runs without being awaited.
                _ = GoUpOneFolderAsync();
                return true;
            }

            if (GlobalHotkeyService.MatchesGesture(_settings.CycleViewHotkey, e))
            {
                // Returning false without marking the event handled lets the key reach the focused
                // text box.
                if (ShouldPreserveStandardTextEditingShortcut(e))
                    return false;

                e.Handled = true;
                CycleView();
                return true;
            }

            if (GlobalHotkeyService.MatchesGesture(_settings.CycleTypeHotkey, e))
            {
                e.Handled = true;
                CycleType();
                return true;
            }

            if (GlobalHotkeyService.MatchesGesture(_settings.ToggleRuleMatchesHotkey, e))
            {
                e.Handled = true;
                ToggleRuleMatchesOnly();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Advances one entry and wraps around, treating no selection as index 0. For example, with
        /// two entries and index 1 selected, the next index is 0. It needs the control enabled and
        /// at least two entries.
        /// </summary>
        private void CycleView()
        {
            if (!ViewCombo.IsEnabled || ViewCombo.Items.Count < 2) return;
            var currentIndex = Math.Max(0, ViewCombo.SelectedIndex);
            ViewCombo.SelectedIndex = (currentIndex + 1) % ViewCombo.Items.Count;
        }

        private void CycleType()
        {
            if (!TypeFilterCombo.IsEnabled || TypeFilterCombo.Items.Count < 2) return;
            var currentIndex = Math.Max(0, TypeFilterCombo.SelectedIndex);
            TypeFilterCombo.SelectedIndex = (currentIndex + 1) % TypeFilterCombo.Items.Count;
        }

        private void ToggleRuleMatchesOnly()
        {
            if (!RuleOnlyCheckBox.IsEnabled) return;
            // An indeterminate (null) state counts as unchecked, so toggling from it checks the
            // box.
            RuleOnlyCheckBox.IsChecked = !(RuleOnlyCheckBox.IsChecked ?? false);
        }

        /// <summary>
        /// The window's preview event runs before the focused control handles the key, so
        /// configurable shortcuts apply wherever focus is. F1 opens autocomplete help when the path
        /// box has focus, and keyboard shortcut help otherwise.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (HandleConfigurableShortcut(e))
                return;

            if (e.Key != Key.F1)
                return;

            e.Handled = true;
            ShowHelp(PathTextBox.IsKeyboardFocusWithin ? HelpSection.PathAutocomplete : HelpSection.KeyboardShortcuts);
        }

        /// <summary>
        /// Runs before the grid's own key handling. Tab, and Up from the top row, go to the find
        /// box. Arrows, paging, Home and End go through the clamping helpers. Configured gestures
        /// then act on the selected item, and Delete recycles the selection, or deletes it
        /// permanently with Shift held.
        /// </summary>
        private async void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                FocusFindFromGrid();
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Up)
            {
                e.Handled = true;
                // An index of zero or less includes having no selection, so both cases leave the
                // grid for the find box.
                if (ItemsGrid.SelectedIndex <= 0)
                {
                    FocusFindFromGrid();
                    return;
                }

                MoveGridSelection(-1);
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Down)
            {
                e.Handled = true;
                MoveGridSelection(1);
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.PageUp)
            {
                e.Handled = true;
                MoveGridSelection(-GetGridPageSize());
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.PageDown)
            {
                e.Handled = true;
                MoveGridSelection(GetGridPageSize());
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Home)
            {
                e.Handled = true;
                MoveGridSelectionTo(0);
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.End)
            {
                e.Handled = true;
                MoveGridSelectionTo(ItemsGrid.Items.Count - 1);
                return;
            }

            // Item gestures are only checked when a ScanNode is selected, and after the navigation
            // keys, so a gesture bound to one of those plain keys is never reached.
            if (ItemsGrid.SelectedItem is ScanNode selected)
            {
                if (GlobalHotkeyService.MatchesLocalGesture(_settings.OpenFolderInFsdHotkey, e))
                {
                    e.Handled = true;
                    await OpenSelectedFolderInFsdAsync(selected);
                    return;
                }

                if (GlobalHotkeyService.MatchesLocalGesture(_settings.OpenSelectedHotkey, e))
                {
                    e.Handled = true;
                    OpenOrRunSelected(selected);
                    return;
                }

                if (GlobalHotkeyService.MatchesLocalGesture(_settings.RevealSelectedHotkey, e))
                {
                    e.Handled = true;
                    RevealSelected(selected);
                    return;
                }
            }

            // During the demo, Delete is swallowed whatever the modifiers, so nothing is recycled
            // or deleted.
            if (_demoActive && e.Key == Key.Delete)
            {
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Delete || ItemsGrid.SelectedItems.Count == 0)
            {
                return;
            }

            e.Handled = true;
            // The bitwise test accepts Shift together with other modifiers, so Ctrl+Shift+Delete
            // also deletes permanently.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                await DeleteSelectedPermanentlyAsync();
            }
            else
            {
                await RecycleSelectedAsync();
            }
        }

        private void FocusFindFromGrid()
        {
            FocusFindBox();
        }

        /// <summary>
        /// Any exception from the shell call becomes a warning dialog that includes its message.
        /// </summary>
        private void RevealSelected(ScanNode node)
        {
            try
            {
                ShellService.RevealInExplorer(node.FullPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not reveal the selected item.\n\n" + ex.Message, "Reveal in Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// TryOpenOrRun reports failure through its out error text rather than throwing, and that
        /// text is shown in the dialog.
        /// </summary>
        private void OpenOrRunSelected(ScanNode node)
        {
            if (ShellService.TryOpenOrRun(node.FullPath, out var error))
            {
                return;
            }

            MessageBox.Show(this, "Could not open or run the selected item.\n\n" + error, "Open / Run", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Saved visibility is looked up by the key from GetGridColumnKey, and columns with no
        /// saved entry keep their current visibility. If every column ends up hidden, the first one
        /// is shown again so the grid is never blank.
        /// </summary>
        private void ApplyGridColumnVisibilitySettings()
        {
            foreach (var column in ItemsGrid.Columns)
            {
                var key = GetGridColumnKey(column);
                if (_settings.GridColumnVisibility.TryGetValue(key, out var visible))
                {
                    column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            if (ItemsGrid.Columns.All(x => x.Visibility != Visibility.Visible) && ItemsGrid.Columns.Count > 0)
            {
                ItemsGrid.Columns[0].Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Columns without a layout policy entry are left unchanged. Minimum and maximum widths are
        /// scaled by the grid font size, and a null maximum means no cap. Star widths share the
        /// free space by weight, and the horizontal scrollbar appears when the minimum widths
        /// exceed the space available.
        /// </summary>
        private void ApplyResponsiveGridColumnLayout()
        {
            var fontSize = ItemsGrid.FontSize;

            foreach (var column in ItemsGrid.Columns)
            {
                var key = GetGridColumnKey(column);
                if (!ResultsGridLayoutPolicy.TryGet(key, out var layout))
                    continue;

                column.MinWidth = ResultsGridLayoutPolicy.GetScaledMinimumWidth(key, fontSize);
                var maximumWidth = ResultsGridLayoutPolicy.GetScaledMaximumWidth(key, fontSize);
                column.MaxWidth = maximumWidth ?? double.PositiveInfinity;
                column.Width = new DataGridLength(layout.StarWeight, DataGridLengthUnitType.Star);
            }

            ScrollViewer.SetHorizontalScrollBarVisibility(ItemsGrid, ScrollBarVisibility.Auto);
        }

        /// <summary>
        /// Converts the monitor work area from pixels to device-independent units by dividing by
        /// the DPI scale, floored at 0.1, and keeps a 16-unit margin. It only shrinks, never below
        /// MinWidth or MinHeight, and keeps the window centred. For example, a 1920-pixel work area
        /// at 1.5 scale is 1280 units, so a width of 1400 becomes 1264 and Left moves right by 68.
        /// </summary>
        private void ConstrainInitialWindowToCurrentWorkArea()
        {
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                // Without a window handle the monitor cannot be found, so the size stays as
                // configured.
                if (handle == IntPtr.Zero) return;

                var monitor = WinFormsScreen.FromHandle(handle);
                var dpi = VisualTreeHelper.GetDpi(this);
                var widthDip = monitor.WorkingArea.Width / Math.Max(0.1, dpi.DpiScaleX);
                var heightDip = monitor.WorkingArea.Height / Math.Max(0.1, dpi.DpiScaleY);
                var maximumWidth = Math.Min(Width, Math.Max(MinWidth, widthDip - 16));
                var maximumHeight = Math.Min(Height, Math.Max(MinHeight, heightDip - 16));

                if (maximumWidth < Width)
                {
                    Left += (Width - maximumWidth) / 2;
                    Width = maximumWidth;
                }

                if (maximumHeight < Height)
                {
                    Top += (Height - maximumHeight) / 2;
                    Height = maximumHeight;
                }
            }
            catch
            {
                // Keep the configured startup size when monitor information is unavailable.
            }
        }

        /// <summary>
        /// Uses the trimmed header text as the key and falls back to SortMemberPath when the header
        /// is null or blank. Saved visibility entries and layout policy lookups both depend on this
        /// key.
        /// </summary>
        private static string GetGridColumnKey(DataGridColumn column)
        {
            var header = column.Header?.ToString()?.Trim();
            return header is { Length: > 0 } ? header : column.SortMemberPath;
        }

    }
}
