/*
 * Immutable records that carry multi-WAN routing results: an enable preview that combines
 * planning, preflight, timings and link health checks, plus a disable outcome, runtime status with
 * per-link rates, and a route explanation.
 */
namespace MultiWan.Core.Routing;

public sealed record MultiWanEnablePreview(
    RoutePlanningResult Planning,
    RoutingPreflightResult Preflight,
    TimeSpan PlanningDuration,
    TimeSpan PreflightDuration,
    IReadOnlyList<WanLinkCandidate> HealthChecks)
{
    /// <summary>
    /// True only if planning succeeded, preflight exists and is not blocked, and no health check is
    /// NotReady; an empty HealthChecks list passes, since All returns true on no elements.
    /// </summary>
    public bool CanEnable => Planning.Succeeded
        && Preflight is not null
        && !Preflight.IsBlocked
        && HealthChecks.All(check => check.Readiness != WanLinkReadiness.NotReady);
}

public sealed record MultiWanDisableResult(
    bool WasActive,
    bool Succeeded,
    RouteRollbackResult? Rollback,
    string Message);

public sealed record MultiWanLinkRuntimeStatus(
    string InterfaceIdentity,
    string FriendlyName,
    uint InterfaceIndex,
    bool Operational,
    double? ReceiveMegabitsPerSecond,
    double? TransmitMegabitsPerSecond);

public sealed record MultiWanStatus(
    MultiWanActivityState State,
    string SafetyState,
    AddressFamily? AddressFamily,
    int OwnedRouteCount,
    int VerifiedRouteCount,
    Guid? TransactionId,
    IReadOnlyList<MultiWanLinkRuntimeStatus> Links,
    string Message);

public sealed record MultiWanRouteExplanation(
    BestRouteResult Route,
    bool OwnedByActiveTransaction,
    Guid? TransactionId);
