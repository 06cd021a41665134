/*
 * Event payloads for a live folder index: a bulk change count, a monitor status message with error
 * and continuation flags, and a saved checkpoint.
 */
using System;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed record LiveIndexBulkUpdatedEventArgs(string RootPath, int ChangeCount);

/// <summary>
/// Unless a caller overrides them, a status is not an error, does not mark monitoring as able to
/// continue, and requests auto repair now.
/// </summary>
public sealed record LiveIndexMonitorStatusEventArgs(
    string RootPath,
    string Message,
    bool IsError = false,
    bool LiveMonitoringCanContinue = false,
    bool AutoRepairNow = true);

/// <summary>
/// Its properties are set only in the constructor.
/// </summary>
public sealed class LiveIndexCheckpointSavedEventArgs : EventArgs
{
    public LiveIndexCheckpointSavedEventArgs(IndexedFolderSettings settings, ulong journalId, long nextUsn)
    {
        Settings = settings;
        JournalId = journalId;
        NextUsn = nextUsn;
    }

    public IndexedFolderSettings Settings { get; }

    public ulong JournalId { get; }

    public long NextUsn { get; }
}
