/*
 * Three kinds of change, numbered 0 to 2 in declaration order.
 */
namespace MultiWan.Core.Diff;

public enum SnapshotChangeType
{
    Added,
    Removed,
    Modified
}
