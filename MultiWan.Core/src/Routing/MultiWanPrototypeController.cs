/*
 * Turns a network snapshot and the caller's link selections into a route plan, a safety preflight
 * and timing data, then hands an approved plan to the transaction manager for activation. Disable,
 * status and route explanation all read the transaction journal to find the active transaction
 * before acting. Most calls take a fresh snapshot or reload the whole journal instead of keeping
 * state between calls. EnableAsync depends on a preview from PrepareEnable, because only that
 * preview carries the plan. Journal records not in RolledBack or Recovered count as unfinished.
 * While a transaction is active, any second unfinished record stops disable and makes status
 * report a conflict.
 */
using MultiWan.Core.Abstractions;
using MultiWan.Core.Measurements;
using System.Diagnostics;
using System.Threading;

namespace MultiWan.Core.Routing;

/// <summary>
/// Coordinates the prototype flow: candidate discovery, route planning, preflight safety analysis and
/// transactional route activation and rollback.
/// </summary>
public sealed class MultiWanPrototypeController
{
    private readonly INetworkSnapshotProvider _snapshotProvider;
    private readonly IBestRouteResolver _bestRouteResolver;
    private readonly IRoutePlanner _planner;
    private readonly IRoutingSafetyAnalyzer _safetyAnalyzer;
    private readonly IRouteTransactionManager _transactionManager;
    /// <summary>
    /// The journal is the only record of which transaction is active; it is reloaded on every
    /// disable, status and explain call rather than cached.
    /// </summary>
    private readonly IRouteTransactionJournal _journal;

    public MultiWanPrototypeController(
        INetworkSnapshotProvider snapshotProvider,
        IBestRouteResolver bestRouteResolver,
        IRoutePlanner planner,
        IRoutingSafetyAnalyzer safetyAnalyzer,
        IRouteTransactionManager transactionManager,
        IRouteTransactionJournal journal)
    {
        _snapshotProvider = snapshotProvider;
        _bestRouteResolver = bestRouteResolver;
        _planner = planner;
        _safetyAnalyzer = safetyAnalyzer;
        _transactionManager = transactionManager;
        _journal = journal;
    }

    /// <summary>
    /// Discovery runs on a snapshot captured at call time, so the list reflects the interfaces
    /// present right now.
    /// </summary>
    public IReadOnlyList<WanLinkCandidate> ListLinks()
        => WanLinkDiscovery.Discover(_snapshotProvider.Capture(), _bestRouteResolver);

    public MultiWanEnablePreview PrepareEnable(
        IReadOnlyList<MultiWanLinkSelection> selections,
        RoutePlanningOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(selections);
        NetworkSnapshot snapshot = _snapshotProvider.Capture();
        // Identities are compared ordinally. Two selections for the same identity give 1 distinct
        // against a count of 2 and throw, while identities differing only in case count as
        // different links.
        if (selections.Select(selection => selection.Link.Identity).Distinct(StringComparer.Ordinal).Count() != selections.Count)
            throw new InvalidOperationException("Each selected stable interface identity must be unique.");

        // Each selection is re-resolved against the fresh snapshot, so planning uses current link
        // data and keeps only the caller's weight. SingleOrDefault also throws if the snapshot
        // holds two interfaces with the same identity.
        MultiWanLinkSelection[] current = selections.Select(selection =>
            new MultiWanLinkSelection(
                snapshot.Interfaces.SingleOrDefault(link => string.Equals(link.Identity, selection.Link.Identity, StringComparison.Ordinal))
                ?? throw new InvalidOperationException($"Selected link '{selection.Link.Identity}' is absent from the current network snapshot."),
                selection.Weight)).ToArray();

        // The candidates are evaluated from the refreshed links and carried in the preview
        // alongside the plan.
        IReadOnlyList<WanLinkCandidate> discovered = [.. current.Select(selection => WanLinkDiscovery.Evaluate(selection.Link, _bestRouteResolver))];

        // Only the planner call is timed; snapshot capture and candidate evaluation are excluded
        // from the planning duration.
        var clock = Stopwatch.StartNew();
        RoutePlanningResult planning = _planner.Plan(
            snapshot,
            [.. current.Select(selection => new RoutePlanningCandidate(selection.Link, selection.Weight))],
            options);
        clock.Stop();
        TimeSpan planningDuration = clock.Elapsed;

        RoutingPreflightResult? preflight = null;
        TimeSpan preflightDuration = TimeSpan.Zero;
        // Preflight runs only when planning produced a plan; otherwise the preview has a null
        // preflight and a zero preflight duration.
        if (planning.Plan is not null)
        {
            clock.Restart();
            preflight = _safetyAnalyzer.Analyze(snapshot, planning.Plan);
            clock.Stop();
            preflightDuration = clock.Elapsed;
        }

        return new MultiWanEnablePreview(planning, preflight, planningDuration, preflightDuration, discovered);
    }

