namespace FolderSpaceDetective.Services;

/// <summary>
/// An immutable snapshot per report, since Progress posts it to the UI thread later.
/// </summary>
public sealed record ScanProgress(long Files, long Folders, long Bytes, string CurrentPath);
