/*
 * Two records describing whether a volume supports NTFS change-journal monitoring and what a
 * single journal read returned.
 */
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace FolderSpaceDetective.Services;

public sealed record NtfsMonitorCapability(
    bool IsLocalNtfs,
    bool JournalAvailable,
    ulong JournalId,
    long FirstUsn,
    long NextUsn,
    string Message);

/// <summary>
/// JournalTipUsn and ScannedRecordCount default to zero when the creator omits them.
/// </summary>
public sealed record NtfsJournalReadResult(
    bool Success,
    bool RequiresFullRefresh,
    long NextUsn,
    IReadOnlyList<LiveFileChange> Changes,
    string Message,
    long JournalTipUsn = 0,
    int ScannedRecordCount = 0);
