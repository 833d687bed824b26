/*
 * Drives a route plan through preparation and application, and rolls back by transaction id.
 * RecoverAsync takes no id and returns a list of rollback results rather than a single one.
 */
namespace MultiWan.Core.Routing;

public interface IRouteTransactionManager
{
    Task<RoutingPreflightResult> PrepareAsync(RoutePlan plan, CancellationToken cancellationToken = default);
    Task<RouteApplyResult> ApplyAsync(RoutePlan plan, CancellationToken cancellationToken = default);
    Task<RouteRollbackResult> RollbackAsync(Guid transactionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RouteRollbackResult>> RecoverAsync(CancellationToken cancellationToken = default);
}
