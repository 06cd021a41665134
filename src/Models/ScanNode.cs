using System.Text.Json.Serialization;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective.Models
{
    /// <summary>
    /// One file or folder of a scanned tree. A folder's sizes and counts are sums over its
    /// descendants (FolderCount leaves the folder itself out); a file counts as one file.
    /// </summary>
    public sealed class ScanNode
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public bool IsDirectory { get; set; }
        public long SizeBytes { get; set; }
        public long FileCount { get; set; }
        public long FolderCount { get; set; }

        /// <summary>
        /// Local time; DateTime.MinValue when unknown.
        /// </summary>
        public DateTime LastModified { get; set; }
        public string? Note { get; set; }

        [JsonIgnore]
        public ScanNode? Parent { get; set; }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public double PercentOfParent { get; set; }
        public string? RuleMatchReason { get; set; }
        public bool HasSizeMetadata { get; set; } = true;

        /// <summary>
        /// Kept largest first.
        /// </summary>
        public List<ScanNode> Children { get; set; } = new();

        [JsonIgnore]
        public bool IsRuleMatch => !string.IsNullOrEmpty(RuleMatchReason);

        [JsonIgnore]
        public string ParentPath => Path.GetDirectoryName(FullPath) ?? string.Empty;

        [JsonIgnore]
        public string Kind
        {
            get
            {
                if (IsDirectory)
                {
                    return "Folder";
                }

                string extension = Path.GetExtension(Name);
                return string.IsNullOrEmpty(extension) ? "File" : extension.TrimStart('.').ToUpperInvariant();
            }
        }

        /// <summary>
        /// Rows without sizes (HasSizeMetadata false) are classed by path only, so their zero
        /// counts are not taken for an empty folder.
        /// </summary>
        [JsonIgnore]
        public string CleanupGuidanceDisplay => (HasSizeMetadata ? CleanupGuidanceService.Classify(this) : CleanupGuidanceService.Classify(FullPath, IsDirectory)).Display;

        [JsonIgnore]
        public string DisplaySize => FileSizeFormatter.Format(SizeBytes);

        /// <summary>
        /// Pre-order, with an explicit stack, so very deep or large trees do not recurse.
        /// </summary>
        public IEnumerable<ScanNode> DescendantsAndSelf()
        {
            var stack = new Stack<ScanNode>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                ScanNode node = stack.Pop();
                yield return node;
                for (int i = node.Children.Count - 1; i >= 0; i--)
                {
                    stack.Push(node.Children[i]);
                }
            }
        }
    }
}
