/*
 * Decides, for each planned route, whether it can be added, should be skipped as already present,
 * or must be blocked, by checking it against a live network snapshot. Analyze first runs
 * plan-level validation and stops if that yields any critical finding. Otherwise it indexes
 * candidate links and snapshot interfaces and feeds each route through AnalyzePlannedRoute, which
 * appends to the shared add, skip and findings lists. Per-route checks run from plan-only checks
 * to snapshot-dependent ones and return at the first critical failure. A route reaches the add
 * list only if no critical finding refers to it.
 */
using MultiWan.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultiWan.Core.Routing
{
    public sealed class RoutingSafetyAnalyzer : IRoutingSafetyAnalyzer
    {
        public RoutingPreflightResult Analyze(NetworkSnapshot snapshot, RoutePlan plan)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            ArgumentNullException.ThrowIfNull(plan);

            var add = new List<PlannedRoute>();
            var skip = new List<PlannedRoute>();
            // Plan-level findings seed the list, so they appear in the result alongside the
            // per-route ones.
            var findings = new List<RouteConflict>(RoutePlanValidator.Validate(plan));
            // On this early return, add and skip are both empty and only plan-level findings are
            // reported. The null checks protect the per-route loop below.
            if (findings.Any(finding => finding.Severity == RouteConflictSeverity.Critical) ||
                plan.CandidateLinks == null || plan.Routes == null)
                return new RoutingPreflightResult(plan, add, skip, findings);

            // ToDictionary throws on duplicate keys. Identity keys compare ordinally, so they are
            // case-sensitive.
            var candidates = plan.CandidateLinks.ToDictionary(
                candidate => candidate.InterfaceIdentity, StringComparer.Ordinal);
            // Keeping the first interface per index means duplicate indexes in the snapshot don't
            // throw. This map is used only to label the interface of a less-specific existing
            // route.
            var linksByIndex = snapshot.Interfaces.GroupBy(link => link.InterfaceIndex)
                .ToDictionary(group => group.Key,
                    group => group.First());
            foreach (var planned in plan.Routes)
                AnalyzePlannedRoute(
                    snapshot, planned, candidates, linksByIndex, add, skip, findings);

            return new RoutingPreflightResult(plan, add, skip, findings);
        }

        private static void AnalyzePlannedRoute(
            NetworkSnapshot snapshot,
            PlannedRoute planned,
            Dictionary<string, RoutingCandidateLink> candidates,
            IReadOnlyDictionary<uint, NetworkLink> linksByIndex,
            List<PlannedRoute> add,
            List<PlannedRoute> skip,
            List<RouteConflict> findings)
        {
            // Any non-IPv4 route is blocked outright, before any other check.
            if (planned.AddressFamily != AddressFamily.IPv4)
            {
                findings.Add(Critical("Ipv6MutationUnsupported",
                    "Native mutation is IPv4-only in this phase.", planned));
                return;
            }
            // A prefix overlapping special-purpose IPv4 space is rejected before any interface
            // lookup.
            if (!Ipv4AddressScopeClassifier.IsDistributable(planned.DestinationPrefix))
            {
                findings.Add(Critical("SpecialUseOverlap",
                    $"Planned prefix {planned.DestinationPrefix} overlaps IPv4 special-purpose space.",
                    planned));
                return;
            }
            // The planned route must agree with the candidate record it names on LUID, index and
            // gateway. A missing identity is treated the same as a mismatch.
            if (!candidates.TryGetValue(planned.InterfaceIdentity, out var candidate) ||
                candidate.InterfaceLuid != planned.InterfaceLuid ||
                candidate.InterfaceIndex != planned.InterfaceIndex ||
                candidate.Gateway != planned.NextHop)
            {
                findings.Add(Critical("CandidateMismatch",
                    "Planned interface identity, LUID/index, or gateway does not match the plan candidate record.",
                    planned));
                return;
            }

            // The live interface must match on identity, LUID and index together. An index alone
            // that now belongs to another adapter does not match.
            var current = snapshot.Interfaces.FirstOrDefault(
                link => string.Equals(link.Identity, planned.InterfaceIdentity, StringComparison.Ordinal) &&
                    link.Luid == planned.InterfaceLuid &&
                    link.InterfaceIndex == planned.InterfaceIndex);
            if (current is null ||
                (current.Capabilities & LinkCapability.Operational) == 0 ||
                current.Classification != InterfaceClassification.PhysicalCandidate ||
                (candidate.InterfaceGuid != Guid.Empty &&
                 candidate.InterfaceGuid != current.InterfaceGuid) ||
                current.Ipv4Metric != candidate.Ipv4InterfaceMetric ||
                !current.Gateways.Where(gateway => gateway.Family == AddressFamily.IPv4)
                    .SequenceEqual([planned.NextHop]) ||
                !CurrentPrefixes(current).OrderBy(prefix => prefix.ToString(), StringComparer.Ordinal)
                    .SequenceEqual(candidate.ConnectedIpv4Prefixes.OrderBy(prefix => prefix.ToString(), StringComparer.Ordinal)))
            {
                findings.Add(Critical("CandidateNoLongerValid",
                    $"Candidate '{planned.InterfaceIdentity}' is missing, down, non-physical/ambiguous, or its gateway changed.",
                    planned));
                return;
            }

            // Every interface is scanned, not just the chosen one, so the route may not cover any
            // local subnet or gateway anywhere on the host.
            foreach (var link in snapshot.Interfaces)
            {
                foreach (var address in link.Addresses.Where(item => item.Family == AddressFamily.IPv4))
                {
                    var localPrefix = new NetworkPrefix(
                        AddressFamily.IPv4, address.Address, address.PrefixLength);
                    if (Ipv4PrefixMath.Overlaps(planned.DestinationPrefix, localPrefix))
                    {
                        findings.Add(Critical("LocalInfrastructureOverlap",
                            $"Planned prefix {planned.DestinationPrefix} overlaps local interface prefix {localPrefix}.",
                            planned));
                        return;
                    }
                }
                foreach (var gateway in link.Gateways.Where(item => item.Family == AddressFamily.IPv4))
                {
                    if (Ipv4PrefixMath.Contains(planned.DestinationPrefix, gateway.Address))
                    {
                        findings.Add(Critical("GatewayOverlap",
                            $"Planned prefix {planned.DestinationPrefix} contains observed gateway {gateway}.",
                            planned));
                        return;
                    }
                }
            }

            // Materialized once because the routes are filtered several times below.
            var existingRoutes = snapshot.Routes.IPv4.ToArray();
            var exact = existingRoutes.Where(
                existing => RouteOwnershipMatcher.IsExactMatch(existing, planned)).ToArray();
            // An exact existing route is skipped rather than added, and it is not claimed as
            // owned. The finding is informational, so it does not block the rest of the plan.
            if (exact.Length > 0)
            {
                skip.Add(planned);
                findings.Add(new RouteConflict("IdenticalRouteExists", RouteConflictSeverity.Information,
                    $"An exact route already exists and will not be claimed or recreated: {planned.DestinationPrefix}.",
                    planned, exact[0]));
                if (exact.Length > 1)
                    findings.Add(new RouteConflict("DuplicateIdenticalRoutes", RouteConflictSeverity.Warning,
                        $"Multiple exact existing routes match {planned.DestinationPrefix}; all remain unowned.",
                        planned, exact[0]));
                return;
            }

            // Routes reaching here are not exact matches, so the same prefix means a different
            // next hop, interface or metric. Each such route gets its own critical finding before
            // the return.
            var samePrefix = existingRoutes.Where(existing =>
                existing.DestinationPrefix == planned.DestinationPrefix).ToArray();
            foreach (var existing in samePrefix)
                findings.Add(Critical("SamePrefixDifferentRoute",
                    $"Prefix {planned.DestinationPrefix} already exists with a different next hop, interface, or metric.",
                    planned, existing));
            if (samePrefix.Length > 0) return;

            foreach (var existing in existingRoutes.Where(existing =>
                         existing.DestinationPrefix.PrefixLength > planned.DestinationPrefix.PrefixLength &&
                         Ipv4PrefixMath.Contains(planned.DestinationPrefix, existing.DestinationPrefix)))
                findings.Add(new RouteConflict("MoreSpecificRoutePresent", RouteConflictSeverity.Warning,
                    $"Existing more-specific route {existing.DestinationPrefix} remains preferred inside planned {planned.DestinationPrefix}.",
                    planned, existing));
            foreach (var existing in existingRoutes.Where(existing =>
                         existing.DestinationPrefix.PrefixLength < planned.DestinationPrefix.PrefixLength &&
                         Ipv4PrefixMath.Contains(existing.DestinationPrefix, planned.DestinationPrefix)))
            {
                // The interface classification is reported as Unknown when the route's index is
                // not among the snapshot interfaces.
                var existingClass = linksByIndex.GetValueOrDefault(
                    existing.InterfaceIndex)?.Classification ?? InterfaceClassification.Unknown;
                bool broad = existing.DestinationPrefix.PrefixLength != 0;
                findings.Add(new RouteConflict(
                    broad ? "BroadTunnelRouteDisplaced" : "LessSpecificRoutePresent",
                    broad ? RouteConflictSeverity.Warning : RouteConflictSeverity.Information,
                    broad
                        ? $"Planned {planned.DestinationPrefix} would override broad {existing.DestinationPrefix} on {existingClass} interface {existing.InterfaceIndex}."
                        : $"Planned {planned.DestinationPrefix} is more specific than existing {existing.DestinationPrefix}.",
                    planned, existing));
            }
            // The findings list is shared by all routes, so ReferenceEquals ties findings to this
            // exact route object. Critical findings for other routes, even an equal-valued one,
            // therefore don't block this route.
            if (!findings.Any(finding => ReferenceEquals(finding.PlannedRoute, planned) &&
                                         finding.Severity == RouteConflictSeverity.Critical))
                add.Add(planned);
        }

        /// <summary>
        /// Builds the connected IPv4 prefixes from each address and its prefix length, with
        /// duplicates removed.
        /// </summary>
        private static IEnumerable<NetworkPrefix> CurrentPrefixes(NetworkLink link)
            => link.Addresses.Where(address => address.Family == AddressFamily.IPv4)
                .Select(address => new NetworkPrefix(AddressFamily.IPv4, address.Address, address.PrefixLength))
                .Distinct();

        private static RouteConflict Critical(
            string code, string message, PlannedRoute planned, NetworkRoute? existing = null)
            => new(code, RouteConflictSeverity.Critical, message, planned, existing);
    }
}
