
/*
 * Validates the explicitly selected candidate links and stops with a null plan and its findings if
 * any check is critical. Otherwise it excludes every IPv4 subnet and gateway host seen in the
 * snapshot and builds the distributable prefixes at a split length chosen from the requested scope
 * and the weights. It then lets the weighted allocator assign each prefix to a link. Links are
 * sorted by ordinal identity first, so the allocator's weight indices map back to the right link.
 * Every route shares one plan id, metric and purpose.
 */
namespace MultiWan.Core.Routing;

/// <summary>
/// Stateless IPv4 destination planner that splits the distributable IPv4
/// global-unicast space across the selected links by weight. Persistence,
/// totals, quotas and change guards belong to the orchestration layer, not to
/// route generation.
/// </summary>
public sealed class LegacyCompatibleIpv4SlicePlanner : IRoutePlanner
{
    /// <summary>
    /// Used only to stamp the plan's creation time; the system clock is the default.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public LegacyCompatibleIpv4SlicePlanner(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public RoutePlanningResult Plan(
        NetworkSnapshot snapshot,
        IReadOnlyList<RoutePlanningCandidate> candidates,
        RoutePlanningOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(candidates);
        options ??= new RoutePlanningOptions();

        var findings = new List<RouteConflict>();
        // Validation continues after this finding, so one call reports every problem at once.
        if (candidates.Count < 2)
            findings.Add(Critical("InsufficientLinks", "At least two explicitly selected routing candidates are required."));

        var valid = new List<RoutingCandidateLink>();
        foreach (var candidate in candidates)
            ValidateCandidate(candidate, valid, findings);

        // Three independent distinctness checks; a collision in identity (ordinal), LUID or index
        // adds a single DuplicateLink finding.
        if (valid.Select(link => link.InterfaceIdentity).Distinct(StringComparer.Ordinal).Count() != valid.Count ||
            valid.Select(link => link.InterfaceLuid).Distinct().Count() != valid.Count ||
            valid.Select(link => link.InterfaceIndex).Distinct().Count() != valid.Count)
            findings.Add(Critical("DuplicateLink", "The same Windows interface identity, LUID, or index was selected more than once."));

        // Only pairs where the left identity sorts ordinally before the right are compared, so
        // each unordered pair is checked once and no link is compared with itself.
        foreach (var left in valid)
        foreach (var right in valid.Where(link => string.CompareOrdinal(left.InterfaceIdentity, link.InterfaceIdentity) < 0))
            if (left.ConnectedIpv4Prefixes.Any(a => right.ConnectedIpv4Prefixes.Any(b => Ipv4PrefixMath.Overlaps(a, b))))
                findings.Add(Critical("OverlappingCandidateSubnets",
                    $"Candidates '{left.InterfaceIdentity}' and '{right.InterfaceIdentity}' have overlapping IPv4 subnets."));

        if (findings.Any(finding => finding.Severity == RouteConflictSeverity.Critical))
            return new RoutePlanningResult(null, findings);

        // Exclusions come from every snapshot interface, not just the candidates: each IPv4
        // address with its own prefix length, plus each IPv4 gateway as a /32 host route.
        var excludedFromInternet = snapshot.Interfaces
            .SelectMany(link => link.Addresses
                .Where(address => address.Family == AddressFamily.IPv4)
                .Select(address => new NetworkPrefix(AddressFamily.IPv4, address.Address, address.PrefixLength))
                .Concat(link.Gateways
                    .Where(gateway => gateway.Family == AddressFamily.IPv4)
                    .Select(gateway => new NetworkPrefix(AddressFamily.IPv4, gateway.Address, 32))))
            .Distinct()
            .ToArray();
        // Example: a requested /8 scope with weights 2 and 3 needs 6 extra bits, giving /14
        // slices. The result is clamped to the range 8..32. Without a scope, /8 slices are used.
        var splitBits = options.RequestedScope is null
            ? (byte)8
            : (byte)Math.Min(32, Math.Max(8, options.RequestedScope.PrefixLength + RequiredSplitBits(valid)));
        var prefixes = Ipv4AddressScopeClassifier.BuildDistributablePrefixes(
            options.RequestedScope,
            excludedFromInternet,
            splitBits);
        if (prefixes.Count == 0)
        {
            findings.Add(Critical("NoDistributableSpace",
                "The requested scope contains no safely distributable IPv4 global-unicast prefixes after exclusions."));
            return new RoutePlanningResult(null, findings);
        }

        var planId = Guid.NewGuid();
        // The weights array is built from this same order, so index i in the allocator's output
        // refers to outputLinks[i].
        var outputLinks = valid
            .OrderBy(link => link.InterfaceIdentity, StringComparer.Ordinal)
            .ToArray();
        var allocations = WeightedPrefixAllocator.Allocate(
            prefixes,
            [.. outputLinks.Select(link => link.Weight)]);
        var routes = new List<PlannedRoute>(prefixes.Count);
        foreach (var (prefix, linkIndex) in allocations)
        {
            var link = outputLinks[linkIndex];
            routes.Add(new PlannedRoute(
                AddressFamily.IPv4, prefix, link.Gateway, link.InterfaceIdentity, link.InterfaceLuid,
                link.InterfaceIndex, options.RouteMetric, options.Purpose, planId));
        }

