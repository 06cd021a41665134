/*
 * Settings model for indexed folders, size coloring, views, window behavior and hotkeys, written
 * and read with System.Text.Json. Properties marked JsonIgnore are text built from the stored
 * values at read time and are never saved. SizeColorRules.Normalize must be called before its
 * thresholds are trusted, since deserialized values can arrive in any order or range. Hotkeys are
 * kept as plain text, and defaults apply whenever a property is missing from the saved data.
 */
using System.Text.Json.Serialization;

namespace FolderSpaceDetective.Models
{
    /// <summary>
    /// Per-folder indexing options plus the change-journal position and the counts from the last
    /// refresh.
    /// </summary>
    public sealed class IndexedFolderSettings
    {
        public bool MonitorChanges { get; set; }
        public ulong ChangeJournalId { get; set; }
        public long LastJournalPosition { get; set; }
        public DateTime? LastMonitorCheckpointUtc { get; set; }
        public DateTime? LastAutoRecoveryAttemptUtc { get; set; }

        [JsonIgnore]
        public string RefreshDisplay
        {
            get
            {
                // All four conditions must hold before the text reads as live. For example,
                // MonitorChanges true with LastJournalPosition still 0 falls through to the
                // interval text.
                if (MonitorChanges
                    && ChangeJournalId != 0
                    && LastJournalPosition > 0
                    && LastMonitorCheckpointUtc is not null)
                {
                    return "Live / as needed";
                }

                // A value outside the defined members, such as a stray number read from JSON,
                // shows as "Daily", the same as the RefreshInterval default.
                return RefreshInterval switch
                {
                    IndexRefreshInterval.Never => "Never",
                    IndexRefreshInterval.Every6Hours => "Every 6 hours",
                    IndexRefreshInterval.Every12Hours => "Every 12 hours",
                    IndexRefreshInterval.Daily => "Daily",
                    IndexRefreshInterval.Weekly => "Weekly",
                    _ => "Daily"
                };
            }
        }

        [JsonIgnore]
        public string LastRefreshDisplay =>
            LastRefreshUtc is null
                ? "Never"
                : LastRefreshUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        [JsonIgnore]
        public string MonitorDisplay => MonitorChanges ? "On" : "Off";

        public string Path { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public IndexRefreshInterval RefreshInterval { get; set; } = IndexRefreshInterval.Daily;
        public bool RefreshIfOverdueOnStartup { get; set; } = true;
        public DateTime? LastRefreshUtc { get; set; }
        public long LastKnownFileCount { get; set; }
        public long LastKnownFolderCount { get; set; }
        public long LastKnownBytes { get; set; }
        public double LastRefreshDurationSeconds { get; set; }
    }

    public sealed class SizeColorRules
    {
        public SizeColorMode Mode { get; set; }

        public double VeryHighPercent { get; set; } = 75;
        public double HighPercent { get; set; } = 50;
        public double MediumPercent { get; set; } = 25;
        public double LowPercent { get; set; } = 10;

        public double VeryHighSizeMb { get; set; } = 5000;
        public double HighSizeMb { get; set; } = 1000;
        public double MediumSizeMb { get; set; } = 500;
        public double LowSizeMb { get; set; } = 100;

        /// <summary>
        /// Each percent and size threshold is capped by the already-corrected one above it, so
        /// VeryHigh &gt;= High &gt;= Medium &gt;= Low &gt;= 0 holds afterwards. For example,
        /// VeryHighPercent 120 and HighPercent 150 become 100 and 100.
        /// </summary>
        public void Normalize()
        {
            VeryHighPercent = Math.Clamp(VeryHighPercent, 0, 100);
            HighPercent = Math.Clamp(HighPercent, 0, VeryHighPercent);
            MediumPercent = Math.Clamp(MediumPercent, 0, HighPercent);
            LowPercent = Math.Clamp(LowPercent, 0, MediumPercent);

            // Size thresholds have no upper limit, so only a negative value is changed, to 0.
            VeryHighSizeMb = Math.Max(0, VeryHighSizeMb);
            HighSizeMb = Math.Clamp(HighSizeMb, 0, VeryHighSizeMb);
            MediumSizeMb = Math.Clamp(MediumSizeMb, 0, HighSizeMb);
            LowSizeMb = Math.Clamp(LowSizeMb, 0, MediumSizeMb);
        }
    }

    public enum IndexRefreshInterval
    {
        Never,
        Every6Hours,
        Every12Hours,
        Daily,
        Weekly
    }

    public enum SizeColorMode
    {
        PercentOfLargest,
        SizeMb
    }

    public enum DefaultFolderView
    {
        CurrentFolder,
        AllDescendants
    }

    /// <summary>
    /// Hotkey defaults stay in step with QuickAccessSettingsWindow.
    /// </summary>
    public sealed class AppSettings
    {
        public List<IndexedFolderSettings> IndexedFolders { get; set; } = new();
        public List<string> ExcludedFolders { get; set; } = new();
        public bool ExcludeWindowsRecycleBin { get; set; } = true;
        public bool UseSavedIndexes { get; set; } = true;
        public bool BackgroundIndexRefreshEnabled { get; set; } = true;
        public bool SizeColoringEnabled { get; set; }
        public SizeColorRules SizeColorRules { get; set; } = new();
        public DefaultFolderView DefaultFolderView { get; set; } = DefaultFolderView.CurrentFolder;
        /// <summary>
        /// Holds one flag per string key and starts empty.
        /// </summary>
        public Dictionary<string, bool> GridColumnVisibility { get; set; } = new();
        public bool CloseToTray { get; set; }
        public bool StartWithWindowsMinimized { get; set; }
        /// <summary>
        /// The global search hotkey is off by default, even though its key text has a default.
        /// </summary>
        public bool GlobalSearchHotkeyEnabled { get; set; }
        /// <summary>
        /// Hotkeys are written as modifiers and a key joined by "+", for example "Ctrl+Alt+F".
        /// </summary>
        public string GlobalSearchHotkey { get; set; } = "Ctrl+Alt+F";
        public string CycleViewHotkey { get; set; } = "Ctrl+Shift+V";
        public string CycleTypeHotkey { get; set; } = "Ctrl+Shift+T";
        public string ToggleRuleMatchesHotkey { get; set; } = "Ctrl+R";
        public string RevealSelectedHotkey { get; set; } = "Enter";
        public string OpenSelectedHotkey { get; set; } = "Ctrl+Enter";
        public string FocusPathHotkey { get; set; } = "Ctrl+L";
        public string FocusFindHotkey { get; set; } = "Ctrl+F";
        public string FocusGridHotkey { get; set; } = "Ctrl+G";
        public string GoUpHotkey { get; set; } = "Alt+Up";
        public string OpenFolderInFsdHotkey { get; set; } = "Shift+Enter";
    }
}
