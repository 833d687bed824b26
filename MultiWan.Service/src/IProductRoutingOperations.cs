using MultiWan.Core;
using MultiWan.Core.Routing;

namespace MultiWan.Service;

/// <summary>
/// The routing work ProductRuntimeCoordinator asks for: snapshots, link discovery, activation,
/// rollback, recovery and the journal's view of the active routes.
/// </summary>
public interface IProductRoutingOperations
{
    NetworkSnapshot CaptureSnapshot();

    IReadOnlyList<WanLinkCandidate> GetLinks();

    /// <summary>Plans and preflights the selection, then applies it; a blocked preview throws with the blocking finding.</summary>
    Task<RouteApplyResult> EnableAsync(IReadOnlyList<MultiWanLinkSelection> selections, CancellationToken cancellationToken);

    Task<MultiWanDisableResult> DisableAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<RouteRollbackResult>> RecoverAsync(CancellationToken cancellationToken);

    Task<MultiWanStatus> GetRoutingStatusAsync(CancellationToken cancellationToken);

    /// <summary>The first finding showing that the active routes now conflict with network safety, or null.</summary>
    Task<RouteConflict?> FindActiveSafetyConflictAsync(CancellationToken cancellationToken);
}

/// <summary>
/// What a controlled stop did: the runtime state afterwards, whether routing was touched, and
/// whether it succeeded.
/// </summary>
public sealed record ControlledShutdownResult(
    MultiWan.Core.Product.ProductRuntimeState State,
    bool RoutingChanged,
    bool Succeeded,
    string Message);
