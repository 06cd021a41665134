/*
 * Totals for one file type. Percentage is already in percent units, so 12.34 displays as "12.3%".
 */
namespace FolderSpaceDetective.Models
{
    public sealed class FileTypeSummary
    {
        public required string Type { get; init; }
        public long FileCount { get; init; }
        public long SizeBytes { get; init; }
        public double Percentage { get; init; }

        public string DisplaySize => FileSizeFormatter.Format(SizeBytes);
        public string PercentageDisplay => $"{Percentage:0.0}%";
    }
}
