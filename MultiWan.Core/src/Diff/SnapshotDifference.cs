/*
 * Wraps the sorted change list; HasChanges is true when at least one change exists.
 */
namespace MultiWan.Core.Diff;

public sealed record SnapshotDifference(IReadOnlyList<SnapshotChange> Changes)
{
    public bool HasChanges => Changes.Count != 0;
}
