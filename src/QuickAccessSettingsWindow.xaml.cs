/*
 * A modal dialog for editing a global search shortcut, ten in-app shortcuts and two tray/startup
 * options, starting from an AppSettings instance. The constructor normalizes each stored shortcut
 * into its text box, and key presses in those boxes are captured and formatted through
 * GlobalHotkeyService rather than typed. Save_Click validates every shortcut, rejects duplicates
 * and reserved keys, and only then copies the results into the public read-only properties and
 * sets DialogResult. The caller reads those properties after a true result; until a save succeeds
 * they hold their initializers rather than the values from the settings passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective
{
    public partial class QuickAccessSettingsWindow : Window
    {
        /// <summary>
        /// Like every property below, this is written only at the end of a successful Save_Click,
        /// so it reflects the dialog's outcome rather than the incoming settings.
        /// </summary>
        public bool GlobalSearchHotkeyEnabled { get; private set; }
        public string GlobalSearchHotkey { get; private set; } = "Ctrl+Alt+F";
        public bool CloseToTray { get; private set; }
        public bool StartWithWindowsMinimized { get; private set; }

        // Customisable in-app navigation/action shortcuts.
        public string CycleViewHotkey { get; private set; } = "Ctrl+Shift+V";
        public string CycleTypeHotkey { get; private set; } = "Ctrl+Shift+T";
        public string ToggleRuleMatchesHotkey { get; private set; } = "Ctrl+R";
        public string RevealSelectedHotkey { get; private set; } = "Enter";
        public string OpenSelectedHotkey { get; private set; } = "Ctrl+Enter";
        public string FocusPathHotkey { get; private set; } = "Ctrl+L";
        public string FocusFindHotkey { get; private set; } = "Ctrl+F";
        public string FocusGridHotkey { get; private set; } = "Ctrl+G";
        public string GoUpHotkey { get; private set; } = "Alt+Up";
        public string OpenFolderInFsdHotkey { get; private set; } = "Shift+Enter";

        /// <summary>
        /// Shortcuts that fail normalization are shown as their default instead. Reveal, Open and
        /// Open-folder-in-FSD go through the local normalizer, matching the three capture handlers
        /// that allow keys without modifiers.
        /// </summary>
        public QuickAccessSettingsWindow(AppSettings settings)
        {
            InitializeComponent();
            HotkeyEnabledCheckBox.IsChecked = settings.GlobalSearchHotkeyEnabled;
            HotkeyTextBox.Text = NormalizeOrDefault(settings.GlobalSearchHotkey, "Ctrl+Alt+F");
            CycleViewHotkeyTextBox.Text = NormalizeOrDefault(settings.CycleViewHotkey, "Ctrl+Shift+V");
            CycleTypeHotkeyTextBox.Text = NormalizeOrDefault(settings.CycleTypeHotkey, "Ctrl+Shift+T");
            ToggleRuleHotkeyTextBox.Text = NormalizeOrDefault(settings.ToggleRuleMatchesHotkey, "Ctrl+R");
            RevealSelectedHotkeyTextBox.Text = NormalizeLocalOrDefault(settings.RevealSelectedHotkey, "Enter");
            OpenSelectedHotkeyTextBox.Text = NormalizeLocalOrDefault(settings.OpenSelectedHotkey, "Ctrl+Enter");
            FocusPathHotkeyTextBox.Text = NormalizeOrDefault(settings.FocusPathHotkey, "Ctrl+L");
            FocusFindHotkeyTextBox.Text = NormalizeOrDefault(settings.FocusFindHotkey, "Ctrl+F");
            FocusGridHotkeyTextBox.Text = NormalizeOrDefault(settings.FocusGridHotkey, "Ctrl+G");
            GoUpHotkeyTextBox.Text = NormalizeOrDefault(settings.GoUpHotkey, "Alt+Up");
            OpenFolderInFsdHotkeyTextBox.Text = NormalizeLocalOrDefault(settings.OpenFolderInFsdHotkey, "Shift+Enter");
            CloseToTrayCheckBox.IsChecked = settings.CloseToTray;
            StartWithWindowsCheckBox.IsChecked = settings.StartWithWindowsMinimized;
            // Setting IsChecked only raises change events when the value actually changes, so this
            // explicit call keeps the global text box's enabled state in step with the checkbox
            // even when no event fired.
            UpdateHotkeyEnabledState();
        }

        /// <summary>
        /// Returns the normalized form of a stored gesture, or defaultValue when
        /// TryNormalizeGesture rejects it; the error text is discarded because nothing is shown at
        /// load time.
        /// </summary>
        private static string NormalizeOrDefault(string value, string defaultValue) =>
            GlobalHotkeyService.TryNormalizeGesture(value, out var normalized, out _) ? normalized : defaultValue;

        /// <summary>
        /// Same as NormalizeOrDefault but uses TryNormalizeLocalGesture, for the shortcuts that may
        /// be a bare key such as Enter.
        /// </summary>
        private static string NormalizeLocalOrDefault(string value, string defaultValue) =>
            GlobalHotkeyService.TryNormalizeLocalGesture(value, out var normalized, out _) ? normalized : defaultValue;

        private void HotkeyEnabledCheckBox_Changed(object sender, RoutedEventArgs e) => UpdateHotkeyEnabledState();

        private void UpdateHotkeyEnabledState()
        {
            // Returns early while the named controls are still null, which is the case if the
            // checkbox event fires while InitializeComponent is still building the window.
            if (HotkeyTextBox == null)
                return;
            var enabled = HotkeyEnabledCheckBox.IsChecked == true;
            HotkeyTextBox.IsEnabled = enabled;
            // The hint is disabled along with the text box so the capture guidance does not look
            // active while the global shortcut is off.
            HotkeyHintText.IsEnabled = enabled;
        }

        /// <summary>
        /// Only the global box reports into HotkeyHintText; all the in-app boxes below share
        /// LocalHotkeyHintText. The last three pass true so a bare key can be captured.
        /// </summary>
        private void HotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(HotkeyTextBox, HotkeyHintText, e, false);
        private void FocusPathHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(FocusPathHotkeyTextBox, LocalHotkeyHintText, e, false);
        private void FocusFindHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(FocusFindHotkeyTextBox, LocalHotkeyHintText, e, false);
        private void FocusGridHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(FocusGridHotkeyTextBox, LocalHotkeyHintText, e, false);
        private void GoUpHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(GoUpHotkeyTextBox, LocalHotkeyHintText, e, false);
        private void CycleViewHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(CycleViewHotkeyTextBox, LocalHotkeyHintText, e, false);
        private void CycleTypeHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(CycleTypeHotkeyTextBox, LocalHotkeyHintText, e, false);
        private void ToggleRuleHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(ToggleRuleHotkeyTextBox, LocalHotkeyHintText, e, false);
        private void RevealSelectedHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(RevealSelectedHotkeyTextBox, LocalHotkeyHintText, e, true);
        private void OpenSelectedHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(OpenSelectedHotkeyTextBox, LocalHotkeyHintText, e, true);
        private void OpenFolderInFsdHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureShortcut(OpenFolderInFsdHotkeyTextBox, LocalHotkeyHintText, e, true);

        private static bool IsModifierKey(Key key) =>
            key is Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or
                Key.LeftCtrl or Key.RightCtrl or Key.LWin or Key.RWin;

        /// <summary>
        /// While Alt is held, WPF reports Key.System and puts the real key in SystemKey; for
        /// example Alt+Up arrives as Key.System with SystemKey Up, so without this the captured key
        /// would be System.
        /// </summary>
        private static Key EffectiveKey(KeyEventArgs e) => e.Key == Key.System ? e.SystemKey : e.Key;

        /// <summary>
        /// Turns a key press into a gesture string in target. The event is marked handled first so
        /// the press never reaches the text box as typing, even when it is rejected or is only a
        /// modifier.
        /// </summary>
        private void CaptureShortcut(System.Windows.Controls.TextBox target, System.Windows.Controls.TextBlock hint, KeyEventArgs e, bool allowUnmodified)
        {
            e.Handled = true;
            var key = EffectiveKey(e);
            // A lone Ctrl, Alt, Shift or Win press leaves the text unchanged, so the user can hold
            // modifiers and then press the main key.
            if (IsModifierKey(key))
                return;
            // Modifiers are read from the current keyboard state, not from the event; holding
            // Ctrl+Shift and pressing V gives FormatGesture(Control | Shift, V).
            var modifiers = Keyboard.Modifiers;
            if (!allowUnmodified && modifiers == ModifierKeys.None)
            {
                hint.Text = "Add Ctrl, Alt, Shift or Win to this shortcut.";
                return;
            }
            target.Text = GlobalHotkeyService.FormatGesture(modifiers, key);
            hint.Text = "Shortcut captured.";
        }

        /// <summary>
        /// The reset handlers only change the text box; nothing is stored until Save_Click passes
        /// all its checks.
        /// </summary>
        private void ResetHotkey_Click(object sender, RoutedEventArgs e)
        {
            HotkeyTextBox.Text = "Ctrl+Alt+F";
            HotkeyHintText.Text = "Default shortcut restored.";
        }

        private void ResetFocusPathHotkey_Click(object sender, RoutedEventArgs e) { FocusPathHotkeyTextBox.Text = "Ctrl+L"; LocalHotkeyHintText.Text = "Focus folder/path default restored."; }
        private void ResetFocusFindHotkey_Click(object sender, RoutedEventArgs e) { FocusFindHotkeyTextBox.Text = "Ctrl+F"; LocalHotkeyHintText.Text = "Focus Find default restored."; }
        private void ResetFocusGridHotkey_Click(object sender, RoutedEventArgs e) { FocusGridHotkeyTextBox.Text = "Ctrl+G"; LocalHotkeyHintText.Text = "Focus grid default restored."; }
        private void ResetGoUpHotkey_Click(object sender, RoutedEventArgs e) { GoUpHotkeyTextBox.Text = "Alt+Up"; LocalHotkeyHintText.Text = "Parent-folder default restored."; }
        private void ResetCycleViewHotkey_Click(object sender, RoutedEventArgs e) { CycleViewHotkeyTextBox.Text = "Ctrl+Shift+V"; LocalHotkeyHintText.Text = "Cycle View default restored."; }
        private void ResetCycleTypeHotkey_Click(object sender, RoutedEventArgs e) { CycleTypeHotkeyTextBox.Text = "Ctrl+Shift+T"; LocalHotkeyHintText.Text = "Cycle Type default restored."; }
        private void ResetToggleRuleHotkey_Click(object sender, RoutedEventArgs e) { ToggleRuleHotkeyTextBox.Text = "Ctrl+R"; LocalHotkeyHintText.Text = "Rule-only toggle default restored."; }
        private void ResetRevealSelectedHotkey_Click(object sender, RoutedEventArgs e) { RevealSelectedHotkeyTextBox.Text = "Enter"; LocalHotkeyHintText.Text = "Reveal selected item default restored."; }
        private void ResetOpenSelectedHotkey_Click(object sender, RoutedEventArgs e) { OpenSelectedHotkeyTextBox.Text = "Ctrl+Enter"; LocalHotkeyHintText.Text = "Open / run selected item default restored."; }
        private void ResetOpenFolderInFsdHotkey_Click(object sender, RoutedEventArgs e) { OpenFolderInFsdHotkeyTextBox.Text = "Shift+Enter"; LocalHotkeyHintText.Text = "Open folder in FSD default restored."; }

        /// <summary>
        /// Checks run in a fixed order: the ten in-app shortcuts (stopping at the first failure, so
        /// only one message appears), then the global shortcut if enabled, then duplicates, then
        /// reserved keys. Any early return leaves the dialog open and the public properties
        /// unchanged.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var enabled = HotkeyEnabledCheckBox.IsChecked == true;
            if (!TryNormalizeRequired(FocusPathHotkeyTextBox.Text, "Focus folder / path", out var focusPath) ||
                !TryNormalizeRequired(FocusFindHotkeyTextBox.Text, "Focus Find", out var focusFind) ||
                !TryNormalizeRequired(FocusGridHotkeyTextBox.Text, "Focus results grid", out var focusGrid) ||
                !TryNormalizeRequired(GoUpHotkeyTextBox.Text, "Go up one folder", out var goUp) ||
                !TryNormalizeRequired(CycleViewHotkeyTextBox.Text, "Cycle View", out var cycleView) ||
                !TryNormalizeRequired(CycleTypeHotkeyTextBox.Text, "Cycle Type", out var cycleType) ||
                !TryNormalizeRequired(ToggleRuleHotkeyTextBox.Text, "Toggle Rule matches only", out var toggleRule) ||
                !TryNormalizeLocalRequired(RevealSelectedHotkeyTextBox.Text, "Reveal selected item", out var reveal) ||
                !TryNormalizeLocalRequired(OpenSelectedHotkeyTextBox.Text, "Open / run selected item", out var open) ||
                !TryNormalizeLocalRequired(OpenFolderInFsdHotkeyTextBox.Text, "Open folder in FSD", out var openFsd))
                return;

            // normalized serves as both input and output; when the global shortcut is disabled it
            // stays as the trimmed text and is not validated.
            var normalized = HotkeyTextBox.Text.Trim();
            if (enabled && !GlobalHotkeyService.TryNormalizeGesture(normalized, out normalized, out var error))
            {
                MessageBox.Show(this, error, "Global Search Shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Pairs each normalized shortcut with the label used in the duplicate and reserved
            // messages.
            var all = new (string Name, string Shortcut)[]
            {
                ("Focus folder / path", focusPath), ("Focus Find", focusFind), ("Focus results grid", focusGrid),
                ("Go up one folder", goUp), ("Cycle View", cycleView), ("Cycle Type", cycleType),
                ("Toggle Rule matches only", toggleRule), ("Reveal selected item", reveal), ("Open / run selected item", open),
                ("Open folder in FSD", openFsd)
            }.ToList();
            // The global shortcut takes part in the collision checks only while enabled, so a
            // disabled one may share a combination with an in-app shortcut.
            if (enabled)
                all.Add(("Global Search", normalized));
            // Groups case-insensitively by normalized text and takes the first group with two or
            // more entries; if Focus Find and Focus folder / path are both Ctrl+F, the message
            // names both actions.
            var duplicate = all.GroupBy(x => x.Shortcut, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
            if (duplicate != null)
            {
                MessageBox.Show(this, $"The shortcut {duplicate.Key} is assigned more than once ({string.Join(", ", duplicate.Select(x => x.Name))}). Choose a different combination.", "Duplicate shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Membership is an exact, case-insensitive match on the normalized string, so a
            // shortcut is blocked only if it normalizes to one of these spellings.
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "F1", "Escape", "Tab", "Shift+Tab", "Up", "Delete", "Shift+Delete"
            };
            // With no match this yields a default tuple whose Name is null; every real entry has
            // a non-empty name.
            var blocked = all.FirstOrDefault(x => reserved.Contains(x.Shortcut));
            if (!string.IsNullOrEmpty(blocked.Name))
            {
                MessageBox.Show(this, $"{blocked.Shortcut} is reserved by Folder Space Detective's navigation/help/cleanup controls. Choose a different shortcut for {blocked.Name}.", "Reserved shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            GlobalSearchHotkeyEnabled = enabled;
            // When disabled, the trimmed text is kept as entered so the user's choice is still
            // there if the shortcut is turned on again.
            GlobalSearchHotkey = enabled ? normalized : HotkeyTextBox.Text.Trim();
            CycleViewHotkey = cycleView;
            CycleTypeHotkey = cycleType;
            ToggleRuleMatchesHotkey = toggleRule;
            RevealSelectedHotkey = reveal;
            OpenSelectedHotkey = open;
            FocusPathHotkey = focusPath;
            FocusFindHotkey = focusFind;
            FocusGridHotkey = focusGrid;
            GoUpHotkey = goUp;
            OpenFolderInFsdHotkey = openFsd;
            CloseToTray = CloseToTrayCheckBox.IsChecked == true;
            StartWithWindowsMinimized = StartWithWindowsCheckBox.IsChecked == true;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true, which is the caller's signal to read the properties above.
            DialogResult = true;
        }

        /// <summary>
        /// A null value becomes an empty string before trimming. On failure the normalizer's error
        /// is shown in a box titled after the action, for example "Cycle View Shortcut", and false
        /// stops Save_Click.
        /// </summary>
        private bool TryNormalizeRequired(string? value, string name, out string normalized)
        {
            if (GlobalHotkeyService.TryNormalizeGesture((value ?? "").Trim(), out normalized, out var error))
                return true;
            MessageBox.Show(this, error, $"{name} Shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Same as TryNormalizeRequired but validates with TryNormalizeLocalGesture, which is used
        /// for the three shortcuts whose capture allows unmodified keys.
        /// </summary>
        private bool TryNormalizeLocalRequired(string? value, string name, out string normalized)
        {
            if (GlobalHotkeyService.TryNormalizeLocalGesture((value ?? "").Trim(), out normalized, out var error))
                return true;
            MessageBox.Show(this, error, $"{name} Shortcut", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
