/*
 * Records describe a route plan: options, each planned route with derived keys, the plan with its
 * candidate links, and a result pairing the plan with findings.
 */
namespace MultiWan.Core.Routing;

public sealed record RoutePlanningOptions(
    uint RouteMetric = 5,
    NetworkPrefix? RequestedScope = null,
    string Purpose = "IPv4 global-unicast distribution");

public sealed record PlannedRoute(
    AddressFamily AddressFamily,
    NetworkPrefix DestinationPrefix,
    NetworkGateway NextHop,
    string InterfaceIdentity,
    ulong InterfaceLuid,
    uint InterfaceIndex,
    uint RouteMetric,
    string Purpose,
    Guid PlanId,
    Guid? TransactionId = null)
{
    /// <summary>
    /// The key prefers the interface LUID and falls back to the index only when the LUID is 0, so a
    /// LUID of 0 with index 7 ends in "index:7".
    /// </summary>
    public string WindowsRouteKey =>
        string.Join(
            '|',
            AddressFamily,
            DestinationPrefix,
            NextHop,
            InterfaceLuid != 0 ? $"luid:{InterfaceLuid}" : $"index:{InterfaceIndex}");

    /// <summary>
    /// Routes differing only in metric share a key but have distinct identities.
    /// </summary>
    public string Identity => $"{WindowsRouteKey}|{RouteMetric}";
}

public sealed record RoutePlan(
    Guid PlanId,
    DateTimeOffset CreatedUtc,
    string Strategy,
    IReadOnlyList<RoutingCandidateLink> CandidateLinks,
    IReadOnlyList<PlannedRoute> Routes);

public sealed record RoutePlanningResult(
    RoutePlan Plan,
    IReadOnlyList<RouteConflict> Findings)
{
    /// <summary>
    /// Findings that are not Critical do not stop success.
    /// </summary>
    public bool Succeeded => Plan is not null && !Findings.Any(finding => finding.Severity == RouteConflictSeverity.Critical);
}
