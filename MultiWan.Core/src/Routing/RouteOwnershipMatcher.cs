namespace MultiWan.Core.Routing;

/// <summary>
/// Exactly matches a live operating-system route to operator intent and to the
/// last ownership evidence recorded by this application.
/// </summary>
public static class RouteOwnershipMatcher
{
    /// <summary>
    /// Matches only the Windows native key, intentionally excluding route metric.
    /// </summary>
    public static bool IsWindowsRouteKeyMatch(NetworkRoute route, PlannedRoute planned)
    {
        if (route.Family != planned.AddressFamily
            || route.DestinationPrefix != planned.DestinationPrefix
            || route.NextHop != planned.NextHop)
        {
            return false;
        }

        // A zero LUID in the plan falls back to matching by interface index, so a plan without a
        // LUID still identifies an interface.
        return planned.InterfaceLuid == 0
            ? route.InterfaceIndex == planned.InterfaceIndex
            : route.InterfaceLuid == planned.InterfaceLuid;
    }

    /// <summary>
    /// Matches ownership evidence on the Windows native key only, intentionally excluding route metric.
    /// </summary>
    public static bool IsWindowsRouteKeyMatch(NetworkRoute route, RouteOwnershipRecord ownership)
    {
        if (route.Family != ownership.AddressFamily
            || route.DestinationPrefix != ownership.DestinationPrefix
            || route.NextHop != ownership.NextHop)
        {
            return false;
        }

        // Same fallback as for planned routes: a record stored with a zero LUID is matched by
        // interface index instead.
        return ownership.InterfaceLuid == 0
            ? route.InterfaceIndex == ownership.InterfaceIndex
            : route.InterfaceLuid == ownership.InterfaceLuid;
    }

    /// <summary>
    /// Performs exact intent matching for a live route and a planned backup route.
    /// </summary>
    public static bool IsExactMatch(NetworkRoute route, PlannedRoute planned)
    {
        return IsWindowsRouteKeyMatch(route, planned)
            && route.Metric.Route == planned.RouteMetric;
    }

    /// <summary>
    /// Performs exact ownership provenance matching, including explicitly recorded
    /// protocol and origin enum names when present. Absent optional provenance is
    /// deliberately not treated as proof of foreignness.
    /// </summary>
    public static bool IsExactMatch(NetworkRoute route, RouteOwnershipRecord ownership)
    {
        // A record with no apply evidence never proves ownership, even when every key field and
        // the metric agree.
        if (ownership.Evidence == RouteOwnershipEvidence.CreateIntent
            || !IsWindowsRouteKeyMatch(route, ownership)
            || route.Metric.Route != ownership.RouteMetric)
        {
            return false;
        }

        // A null observed protocol or origin is skipped rather than failing the match, so older
        // records without provenance can still claim a route.
        if (ownership.ObservedProtocol is not null
            && !string.Equals(route.Protocol, ownership.ObservedProtocol, StringComparison.Ordinal))
        {
            return false;
        }

        return ownership.ObservedOrigin is null
            || string.Equals(route.Origin, ownership.ObservedOrigin, StringComparison.Ordinal);
    }
}

/// <summary>
/// Validates rules that are independent of the Windows operating system so they
/// are available before any native mutation is requested.
/// </summary>
public static class RoutePlanValidator
{
    /// <summary>
    /// Returns critical findings describing structural defects in a route plan.
    /// </summary>
    public static IReadOnlyList<RouteConflict> Validate(RoutePlan plan)
    {
        var findings = new List<RouteConflict>();

        if (plan.PlanId == Guid.Empty)
        {
            findings.Add(Critical("InvalidPlanId", "The route plan ID is empty."));
        }

        // Returns early because every later check enumerates these collections and would throw on
        // null.
        if (plan.CandidateLinks is null || plan.Routes is null)
        {
            findings.Add(Critical("MalformedPlan", "The route plan is missing candidates or routes."));
            return findings;
        }

        // Empty lists are reported but validation goes on, so any other defects still appear in
        // the same result.
        if (plan.CandidateLinks.Count == 0 || plan.Routes.Count == 0)
        {
            findings.Add(Critical("IncompletePlan", "A plan requires at least one candidate and one route."));
        }

        foreach (var candidate in plan.CandidateLinks)
        {
            // A candidate with a null connected-prefix list is flagged, but later grouping still
            // includes it, so one bad candidate can produce several findings.
            if (string.IsNullOrWhiteSpace(candidate.InterfaceIdentity)
                || candidate.InterfaceLuid == 0
                || candidate.InterfaceIndex == 0
                || candidate.Weight <= 0
                || candidate.ConnectedIpv4Prefixes is null)
            {
                findings.Add(Critical("MalformedCandidate", "A candidate has an invalid identity, weight, or connected-prefix list."));
            }
        }

        AddDuplicate(
            findings,
            plan.CandidateLinks.GroupBy(candidate => candidate.InterfaceIdentity, StringComparer.Ordinal),
            "DuplicateCandidateIdentity");
        // An empty GUID counts as unset, so several candidates without a GUID are not reported as
        // duplicates.
        AddDuplicate(
            findings,
            plan.CandidateLinks.Where(candidate => candidate.InterfaceGuid != Guid.Empty).GroupBy(candidate => candidate.InterfaceGuid),
            "DuplicateCandidateGuid");
        AddDuplicate(
            findings,
            plan.CandidateLinks.GroupBy(candidate => candidate.InterfaceLuid),
            "DuplicateCandidateLuid");
        AddDuplicate(
            findings,
            plan.CandidateLinks.GroupBy(candidate => candidate.InterfaceIndex),
            "DuplicateCandidateIndex");

        foreach (var route in plan.Routes)
        {
            // A planned route must belong to this plan and must not yet carry a transaction ID. A
            // zero LUID or index is rejected here, so the index fallback in the matcher is only
            // reached for routes that did not pass through this validator.
            if (route.PlanId != plan.PlanId
                    || route.TransactionId is not null
                    || route.InterfaceLuid == 0
                    || route.InterfaceIndex == 0
                    || string.IsNullOrWhiteSpace(route.InterfaceIdentity))
            {
                findings.Add(Critical("MalformedPlannedRoute", "A planned route has inconsistent IDs or interface identity.", route));
            }
        }

        foreach (var duplicate in plan.Routes
            .GroupBy(route => route.WindowsRouteKey, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            findings.Add(Critical(
                "DuplicateWindowsRouteKey",
                $"Multiple planned routes use Windows route key '{duplicate.Key}'; metric is not part of that key.",
                duplicate.First()));
        }

        return findings;
    }

    /// <summary>
    /// Reports at most one finding per duplicate kind, however many groups repeat, and names no
    /// route.
    /// </summary>
    private static void AddDuplicate<TKey>(
        List<RouteConflict> findings,
        IEnumerable<IGrouping<TKey, RoutingCandidateLink>> groups,
        string code)
    {
        if (groups.Any(group => group.Count() > 1))
        {
            findings.Add(Critical(code, "Candidate identity values must be unique."));
        }
    }

    private static RouteConflict Critical(string code, string message, PlannedRoute? route = null) =>
        new(code, RouteConflictSeverity.Critical, message, route);
}