    public Task<RouteApplyResult> EnableAsync(MultiWanEnablePreview preview, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // The stored plan is applied as is, without re-planning, so network changes made after the
        // preview are not reconsidered here.
        if (!preview.CanEnable || preview.Planning.Plan is null)
            throw new InvalidOperationException("The Multi-WAN preview is blocked and cannot be enabled.");
        return _transactionManager.ApplyAsync(preview.Planning.Plan, cancellationToken);
    }

    public async Task<MultiWanDisableResult> DisableAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<RouteTransaction> transactions = await _journal.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        RouteTransaction[] active = transactions.Where(transaction => transaction.State == RouteTransactionState.Active).ToArray();
        // This count includes the Active record itself. With exactly one active transaction, a
        // value of 1 means it is alone, and a value of 2 means some other transaction is still
        // unfinished.
        int blockingRecovery = transactions.Count(transaction =>
            transaction.State is not RouteTransactionState.RolledBack and not RouteTransactionState.Recovered);

        // With no active transaction, no rollback is attempted and the call returns without a
        // rollback result.
        if (active.Length == 0)
            return new MultiWanDisableResult(false, true, null, "Multi-WAN is already inactive.");
        if (active.Length > 1)
            return new MultiWanDisableResult(true, false, null, "Multiple active transactions exist; run explicit recovery instead of guessing.");
        if (active.Length == 1 && blockingRecovery > 1)
            return new MultiWanDisableResult(true, false, null, "Additional unfinished transactions exist; run explicit recovery instead of guessing.");

