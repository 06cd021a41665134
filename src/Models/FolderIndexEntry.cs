/*
 * Immutable record pairing a full path with a byte size.
 */
namespace FolderSpaceDetective.Models
{
    public sealed record FolderIndexEntry(
        string FullPath,
        long SizeBytes);
}
