/*
 * Decides whether a drive root can use fast NTFS MFT/USN indexing or must fall back to saved Quick
 * Search. Probe reads the drive's details and passes them to Classify, which checks readiness
 * first, then drive type, then filesystem name.
 */
using System;
using System.IO;

namespace FolderSpaceDetective.Services;

public sealed record FastNtfsVolumeSupport(bool CanUseMft, bool IsStableFallback, string Description);

public static class FastNtfsVolumeProbe
{
    public static FastNtfsVolumeSupport Classify(DriveType type, bool isReady, string? filesystem)
    {
        if (!isReady)
            return new FastNtfsVolumeSupport(false, false,
                "Drive not ready; using saved Quick Search until it becomes available.");

        // Only Fixed and Removable drives pass; other types such as network or optical get a
        // fallback with IsStableFallback true.
        if (type is not (DriveType.Fixed or DriveType.Removable))
            return new FastNtfsVolumeSupport(false, true,
                $"Drive type {type} does not support local NTFS MFT indexing; using saved Quick Search.");

        // The comparison ignores case, so "ntfs" also qualifies; a null filesystem shows as
        // "unknown" in the message.
        return string.Equals(filesystem, "NTFS", StringComparison.OrdinalIgnoreCase)
            ? new FastNtfsVolumeSupport(true, false, "NTFS volume supports fast MFT/USN indexing.")
            : new FastNtfsVolumeSupport(false, true,
                "Filesystem " + (filesystem ?? "unknown") + ": NTFS MFT/USN indexing is not supported; using saved Quick Search.");
    }

    // Tolerates a drive that fails to report (disconnected/removing) rather than throwing.
    public static FastNtfsVolumeSupport Probe(string root)
    {
        try
        {
            var info = new DriveInfo(root);
            bool ready = info.IsReady;
            // DriveFormat is read only when ready, since reading it on a not-ready drive can
            // throw.
            return Classify(info.DriveType, ready, ready ? info.DriveFormat : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Failures are reported like a not-ready drive, with IsStableFallback false.
            return new FastNtfsVolumeSupport(false, false,
                "Volume details temporarily unavailable (" + ex.Message + "); using saved Quick Search.");
        }
    }
}
