/*
 * Creates a planned route or deletes one named by its ownership record, each asynchronously
 * returning a RouteWriteResult and accepting cancellation.
 */
namespace MultiWan.Core.Routing;

public interface IRouteMutationExecutor
{
    Task<RouteWriteResult> CreateAsync(PlannedRoute route, CancellationToken cancellationToken = default);
    Task<RouteWriteResult> DeleteAsync(RouteOwnershipRecord ownership, CancellationToken cancellationToken = default);
}
