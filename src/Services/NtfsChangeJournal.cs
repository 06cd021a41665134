/*
 * Decides whether a path sits on a ready local NTFS volume whose change journal can be queried,
 * and replays journal records written after a saved checkpoint as path-level live changes. Check
 * runs at the start of every ReadChanges call and supplies the journal ID and USN range that the
 * checkpoint is validated against. ReadChanges reads records in 1 MiB batches, keeps the latest
 * record for each parent, name and old-name flag, and then turns each one into a path by opening
 * the parent reference with OpenFileById and asking for its final path. A dictionary local to each
 * call caches resolved references across records. A bounded run returns a resumable cursor instead
 * of finishing.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FolderSpaceDetective.Services;

/// <summary>NTFS USN journal access: checks journal availability for a volume and replays
/// changes recorded after a saved checkpoint.</summary>
public static class NtfsChangeJournal
{
    /// <summary>
    /// Access and sharing flags for CreateFile and OpenFileById. Every open passes all three share
    /// modes, so this reader does not lock out other readers, writers or deleters of the volume or
    /// file.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint FileReadAttributes = 0x80;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint FileShareDelete = 0x00000004;
    private const uint OpenExisting = 3;
    /// <summary>
    /// Passed to OpenFileById so that a reference naming a directory can be opened as well as a
    /// file.
    /// </summary>
    private const uint FileFlagBackupSemantics = 0x02000000;
    /// <summary>
    /// Control codes sent through DeviceIoControl: one reads records, the other queries the
    /// journal's ID and USN range.
    /// </summary>
    private const uint FsctlReadUsnJournal = 0x000900BB;
    private const uint FsctlQueryUsnJournal = 0x000900F4;
    /// <summary>
    /// Reason bits carried in each record's reason field; one record can combine several of them.
    /// </summary>
    private const uint UsnReasonDataOverwrite = 0x00000001;
    private const uint UsnReasonDataExtend = 0x00000002;
    private const uint UsnReasonDataTruncation = 0x00000004;
    private const uint UsnReasonFileCreate = 0x00000100;
    private const uint UsnReasonFileDelete = 0x00000200;
    private const uint UsnReasonRenameOldName = 0x00001000;
    private const uint UsnReasonRenameNewName = 0x00002000;
    private const uint UsnReasonBasicInfoChange = 0x00008000;
    // Any of these can affect operational reporting. Close-only records and
    // object-id/stream metadata churn that cannot change the measured tree are noise.
    private const uint RelevantReasons = UsnReasonDataOverwrite | UsnReasonDataExtend |
        UsnReasonDataTruncation | UsnReasonFileCreate | UsnReasonFileDelete |
        UsnReasonRenameOldName | UsnReasonRenameNewName | UsnReasonBasicInfoChange;

    /// <summary>
    /// Opens the volume device path that OpenVolume builds.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    /// <summary>
    /// Query overload: it takes no input and writes the journal description straight into a
    /// UsnJournalDataV0.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        nint lpInBuffer,
        uint nInBufferSize,
        out UsnJournalDataV0 lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        nint lpOverlapped);

    /// <summary>
    /// Read overload: the request struct is passed by reference and the records land in an
    /// unmanaged buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        ref ReadUsnJournalDataV0 lpInBuffer,
        uint nInBufferSize,
        nint lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        nint lpOverlapped);

    /// <summary>
    /// Opens a file or directory by its reference, using the volume handle to identify the volume.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle OpenFileById(
        SafeFileHandle hVolumeHint,
        ref FileIdDescriptor lpFileId,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwFlagsAndAttributes);

    /// <summary>
    /// Returns the number of characters written, or the size needed when the buffer is too small;
    /// flags 0 asks for the normal DOS-style path.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(
        SafeFileHandle hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

    /// <summary>Check whether NTFS USN journal monitoring is usable for a path.</summary>
    public static NtfsMonitorCapability Check(string path)
    {
        // Any exception, such as DriveInfo rejecting the root, becomes an unavailable capability
        // instead of propagating to the caller.
        try
        {
            // A null root is treated as empty and is rejected on the next line.
            string root = Path.GetPathRoot(IndexStore.NormalizePath(path)) ?? "";
            if (string.IsNullOrWhiteSpace(root))
                return new NtfsMonitorCapability(false, false, 0, 0, 0, "Monitor changes needs a local NTFS volume.");
            DriveInfo drive = new(root);
            // Only fixed and removable drives qualify; drives that are not ready and every other
            // drive type are rejected.
            if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
                return new NtfsMonitorCapability(false, false, 0, 0, 0, "Monitor changes needs an available local volume.");
            if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                return new NtfsMonitorCapability(false, false, 0, 0, 0,
                    $"Monitor changes is available for NTFS volumes; this volume is {drive.DriveFormat}.");
            using SafeFileHandle volume = OpenVolume(root, GenericRead);
            // When the volume cannot be opened, the first flag stays true and only journal
            // catch-up is reported unavailable, with zero journal values.
            if (volume.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                // Error code 5 gets the elevation message; any other code is shown using its
                // system message text.
                string why = err == 5
                    ? "Restart catch-up needs elevated NTFS journal access on this PC."
                    : $"Restart catch-up is unavailable ({new Win32Exception(err).Message}).";
                return new NtfsMonitorCapability(true, false, 0, 0, 0,
                    $"NTFS live monitoring is available while FSD is open. {why} Scheduled refresh handles changes made while FSD is closed.");
            }
            if (!TryQuery(volume, out var journal, out string error))
                return new NtfsMonitorCapability(true, false, 0, 0, 0,
                    $"NTFS live monitoring is available while FSD is open. Journal catch-up is unavailable ({error}).");
            // The journal ID and the FirstUsn to NextUsn range returned here are the bounds
            // ReadChanges checks a saved checkpoint against.
            return new NtfsMonitorCapability(true, true, journal.UsnJournalId,
                journal.FirstUsn, journal.NextUsn, "NTFS monitoring available. Live changes and journal catch-up are available.");
        }
        catch (Exception ex)
        {
            return new NtfsMonitorCapability(false, false, 0, 0, 0, "Monitor changes unavailable: " + ex.Message);
        }
    }

    /// <summary>Read missed NTFS journal records after a saved checkpoint.</summary>
    /// <remarks>Records are read as USN_RECORD_V2: length 0, version 4, reference 8,
    /// parent 16, USN 24, time 32, reason 40, source 44, security-id 48, attributes 52,
    /// name length 56 and name offset 58.</remarks>
    public static NtfsJournalReadResult ReadChanges(string monitoredRoot,
        ulong expectedJournalId, long startUsn, int maxRecords = 250_000)
    {
        // Size of the single unmanaged buffer reused for every journal read in this call.
        const int bufferSize = 1024 * 1024;
        // Capability is queried again on each call. Its NextUsn is a snapshot that marks where
        // this replay stops.
        var capability = Check(monitoredRoot);
        if (!capability.IsLocalNtfs || !capability.JournalAvailable)
            return new NtfsJournalReadResult(false, true, startUsn, Array.Empty<LiveFileChange>(),
                "The NTFS journal is not available, so missed changes cannot be replayed safely.");
        // A zero journal ID or a non-positive USN means no checkpoint has been saved.
        if (expectedJournalId == 0 || startUsn <= 0)
            return new NtfsJournalReadResult(false, true, startUsn, Array.Empty<LiveFileChange>(),
                "No journal checkpoint exists yet; a full baseline refresh is required once.");
        // The checkpoint must belong to the current journal and lie inside the range FirstUsn to
        // NextUsn. For example, with FirstUsn 1000 and a checkpoint of 800, records 800 to 999 are
        // gone, so the replay is refused.
        if (capability.JournalId != expectedJournalId || startUsn < capability.FirstUsn || startUsn > capability.NextUsn)
            return new NtfsJournalReadResult(false, true, startUsn, Array.Empty<LiveFileChange>(),
                "The saved journal checkpoint is no longer valid; a full verification refresh is required.");
        // A checkpoint already at the tip means there is nothing to read; it succeeds and keeps
        // the same cursor.
        if (startUsn == capability.NextUsn)
            return new NtfsJournalReadResult(true, false, capability.NextUsn,
                Array.Empty<LiveFileChange>(), "No missed filesystem changes.");

        // Check has already obtained a non-empty root from this same path, which the non-null
        // assertion relies on.
        string root = Path.GetPathRoot(IndexStore.NormalizePath(monitoredRoot))!;
        using SafeFileHandle volume = OpenVolume(root, GenericRead);
        if (volume.IsInvalid)
            return new NtfsJournalReadResult(false, true, startUsn, Array.Empty<LiveFileChange>(),
                "The NTFS journal could not be opened for catch-up (" +
                new Win32Exception(Marshal.GetLastWin32Error()).Message + ").");

        // Released in the finally block on every return path, including the early returns inside
        // the loop.
        nint buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // The reason mask filters records in the kernel. Zero timeout and zero bytes-to-wait
            // make the read return immediately, and the request is tied to the journal ID
            // validated above.
            var request = new ReadUsnJournalDataV0
            {
                StartUsn = startUsn,
                ReasonMask = RelevantReasons,
                ReturnOnlyOnClose = 0,
                Timeout = 0,
                BytesToWaitFor = 0,
                UsnJournalId = expectedJournalId
            };
            var changes = new List<LiveFileChange>();
            // Maps a file reference to its resolved path and is shared by every resolution in this
            // call.
            var parentPathCache = new Dictionary<ulong, string>();
            int unresolvedParents = 0;
            int processed = 0;
            // Keyed by parent, name and old-name flag, so a later record for the same entry
            // replaces an earlier one. The old-name and new-name halves of a rename within one
            // directory stay as separate entries.
            var rawChanges = new Dictionary<(ulong ParentReference, string Name, bool OldName), RawJournalChange>();
            // When the monitored root is the whole drive, every resolved path is kept and any
            // unresolved record makes the replay fail.
            bool isDriveRoot = string.Equals(IndexStore.NormalizePath(monitoredRoot), IndexStore.NormalizePath(root), StringComparison.OrdinalIgnoreCase);
            // Flushes all buffered records into changes. It runs only before a bounded early
            // return and after the last batch, so resolution reflects the volume's current state
            // rather than its state when each record was written.
            void ResolvePendingChanges()
            {
                // Ordering by Sequence emits changes in journal order of each key's surviving
                // record.
                foreach (var item in rawChanges.Values.OrderBy(item => item.Sequence))
                {
                    // Resolve the parent handle, not the record name. If the parent cannot
                    // be resolved and the object was neither deleted nor renamed away, fall
                    // back to its own File Reference Number to recover its path.
                    string? parent = ResolvePathByFileId(volume, item.ParentReference, parentPathCache);
                    string? path = parent is null ? null : Path.Combine(parent, item.Name);
                    // The fallback is skipped for deletions and rename sources: a deleted file
                    // cannot be opened, and a renamed file's own reference now leads to its new
                    // name.
                    if (path is null && (item.Reason & (UsnReasonFileDelete | UsnReasonRenameOldName)) == 0)
                        path = ResolvePathByFileId(volume, item.FileReference, parentPathCache);
                    // Unresolved records are dropped and counted; the count only causes a failure
                    // for drive-root monitoring.
                    if (path is null) { unresolvedParents++; continue; }
                    // Paths outside the monitored subtree are discarded here.
                    if (isDriveRoot || IsUnderRoot(monitoredRoot, path))
                        changes.Add(new LiveFileChange(MapKind(item.Reason), path));
                    // A renamed directory's cached path is stale, so it is evicted and later
                    // lookups through that reference resolve it again.
                    if ((item.Reason & (UsnReasonRenameOldName | UsnReasonRenameNewName)) != 0)
                        parentPathCache.Remove(item.FileReference);
                }
                rawChanges.Clear();
            }

            // Caps the record count between 1 and 250,000; zero or a negative value becomes 1.
            int bound = Math.Clamp(maxRecords, 1, 250_000);
            while (request.StartUsn < capability.NextUsn)
            {
                // On success the buffer starts with an 8-byte next USN, followed by packed
                // variable-length records.
                if (!DeviceIoControl(volume, FsctlReadUsnJournal, ref request,
                    (uint)Marshal.SizeOf<ReadUsnJournalDataV0>(), buffer, bufferSize, out uint returned, IntPtr.Zero))
                {
                    string error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return new NtfsJournalReadResult(false, true, request.StartUsn, changes, "Reading the NTFS journal failed (" + error + ").");
                }
                // Fewer than 8 bytes cannot hold even the next-USN header.
                if (returned < 8)
                    return new NtfsJournalReadResult(false, true, request.StartUsn, changes, "NTFS returned an incomplete journal buffer; index verification is required.");
                long nextUsn = Marshal.ReadInt64(buffer);
                int offset = 8;
                // 60 bytes is the fixed part of a version 2 record up to the end of the
                // name-offset field. A record of length 80 at offset 8 is followed by the next
                // record at offset 88.
                while (offset + 60 <= returned)
                {
                    nint record = IntPtr.Add(buffer, offset);
                    int length = Marshal.ReadInt32(record, 0);
                    // This check also rejects a zero length, which would otherwise keep the offset
                    // from advancing.
                    if (length < 60 || offset + length > returned)
                        return new NtfsJournalReadResult(false, true, request.StartUsn, changes, "NTFS returned an invalid journal record; index verification is required.");
                    // Every record counts toward the bound, including other versions and filtered
                    // ones, and the check runs before parsing. With a bound of 3, the fourth
                    // record sees 3 here, stays unread, and the run reports 3 records processed.
                    if (processed++ >= bound)
                    {
                        ResolvePendingChanges();
                        if (unresolvedParents > 0 && isDriveRoot)
                            return new NtfsJournalReadResult(false, true, request.StartUsn, changes,
                                "The journal contains unresolved drive-root records; baseline verification is required.");
                        // The cursor has advanced only through fully resolved records.
                        // Persist it and let the next bounded run continue where this
                        // one stopped instead of replaying an already-resolved prefix.
                        long next = Marshal.ReadInt64(record, 24);
                        // A cursor that does not move beyond the start would make the next run
                        // repeat this same work.
                        if (next <= request.StartUsn)
                            return new NtfsJournalReadResult(false, true, request.StartUsn, changes,
                                "The journal cursor could not advance; verification is required.");
                        // Unlike the failure paths, both flags are false here. The partial changes
                        // are returned together with the snapshot tip and the count of records
                        // handled.
                        return new NtfsJournalReadResult(false, false, next, changes,
                            $"Processed {processed - 1:N0} journal records; continuing from the next unread record.",
                            capability.NextUsn, processed - 1);
                    }
                    // Only version 2 records are parsed; records of other versions still count and
                    // are skipped.
                    int version = Marshal.ReadInt16(record, 4);
                    if (version == 2)
                    {
                        ulong fileRef = (ulong)Marshal.ReadInt64(record, 8);
                        ulong parentRef = (ulong)Marshal.ReadInt64(record, 16);
                        uint reason = (uint)Marshal.ReadInt32(record, 40);
                        ushort nameLength = (ushort)Marshal.ReadInt16(record, 56);
                        ushort nameOffset = (ushort)Marshal.ReadInt16(record, 58);
                        // The name length is in bytes, so it must be even for UTF-16 text and must
                        // fit inside the record.
                        if (nameLength > 0 && (nameLength & 1) == 0 && nameOffset + nameLength <= length && IsRelevantReason(reason))
                        {
                            // The byte length is halved to get the number of UTF-16 characters.
                            string name = Marshal.PtrToStringUni(IntPtr.Add(record, nameOffset), nameLength / 2) ?? "";
                            // Overwrites any earlier record with the same key; the stored Sequence
                            // is the running processed count.
                            rawChanges[(parentRef, name, (reason & UsnReasonRenameOldName) != 0)] =
                                new RawJournalChange(fileRef, parentRef, name, reason, processed);
                        }
                    }
                    offset += length;
                }
                // A next USN not beyond the request start would make the loop spin forever.
                if (nextUsn <= request.StartUsn)
                    return new NtfsJournalReadResult(false, true, request.StartUsn, changes, "The journal reader made no forward progress; verification is required.");
                request.StartUsn = nextUsn;
            }
            ResolvePendingChanges();
            if (unresolvedParents > 0 && isDriveRoot)
                return new NtfsJournalReadResult(false, true, request.StartUsn, changes,
                    "Some journal records could not be resolved to paths; a full drive refresh is required for correctness.");
            if (request.StartUsn < capability.NextUsn)
                return new NtfsJournalReadResult(false, true, request.StartUsn, changes, "The journal stopped short of its recorded tip; verification is required.");
            // The returned cursor is the new checkpoint. It can lie past the snapshot tip when the
            // final batch reported a later next USN.
            return new NtfsJournalReadResult(true, false, request.StartUsn, changes, $"Replayed {changes.Count:N0} missed filesystem change(s).",
                capability.NextUsn, processed);
        }
        finally
        {
            // Frees the buffer allocated before the try block.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Asks the volume for its journal ID and USN range; on failure it returns false along with the
    /// system message for the last error.
    /// </summary>
    private static bool TryQuery(SafeFileHandle handle, out UsnJournalDataV0 journal, out string error)
    {
        if (DeviceIoControl(handle, FsctlQueryUsnJournal, IntPtr.Zero, 0,
            out journal, (uint)Marshal.SizeOf<UsnJournalDataV0>(), out _, IntPtr.Zero))
        {
            error = ""; return true;
        }
        error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
        return false;
    }

    /// <summary>
    /// Turns a root such as C:\ into \\.\C:, the device path for the volume itself, and opens it
    /// with full sharing and no flags.
    /// </summary>
    private static SafeFileHandle OpenVolume(string root, uint desiredAccess)
        => CreateFile(@"\\.\" + root.TrimEnd('\\'), desiredAccess,
            FileShareRead | FileShareWrite | FileShareDelete, IntPtr.Zero,
            OpenExisting, 0, IntPtr.Zero);

    /// <summary>Resolve unexpired USN file references without enumerating the volume.</summary>
    public static IReadOnlyList<NtfsResolvedFilePath> ResolveFileReferences(
        string volumeRoot, IReadOnlyList<ulong> fileReferences)
    {
        string root = IndexStore.NormalizePath(volumeRoot);
        // Only whole-volume roots and lists of at most 256 references are served; anything else
        // yields an empty list rather than an error.
        if (!IndexRecoveryPolicy.IsWholeVolume(root) || fileReferences.Count > 256) return Array.Empty<NtfsResolvedFilePath>();
        using SafeFileHandle volume = OpenVolume(root, GenericRead);
        if (volume.IsInvalid) return Array.Empty<NtfsResolvedFilePath>();
        var cache = new Dictionary<ulong, string>();
        var results = new List<NtfsResolvedFilePath>();
        // Duplicates are resolved once; references of zero are skipped.
        foreach (ulong fileReference in fileReferences.Distinct())
        {
            if (fileReference == 0) continue;
            string? path = ResolvePathByFileId(volume, fileReference, cache);
            // References that fail to open or resolve outside the root are left out, so the result
            // can be shorter than the input. Each entry carries its reference so callers can match
            // it.
            if (path is not null && IsUnderRoot(root, path)) results.Add(new NtfsResolvedFilePath(fileReference, path));
        }
        return results;
    }

    /// <summary>
    /// Opens the reference with attribute-read access and reads its final path. Successes are
    /// cached but failures are not, so an unresolved reference is tried again on each call.
    /// </summary>
    private static string? ResolvePathByFileId(SafeFileHandle volume, ulong fileReference, IDictionary<ulong, string> cache)
    {
        if (cache.TryGetValue(fileReference, out string? cached)) return cached;
        // Size must equal the struct's marshaled size. The unchecked cast turns references with
        // the high bit set into negative longs without overflow.
        var descriptor = new FileIdDescriptor
        {
            Size = (uint)Marshal.SizeOf<FileIdDescriptor>(), Type = FileIdType.FileIdType,
            Id = new FileIdUnion { FileId = unchecked((long)fileReference) }
        };
        using SafeFileHandle handle = OpenFileById(volume, ref descriptor, FileReadAttributes,
            FileShareRead | FileShareWrite | FileShareDelete, IntPtr.Zero, FileFlagBackupSemantics);
        if (handle.IsInvalid) return null;
        var builder = new StringBuilder(512);
        uint needed = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        // Retries once with a larger buffer when the first call reports a required size under
        // 32768.
        if (needed > builder.Capacity && needed < 32768)
        {
            builder.EnsureCapacity((int)needed + 1);
            needed = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        }
        // A zero result means failure, and a result still at or above capacity means the path did
        // not fit.
        if (needed == 0 || needed >= builder.Capacity) return null;
        string path = NormalizeFinalPath(builder.ToString());
        cache[fileReference] = path;
        return path;
    }

    // Strip the extended-length prefix from NTFS' reported final path.
    private static string NormalizeFinalPath(string path)
    {
        // For example, \\?\C:\Data becomes C:\Data and \\?\UNC\server\share becomes
        // \\server\share.
        const string uncPrefix = @"\\?\UNC\";
        if (path.StartsWith(uncPrefix, StringComparison.OrdinalIgnoreCase))
            return @"\" + path[uncPrefix.Length..];
        if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            return path[4..];
        return path;
    }

    private static bool IsUnderRoot(string root, string path)
    {
        // Any exception from the comparison is treated as the path being outside the root.
        try { return IndexStore.IsSameOrParent(root, path); }
        catch { return false; }
    }

    /// <summary>
    /// Sequence is the running record count at the time the record was read, used to restore
    /// journal order.
    /// </summary>
    private readonly record struct RawJournalChange(ulong FileReference, ulong ParentReference, string Name, uint Reason, int Sequence);
    private static bool IsRelevantReason(uint reason) => (reason & RelevantReasons) != 0;
    private static LiveFileChangeKind MapKind(uint reason)
    {
        // Delete and old-name bits take precedence, so a record carrying both create and delete
        // maps to Deleted.
        if ((reason & (UsnReasonFileDelete | UsnReasonRenameOldName)) != 0) return LiveFileChangeKind.Deleted;
        if ((reason & (UsnReasonFileCreate | UsnReasonRenameNewName)) != 0) return LiveFileChangeKind.Created;
        return LiveFileChangeKind.Changed;
    }

    /// <summary>
    /// Sequential layout whose field order and sizes must match the native read request, since the
    /// struct is passed by reference to the kernel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ReadUsnJournalDataV0
    {
        public long StartUsn;
        public uint ReasonMask;
        public uint ReturnOnlyOnClose;
        public ulong Timeout;
        public ulong BytesToWaitFor;
        public ulong UsnJournalId;
    }

    /// <summary>
    /// Receives the query output; only the ID, FirstUsn and NextUsn are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UsnJournalDataV0
    {
        public ulong UsnJournalId;
        public long FirstUsn;
        public long NextUsn;
        public long LowestValidUsn;
        public long MaxUsn;
        public ulong MaximumSize;
        public ulong AllocationDelta;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdDescriptor
    {
        public uint Size;
        public FileIdType Type;
        public FileIdUnion Id;
    }

    /// <summary>
    /// Type value 0 selects the 64-bit file ID form of the descriptor.
    /// </summary>
    private enum FileIdType { FileIdType = 0 }
    /// <summary>
    /// Explicit size 16 keeps the descriptor as large as the native union, whose largest member is
    /// a 16-byte ID; only the 64-bit field is written.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct FileIdUnion { [FieldOffset(0)] public long FileId; }
}

/// <summary>One NTFS change identified by its NTFS file and parent IDs.</summary>
public sealed record NtfsIdChange(
    ulong Id,
    ulong ParentId,
    string Name,
    bool IsDirectory,
    bool Deleted);
