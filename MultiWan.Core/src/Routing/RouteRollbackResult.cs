/*
 * Immutable record of a rollback transaction: its state, removal outcomes, conflicts and error.
 */
namespace MultiWan.Core.Routing;

public sealed record RouteRollbackResult(
    Guid TransactionId,
    bool Succeeded,
    RouteTransactionState State,
    IReadOnlyList<RouteRemovalResult> Removals,
    IReadOnlyList<RouteConflict> Conflicts,
    string? Error);
