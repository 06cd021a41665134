/*
 * Orders ScanNode objects for a non-generic sort by the column named in MemberPath, ascending or
 * descending. Compare first handles identical references and non-ScanNode inputs. It then has
 * CompareAscending pick the field: text with current-culture case-insensitive rules, numbers and
 * dates with CompareTo. The result is negated for descending order, and ties are broken by
 * FullPath. An unrecognized member path falls back to Name.
 */
using System;
using System.Collections;
using System.ComponentModel;
using FolderSpaceDetective.Models;

namespace FolderSpaceDetective.Services;

public sealed class ScanNodeSortComparer : IComparer
{
    public ScanNodeSortComparer(string memberPath, ListSortDirection direction)
    {
        // A null member path becomes empty, which matches no case and so sorts by Name.
        MemberPath = memberPath ?? string.Empty;
        Direction = direction;
    }

    public string MemberPath { get; }

    public ListSortDirection Direction { get; }

    public int Compare(object? x, object? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x is not ScanNode left)
        {
            return -1;
        }

        if (y is not ScanNode right)
        {
            return 1;
        }

        var comparison = CompareAscending(left, right, MemberPath);
        if (Direction == ListSortDirection.Descending)
        {
            comparison = -comparison;
        }

        // The tie-break runs after negation, so equal keys stay ascending by path whatever the
        // Direction. For example, files "b" and "a" of equal size, sorted descending by SizeBytes,
        // still come out as a, then b.
        if (comparison == 0)
        {
            comparison = StringComparer.OrdinalIgnoreCase.Compare(left.FullPath, right.FullPath);
        }

        return comparison;
    }

    private static int CompareAscending(ScanNode left, ScanNode right, string memberPath)
    {
        return memberPath switch
        {
            nameof(ScanNode.Name) => CompareText(left.Name, right.Name),
            nameof(ScanNode.ParentPath) => CompareText(left.ParentPath, right.ParentPath),
            nameof(ScanNode.Kind) => CompareText(left.Kind, right.Kind),
            nameof(ScanNode.SizeBytes) => left.SizeBytes.CompareTo(right.SizeBytes),
            nameof(ScanNode.PercentOfParent) => left.PercentOfParent.CompareTo(right.PercentOfParent),
            nameof(ScanNode.FileCount) => left.FileCount.CompareTo(right.FileCount),
            nameof(ScanNode.FolderCount) => left.FolderCount.CompareTo(right.FolderCount),
            nameof(ScanNode.LastModified) => left.LastModified.CompareTo(right.LastModified),
            nameof(ScanNode.CleanupGuidanceDisplay) => CompareText(left.CleanupGuidanceDisplay, right.CleanupGuidanceDisplay),
            nameof(ScanNode.RuleMatchReason) => CompareText(left.RuleMatchReason, right.RuleMatchReason),
            nameof(ScanNode.Note) => CompareText(left.Note, right.Note),
            _ => CompareText(left.Name, right.Name)
        };
    }

    private static int CompareText(string? left, string? right)
    {
        // Null text is compared as empty, so it sorts together with empty strings, before any
        // non-empty text when ascending.
        return StringComparer.CurrentCultureIgnoreCase.Compare(left ?? string.Empty, right ?? string.Empty);
    }
}