        return new RoutePlanningResult(new RoutePlan(
            planId, _timeProvider.GetUtcNow(), nameof(LegacyCompatibleIpv4SlicePlanner), outputLinks, routes), findings);
    }

    /// <summary>
    /// A non-positive weight returns at once and skips the other checks. All other checks run and
    /// may each add a finding. The label falls back to the interface index when the identity is
    /// blank.
    /// </summary>
    private static void ValidateCandidate(RoutePlanningCandidate candidate, List<RoutingCandidateLink> valid, List<RouteConflict> findings)
    {
        var link = candidate.Link;
        var label = string.IsNullOrWhiteSpace(link.Identity) ? $"index:{link.InterfaceIndex}" : link.Identity;
        if (candidate.Weight <= 0)
        {
            findings.Add(Critical("InvalidWeight", $"Candidate '{label}' has non-positive weight {candidate.Weight}."));
            return;
        }
        if (!link.Capabilities.HasFlag(LinkCapability.Operational))
            findings.Add(Critical("LinkNotOperational", $"Candidate '{label}' is not operational."));

        var connected = link.Addresses
            .Where(address => address.Family == AddressFamily.IPv4)
            .Select(address => new NetworkPrefix(AddressFamily.IPv4, address.Address, address.PrefixLength))
            .Distinct()
            .ToArray();
        // At least one connected IPv4 prefix must avoid both the link-local and loopback ranges.
        if (!connected.Any(prefix =>
                !Ipv4PrefixMath.Overlaps(prefix, NetworkPrefix.Parse("169.254.0.0/16")) &&
                !Ipv4PrefixMath.Overlaps(prefix, NetworkPrefix.Parse("127.0.0.0/8"))))
            findings.Add(Critical("MissingUsableIpv4Address", $"Candidate '{label}' has no usable non-loopback, non-link-local IPv4 address."));

        var gateways = link.Gateways.Where(gateway => gateway.Family == AddressFamily.IPv4).ToArray();
        if (gateways.Length != 1)
            findings.Add(Critical(gateways.Length == 0 ? "MissingIpv4Gateway" : "AmbiguousIpv4Gateway",
                $"Candidate '{label}' must have exactly one IPv4 gateway; observed {gateways.Length}."));
        if (link.InterfaceIndex == 0 || link.Luid == 0 || (link.InterfaceGuid == Guid.Empty && string.IsNullOrWhiteSpace(link.Identity)))
            findings.Add(Critical("UnstableInterfaceIdentity", $"Candidate '{label}' lacks a stable GUID/LUID/index identity."));
        if (link.Ipv4Metric is null)
            findings.Add(Critical("MissingIpv4Metric", $"Candidate '{label}' has no readable IPv4 interface metric."));

        // An Unknown classification is re-derived from the link before it is judged; only
        // PhysicalCandidate passes.
        var classification = link.Classification == InterfaceClassification.Unknown ? InterfaceClassifier.Classify(link) : link.Classification;
        if (classification != InterfaceClassification.PhysicalCandidate)
            findings.Add(Critical(classification == InterfaceClassification.Unknown ? "AmbiguousInterface" : "UnsupportedInterfaceClass",
                $"Candidate '{label}' is classified as {classification}; only explicit PhysicalCandidate links are accepted."));

        // Rejection is detected by matching the quoted label inside critical messages, so any
        // critical finding naming this label keeps the link out. This also guarantees gateways[0]
        // exists below.
        if (findings.Any(finding => finding.Severity == RouteConflictSeverity.Critical &&
                                    finding.Message.Contains("'" + label + "'", StringComparison.Ordinal)))
            return;
        valid.Add(new RoutingCandidateLink(
            link.Identity, link.InterfaceGuid, link.Luid, link.InterfaceIndex, gateways[0],
            candidate.Weight, link.Ipv4Metric, connected));
    }

    private static RouteConflict Critical(string code, string message)
        => new(code, RouteConflictSeverity.Critical, message);

    /// <summary>
    /// Returns ceil(log2(desired)). Weights are reduced by their GCD into logical parts, and
    /// desired is eight slices per part, capped at 256 and never below the link count. Example:
    /// weights 4 and 6 have GCD 2, giving 5 parts and desired 40, so 6 bits. It is called only
    /// after validation passed with two or more links, so Aggregate never sees an empty list.
    /// </summary>
    private static int RequiredSplitBits(List<RoutingCandidateLink> links)
    {
        var divisor = links.Select(link => link.Weight).Aggregate(GreatestCommonDivisor);
        var logicalParts = links.Sum(link => (long)link.Weight / divisor);
        var desired = (int)Math.Min(256, Math.Max(links.Count, logicalParts * 8));
        var bits = 0;
        for (var value = 1; value < desired; value *= 2)
            bits++;
        return bits;
    }

    /// <summary>
    /// Euclid's algorithm. Example: (4,6) becomes (6,4), then (4,2), then (2,0), which returns 2.
    /// Math.Abs keeps the result non-negative for negative inputs.
    /// </summary>
    private static int GreatestCommonDivisor(int left, int right)
    {
        while (right != 0)
            (left, right) = (right, left % right);
        return Math.Abs(left);
    }
}
