/*
 * Persists route transactions and reads them back either singly by Guid or all at once. LoadAsync
 * returns a nullable result, so callers must handle an id that has no saved transaction.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MultiWan.Core.Routing;

public interface IRouteTransactionJournal
{
    Task SaveAsync(RouteTransaction transaction, System.Threading.CancellationToken cancellationToken = default);
    Task<RouteTransaction?> LoadAsync(System.Guid transactionId, System.Threading.CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RouteTransaction>> LoadAllAsync(System.Threading.CancellationToken cancellationToken = default);
}
