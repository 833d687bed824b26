/*
 * Immutable record of one difference: its category, change kind, identity key and before/after
 * text.
 */
namespace MultiWan.Core.Diff;

public sealed record SnapshotChange(
    string Category,
    SnapshotChangeType ChangeType,
    string Identity,
    string? Before,
    string? After);
