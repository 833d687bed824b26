/*
 * Checks a route transaction journal record for internal consistency, and checks that a
 * replacement record is a legal successor of the previous one. Validate rejects an unsupported
 * schema, missing IDs, routes tied to another transaction or plan, duplicate route keys, and field
 * combinations that contradict the recorded state. ValidateTransition enforces the fixed identity
 * fields and the allowed state moves. Every failure throws InvalidDataException with a message
 * naming the broken rule.
 */
using System.IO;
using System.Linq;

namespace MultiWan.Core.Routing;

internal static class RouteTransactionValidator
{
    internal static void Validate(RouteTransaction transaction)
    {
        // These checks run first because the later steps dereference PlannedRoutes and
        // SuccessfullyCreatedRoutes. Enum.IsDefined rejects numeric state values that fall outside
        // the enum.
        if (transaction.SchemaVersion != RouteTransaction.CurrentSchemaVersion || transaction.TransactionId == System.Guid.Empty ||
            transaction.PlanId == System.Guid.Empty || transaction.PlannedRoutes == null ||
            transaction.SuccessfullyCreatedRoutes == null || !System.Enum.IsDefined(transaction.State))
            throw new InvalidDataException("Route transaction journal has an unsupported schema or missing/invalid required fields.");
        // An entry in the created list must carry stronger evidence than CreateIntent. A pending
        // route is optional, but when present it must belong to this transaction.
        if (transaction.PlannedRoutes.Any(route => route.TransactionId != transaction.TransactionId || route.PlanId != transaction.PlanId) ||
            transaction.SuccessfullyCreatedRoutes.Any(record => record.TransactionId != transaction.TransactionId || record.Evidence == RouteOwnershipEvidence.CreateIntent) ||
            transaction.PendingRoute != null && transaction.PendingRoute.TransactionId != transaction.TransactionId)
            throw new InvalidDataException("Route transaction journal contains inconsistent ownership or plan IDs.");
        // Keys compare ordinally, so keys that differ only in case count as distinct. Duplicates
        // are checked within each list separately, not across the two lists.
        if (transaction.SuccessfullyCreatedRoutes.GroupBy(route => route.WindowsRouteKey, System.StringComparer.Ordinal).Any(group => group.Count() > 1) ||
            transaction.PlannedRoutes.GroupBy(route => route.WindowsRouteKey, System.StringComparer.Ordinal).Any(group => group.Count() > 1))
            throw new InvalidDataException("Route transaction journal contains duplicate Windows route keys.");
        // Prepared must have no pending route and no created routes. Active must have no pending
        // route, and every created record must be ObservedAfterCreate, so an Active record with an
        // empty created list passes.
        bool inconsistent = transaction.State == RouteTransactionState.Prepared && (transaction.PendingRoute != null || transaction.SuccessfullyCreatedRoutes.Count != 0) ||
            transaction.State == RouteTransactionState.Active && (transaction.PendingRoute != null || transaction.SuccessfullyCreatedRoutes.Any(record => record.Evidence != RouteOwnershipEvidence.ObservedAfterCreate));
        // RolledBack and Recovered only forbid a pending route; created routes may still be listed
        // in those states.
        if (!inconsistent && transaction.State is RouteTransactionState.RolledBack or RouteTransactionState.Recovered)
            inconsistent = transaction.PendingRoute != null;
        if (inconsistent) throw new InvalidDataException(
            $"Route transaction fields are inconsistent with state {transaction.State}.");
    }

    /// <summary>
    /// Checks only the identity fields and the state edge. It does not call Validate on either
    /// record.
    /// </summary>
    internal static void ValidateTransition(RouteTransaction previous, RouteTransaction next)
    {
        if (previous.TransactionId != next.TransactionId || previous.PlanId != next.PlanId || previous.CreatedUtc != next.CreatedUtc)
            throw new InvalidDataException("Immutable transaction identity fields changed.");
        // Allowed moves: Prepared to Applying or RollingBack, Applying to Active, Failed or
        // RollingBack, Active or Failed to RollingBack, RollingBack to RolledBack, Recovered or
        // Failed. RolledBack and Recovered have no way out.
        bool legal = previous.State == next.State ||
            previous.State == RouteTransactionState.Prepared && next.State is RouteTransactionState.Applying or RouteTransactionState.RollingBack ||
            previous.State == RouteTransactionState.Applying && next.State is RouteTransactionState.Active or RouteTransactionState.Failed or RouteTransactionState.RollingBack ||
            previous.State == RouteTransactionState.Active && next.State == RouteTransactionState.RollingBack ||
            previous.State == RouteTransactionState.Failed && next.State == RouteTransactionState.RollingBack ||
            previous.State == RouteTransactionState.RollingBack && next.State is RouteTransactionState.RolledBack or RouteTransactionState.Recovered or RouteTransactionState.Failed;
        // Keeping the same state is always legal, including for RolledBack and Recovered. A
        // terminal record can therefore be rewritten as long as its identity fields are unchanged.
        if (!legal) throw new InvalidDataException(
            $"Illegal route transaction transition {previous.State} -> {next.State}.");
    }
}
