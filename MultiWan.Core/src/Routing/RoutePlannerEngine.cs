/*
 * Preflight output: planned routes split into add and skip lists, plus conflict findings graded by
 * severity.
 */
namespace MultiWan.Core.Routing;

public sealed record RouteConflict(
    string Code,
    RouteConflictSeverity Severity,
    string Message,
    PlannedRoute? PlannedRoute = null,
    NetworkRoute? ExistingRoute = null);

public sealed record RoutingPreflightResult(
    RoutePlan Plan,
    IReadOnlyList<PlannedRoute> RoutesToAdd,
    IReadOnlyList<PlannedRoute> RoutesToSkip,
    IReadOnlyList<RouteConflict> Findings)
{
    /// <summary>
    /// One Critical finding is enough to block; an empty Findings list never blocks.
    /// </summary>
    public bool IsBlocked => Findings.Any(finding => finding.Severity == RouteConflictSeverity.Critical);
    /// <summary>
    /// Counts Warning findings only; other severities are ignored here.
    /// </summary>
    public int WarningCount => Findings.Count(finding => finding.Severity == RouteConflictSeverity.Warning);
}
