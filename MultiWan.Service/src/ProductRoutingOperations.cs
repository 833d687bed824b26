using MultiWan.Core;
using MultiWan.Core.Abstractions;
using MultiWan.Core.Routing;

namespace MultiWan.Service;

/// <summary>
/// Routing operations over MultiWanPrototypeController, RouteTransactionManager and the snapshot
/// provider.
/// </summary>
public sealed class ProductRoutingOperations : IProductRoutingOperations
{
    private readonly MultiWanPrototypeController _controller;
    private readonly IRouteTransactionManager _transactionManager;
    private readonly INetworkSnapshotProvider _snapshotProvider;
    private readonly IRoutingSafetyAnalyzer _safetyAnalyzer;
    private readonly IRouteTransactionJournal _journal;
    /// <summary>
    /// Replaced only in GetRoutingStatusAsync and passed to the controller as its comparison
    /// baseline.
    /// </summary>
    private NetworkSnapshot? _previousSnapshot;

    public ProductRoutingOperations(
        MultiWanPrototypeController controller,
        IRouteTransactionManager transactionManager,
        INetworkSnapshotProvider snapshotProvider,
        IRoutingSafetyAnalyzer safetyAnalyzer,
        IRouteTransactionJournal journal)
    {
        _controller = controller;
        _transactionManager = transactionManager;
        _snapshotProvider = snapshotProvider;
        _safetyAnalyzer = safetyAnalyzer;
        _journal = journal;
    }

    public NetworkSnapshot CaptureSnapshot() => _snapshotProvider.Capture();

    public IReadOnlyList<WanLinkCandidate> GetLinks() => _controller.ListLinks();

    public Task<RouteApplyResult> EnableAsync(IReadOnlyList<MultiWanLinkSelection> selections, CancellationToken cancellationToken)
    {
        var preview = _controller.PrepareEnable(selections);
        if (!preview.CanEnable)
        {
            // Planning findings come before preflight findings, so a planning blocker is reported
            // first; a null preflight counts as no findings.
            var blocker = preview.Planning.Findings.Concat(preview.Preflight?.Findings ?? [])
                .FirstOrDefault(finding => finding.Severity == RouteConflictSeverity.Critical);
            // Used only when no critical finding exists, to name the first NotReady link.
            var notReady = preview.HealthChecks.FirstOrDefault(check => check.Readiness == WanLinkReadiness.NotReady);
            throw new InvalidOperationException(blocker is not null
                ? $"{blocker.Code}: {blocker.Message}"
                : $"Link {notReady?.Link.FriendlyName} is not ready: {notReady?.HealthMessage}");
        }

        return _controller.EnableAsync(preview, cancellationToken);
    }

    public Task<MultiWanDisableResult> DisableAsync(CancellationToken cancellationToken) => _controller.DisableAsync(cancellationToken);

    public Task<IReadOnlyList<RouteRollbackResult>> RecoverAsync(CancellationToken cancellationToken) => _transactionManager.RecoverAsync(cancellationToken);

    public async Task<MultiWanStatus> GetRoutingStatusAsync(CancellationToken cancellationToken)
    {
        // The snapshot is captured before the status call but stored only after it, so the
        // controller compares against the snapshot from the previous status call, not this one.
        var snapshot = _snapshotProvider.Capture();
        var status = await _controller.GetStatusAsync(_previousSnapshot, cancellationToken).ConfigureAwait(false);
        _previousSnapshot = snapshot;
        return status;
    }

    /// <summary>
    /// Runs the preflight rules again on the active transaction's routes against the current
    /// network less the owned routes themselves, so a route or address that appeared since
    /// activation shows as it would have before it.
    /// </summary>
    public async Task<RouteConflict?> FindActiveSafetyConflictAsync(CancellationToken cancellationToken)
    {
        // Only the first Active transaction in journal order is checked; with none, there is
        // nothing to conflict.
        var active = (await _journal.LoadAllAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(transaction => transaction.State == RouteTransactionState.Active);
        if (active is null)
        {
            return null;
        }

        var snapshot = _snapshotProvider.Capture();
        var foreign = snapshot with
        {
            Routes = snapshot.Routes with
            {
                IPv4 = [.. snapshot.Routes.IPv4.Where(route =>
                    !active.SuccessfullyCreatedRoutes.Any(ownership => RouteOwnershipMatcher.IsExactMatch(route, ownership)))]
            }
        };
        // Records are copied by with, so clearing TransactionId here leaves the journal's planned
        // routes unchanged.
        PlannedRoute[] routes = [.. active.PlannedRoutes.Select(route => route with { TransactionId = null })];
        // One candidate per interface identity, taking LUID, index and next hop from that group's
        // first planned route, with weight fixed at 1. If the interface is gone from the snapshot,
        // the GUID is Guid.Empty, the metric null and the prefix list empty.
        RoutingCandidateLink[] candidates = [.. routes.GroupBy(route => route.InterfaceIdentity, StringComparer.Ordinal).Select(group =>
        {
            var route = group.First();
            var link = snapshot.Interfaces.FirstOrDefault(item => string.Equals(item.Identity, group.Key, StringComparison.Ordinal));
            return new RoutingCandidateLink(group.Key, link?.InterfaceGuid ?? Guid.Empty, route.InterfaceLuid, route.InterfaceIndex, route.NextHop, 1,
                link?.Ipv4Metric,
                [.. link?.Addresses.Where(address => address.Family == AddressFamily.IPv4)
                    .Select(address => new NetworkPrefix(AddressFamily.IPv4, address.Address, address.PrefixLength)).Distinct() ?? []]);
        })];
        var preflight = _safetyAnalyzer.Analyze(foreign, new RoutePlan(active.PlanId, active.CreatedUtc, "active", candidates, routes));
        // A link that merely changed or went away is the integrity check's concern, not a safety
        // conflict.
        return preflight.Findings.FirstOrDefault(finding => finding.Code == "BroadTunnelRouteDisplaced"
            || finding.Severity == RouteConflictSeverity.Critical && finding.Code is not ("CandidateNoLongerValid" or "CandidateMismatch"));
    }
}
