/*
 * Hands back an async-disposable handle once acquired; the wait accepts cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MultiWan.Core.Routing;

public interface IRouteTransactionOperationLock
{
    ValueTask<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
