/*
 * Declares immutable records for service responses, resolved file paths and loaded index or
 * search-catalog results, each loaded result paired with the UTC time it was saved.
 */
using System.IO.Pipes;
using System.Text.Json;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;


/// <summary>
/// Only Success and Message are required, so a response built from those two reports protocol
/// version 1 and null for every other field.
/// </summary>
public sealed record IndexServiceResponse(
    bool Success,
    string Message,
    int ProtocolVersion = 1,
    string? ServiceVersion = null,
    NtfsMonitorCapability? Capability = null,
    NtfsJournalReadResult? Journal = null,
    string? ServiceBuildId = null,
    NtfsMftPage? Mft = null,
    NtfsIdJournalPage? RawJournal = null,
    IReadOnlyList<NtfsResolvedFilePath>? ResolvedPaths = null);
public sealed record NtfsResolvedFilePath(ulong FileReference, string Path);
public sealed record IndexLoadResult(ScanNode Root, string IndexedRootPath, DateTime SavedUtc);
public sealed record SearchCatalogLoadResult(IReadOnlyList<ScanNode> Items, DateTime SavedUtc);
