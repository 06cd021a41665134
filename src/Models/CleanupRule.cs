/*
 * Model for one cleanup rule that matches on a target kind and a pattern, with optional age and
 * size limits. Only Enabled raises PropertyChanged. Changes to the other properties raise no
 * notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FolderSpaceDetective.Models
{
    public sealed class CleanupRule : INotifyPropertyChanged
    {
        private bool _enabled = true;

        public string Name { get; set; } = "New rule";
        /// <summary>
        /// Target holds one of the RuleTargets strings rather than an enum value.
        /// </summary>
        public string Target { get; set; } = RuleTargets.FolderName;
        public string Pattern { get; set; } = "*";

        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting the same value again returns early, so no notification is raised.
                if (_enabled == value)
                    return;

                _enabled = value;
                OnPropertyChanged();
            }
        }

        public int? MinimumAgeDays { get; set; }
        public double? MinimumSizeMB { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, here "Enabled".
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class RuleTargets
    {
        public const string FolderName = "Folder name";
        public const string FileName = "File name";
        public const string FileExtension = "File extension";
        public const string PathContains = "Path contains";

        /// <summary>
        /// Lists the four target strings in declaration order.
        /// </summary>
        public static readonly string[] All =
        [
            FolderName,
            FileName,
            FileExtension,
            PathContains
        ];
    }
}
