/*
 * One live update batch: upserted nodes, deleted path prefixes and a change count.
 */
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed record LiveIndexMutation(
    IReadOnlyList<ScanNode> Upserts,
    IReadOnlyList<string> DeletedPrefixes,
    int ChangeCount);
