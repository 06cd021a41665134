/*
 * Suggestion record. Source is shown unchanged, and the size shows formatted.
 */
namespace FolderSpaceDetective.Models
{
    public sealed record FolderPathSuggestion(
        string FullPath,
        long SizeBytes,
        string Source)
    {
        public string DisplaySize => FileSizeFormatter.Format(SizeBytes);
        public string SourceDisplay => Source;
    }
}