        // Only the single active transaction is rolled back. If the rollback reports no error
        // text, a generic incomplete message is used.
        RouteRollbackResult rollback = await _transactionManager.RollbackAsync(active[0].TransactionId, cancellationToken).ConfigureAwait(false);
        return new MultiWanDisableResult(true, rollback.Succeeded, rollback, rollback.Succeeded
            ? "Multi-WAN routes were disabled."
            : rollback.Error ?? "Disable was incomplete.");
    }

    /// <summary>
    /// A previous snapshot is optional; without one, link traffic rates are reported as null.
    /// </summary>
    public async Task<MultiWanStatus> GetStatusAsync(NetworkSnapshot? previousSnapshot = null, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<RouteTransaction> transactions = await _journal.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        RouteTransaction[] active = transactions.Where(transaction => transaction.State == RouteTransactionState.Active).ToArray();
        RouteTransaction[] blocking = transactions.Where(transaction =>
            transaction.State is not RouteTransactionState.RolledBack and not RouteTransactionState.Recovered).ToArray();
        NetworkSnapshot current = _snapshotProvider.Capture();

        // && binds tighter than ||, so this covers two or more active transactions, or one active
        // transaction beside another unfinished record.
        if (active.Length > 1 || active.Length == 1 && blocking.Length > 1)
        {
            return new MultiWanStatus(MultiWanActivityState.Conflict, "Conflict", null, 0, 0, null,
                Array.Empty<MultiWanLinkRuntimeStatus>(),
                "Multiple active transactions exist; explicit recovery is required.");
        }

        if (active.Length == 0)
        {
            // With nothing active, the newest unfinished transaction by creation time is reported
            // as needing recovery. Its owned routes are still verified against the current
            // snapshot.
            RouteTransaction? latest = blocking.OrderByDescending(transaction => transaction.CreatedUtc).FirstOrDefault();
            return latest is null
                ? new MultiWanStatus(MultiWanActivityState.Inactive, "Inactive", null, 0, 0, null,
                    Array.Empty<MultiWanLinkRuntimeStatus>(), "Multi-WAN is inactive.")
                : new MultiWanStatus(MultiWanActivityState.RecoveryRequired, "Recovery required",
                    AddressFamily.IPv4, latest.SuccessfullyCreatedRoutes.Count, CountVerified(current, latest), latest.TransactionId,
                    BuildLinkStatuses(current, previousSnapshot, latest),
                    $"Transaction is {latest.State}; run recovery before enabling.");
        }

        RouteTransaction transaction = active[0];
        int verifiedCount = CountVerified(current, transaction);
        IReadOnlyList<MultiWanLinkRuntimeStatus> links = BuildLinkStatuses(current, previousSnapshot, transaction);
        // Healthy requires every created route to be found and every link to be operational. For
        // example, 4 created routes with 3 verified gives Degraded.
        bool healthy = verifiedCount == transaction.SuccessfullyCreatedRoutes.Count && links.All(link => link.Operational);
        return new MultiWanStatus(healthy ? MultiWanActivityState.Active : MultiWanActivityState.Degraded,
            healthy ? "Healthy" : "Owned route or link verification failed",
            AddressFamily.IPv4, transaction.SuccessfullyCreatedRoutes.Count, verifiedCount, transaction.TransactionId, links,
            healthy ? "Multi-WAN is active." : "Multi-WAN is active but degraded; inspect or disable it.");
    }

    /// <summary>
    /// Reports whether a route belongs to the active transaction. Family, prefix, next hop and
    /// metric must match. The interface is matched by LUID when the record has a nonzero LUID,
    /// otherwise by index. Without an active transaction, nothing is owned.
    /// </summary>
    public async Task<MultiWanRouteExplanation> ExplainRouteAsync(BestRouteResult route, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(route);
        IReadOnlyList<RouteTransaction> transactions = await _journal.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        RouteTransaction[] activeTransactions = transactions.Where(transaction => transaction.State == RouteTransactionState.Active).ToArray();
        if (activeTransactions.Length > 1)
            throw new InvalidOperationException("Multiple active transactions exist; route ownership cannot be explained unambiguously.");

        RouteTransaction? active = activeTransactions.SingleOrDefault();
        RouteOwnershipRecord? owner = active?.SuccessfullyCreatedRoutes.FirstOrDefault(record =>
            record.AddressFamily == route.Family && record.DestinationPrefix == route.RoutePrefix &&
            record.NextHop.Address == route.NextHop &&
            (record.InterfaceLuid != 0 ? record.InterfaceLuid == route.InterfaceLuid : record.InterfaceIndex == route.InterfaceIndex) &&
            record.RouteMetric == route.Metric.Route);
        return new MultiWanRouteExplanation(route, owner is not null, owner?.TransactionId);
    }

    /// <summary>
    /// Counts ownership records that have at least one exact match among the snapshot's IPv4 routes
    /// only.
    /// </summary>
    private static int CountVerified(NetworkSnapshot snapshot, RouteTransaction transaction) => transaction.SuccessfullyCreatedRoutes.Count(ownership =>
        snapshot.Routes.IPv4.Any(route => RouteOwnershipMatcher.IsExactMatch(route, ownership)));

    private static IReadOnlyList<MultiWanLinkRuntimeStatus> BuildLinkStatuses(
        NetworkSnapshot current,
        NetworkSnapshot? previous,
        RouteTransaction transaction)
    {
        // Deltas are keyed by interface identity with ordinal comparison, matching how identities
        // are looked up below.
        Dictionary<string, InterfaceTrafficDelta> deltas = previous is null
            ? new Dictionary<string, InterfaceTrafficDelta>()
            : TrafficDeltaCalculator.Calculate(previous, current).ToDictionary(delta => delta.InterfaceIdentity, StringComparer.Ordinal);
        // The interval is clamped to at least 0.001 seconds, so equal or backwards timestamps
        // never divide by zero or produce negative rates.
        double seconds = previous is null ? 0 : Math.Max((current.TimestampUtc - previous.TimestampUtc).TotalSeconds, 0.001);

        // Yields one status per distinct interface identity in the planned routes, in order of
        // first appearance.
        return [.. transaction.PlannedRoutes.Select(route => route.InterfaceIdentity)
            .Distinct(StringComparer.Ordinal)
            .Select(identity =>
        {
            NetworkLink? link = current.Interfaces.FirstOrDefault(candidate => string.Equals(candidate.Identity, identity, StringComparison.Ordinal));
            deltas.TryGetValue(identity, out InterfaceTrafficDelta? delta);
            // An identity missing from the current snapshot is shown as unavailable, with index 0
            // and not operational.
            return new MultiWanLinkRuntimeStatus(identity, link?.FriendlyName ?? "Unavailable interface", link?.InterfaceIndex ?? 0,
                link?.Capabilities.HasFlag(LinkCapability.Operational) == true, Rate(delta?.BytesReceived.Value, seconds), Rate(delta?.BytesSent.Value, seconds));
        })];
    }

    /// <summary>
    /// Converts a byte delta to megabits per second. For example, 125,000,000 bytes over 10 seconds
    /// is 1,000,000,000 bits / 10 / 1,000,000 = 100. The result is null when there is no delta or
    /// no interval.
    /// </summary>
    private static double? Rate(ulong? bytes, double seconds)
        => bytes is null || seconds <= 0 ? null : bytes.Value * 8.0 / seconds / 1_000_000.0;
}

/// <summary>
/// A discovered link with its readiness, a health message and, when one was resolved, the route
/// toward its gateway.
/// </summary>
public sealed record WanLinkCandidate(
    uint SelectionId,
    NetworkLink Link,
    WanLinkReadiness Readiness,
    string HealthMessage,
    BestRouteResult? GatewayRoute);

/// <summary>
/// The weight is passed unchanged to the planner; it is not range-checked here.
/// </summary>
public sealed record MultiWanLinkSelection(NetworkLink Link, int Weight);
