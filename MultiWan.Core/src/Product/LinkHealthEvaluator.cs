/*
 * Produces one health record per physical interface in the current snapshot, ordered by interface
 * index. Each record combines the link's own capabilities and addresses with its previous-snapshot
 * counterpart, matched by identity, and with optional reachability data. A priority-ordered rule
 * chain reduces these facts to a state and a reason. Byte counters are reported as deltas against
 * the previous snapshot.
 */
using MultiWan.Core.Routing;

namespace MultiWan.Core.Product;

public static class LinkHealthEvaluator
{
    public static IReadOnlyList<LinkHealth> Evaluate(
        NetworkSnapshot current,
        NetworkSnapshot? previous = null,
        IReadOnlyDictionary<string, ReachabilityState>? reachability = null,
        IReadOnlyDictionary<string, LinkReachabilitySummary>? reachabilityDetails = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        // The collection expression runs the query once. An interface is kept when its
        // classification is PhysicalCandidate or its IsPhysical is true; a null IsPhysical does
        // not count.
        return [.. current.Interfaces
            .Where(link => link.Classification == InterfaceClassification.PhysicalCandidate ||
                           link.IsPhysical == true)
            .OrderBy(static link => link.InterfaceIndex)
            .Select(link => EvaluateLink(link, previous, reachability, reachabilityDetails))];
    }

    private static LinkHealth EvaluateLink(
        NetworkLink link,
        NetworkSnapshot? previous,
        IReadOnlyDictionary<string, ReachabilityState>? reachability,
        IReadOnlyDictionary<string, LinkReachabilitySummary>? reachabilityDetails)
    {
        var operational = link.Capabilities.HasFlag(LinkCapability.Operational);
        var hasIpv4 = link.Addresses.Any(WanLinkDiscovery.IsUsableIpv4Address);
        var hasGateway = link.Gateways.Any(static gateway => gateway.Family == AddressFamily.IPv4);
        // Matching uses an ordinal Identity comparison. The result is null when there is no
        // previous snapshot or the identity is absent from it.
        var previousLink = previous?.Interfaces.FirstOrDefault(candidate => string.Equals(candidate.Identity, link.Identity, StringComparison.Ordinal));
        // With no previous snapshot the identity counts as stable. With one, a missing match or a
        // changed GUID, LUID or index makes it unstable.
        var identityStable = previous is null ||
            (previousLink is not null &&
             previousLink.InterfaceGuid == link.InterfaceGuid &&
             previousLink.Luid == link.Luid &&
             previousLink.InterfaceIndex == link.InterfaceIndex);
        var (received, sent) = TrafficDelta(link, previousLink);
        var details = reachabilityDetails?.GetValueOrDefault(link.Identity);
        // Detailed summaries take precedence over the plain state map. If neither has an entry for
        // the identity, the state is NotChecked.
        var state = details?.State ?? (reachability is not null &&
                                       reachability.TryGetValue(link.Identity, out var value)
            ? value
            : ReachabilityState.NotChecked);
        var (healthState, reason) = Classify(
            operational,
            hasIpv4,
            hasGateway,
            identityStable,
            link.TrafficCounters is not null,
            state,
            details?.SmoothedLatencyMilliseconds,
            details?.PacketLossPercent);
        return new LinkHealth(link.Identity,
            link.InterfaceIndex,
            link.FriendlyName,
            healthState,
            operational,
            hasIpv4,
            hasGateway,
            identityStable,
            received,
            sent,
            state,
            details?.SmoothedLatencyMilliseconds,
            details?.PacketLossPercent,
            details?.LastSuccessUtc,
            reason);
    }

    /// <summary>
    /// The first failing rule wins, so the structural checks outrank the reachability checks. For
    /// example, a link with no gateway is Unavailable even when reachability is Unreachable.
    /// </summary>
    private static (LinkHealthState State, string Reason) Classify(
        bool operational,
        bool hasIpv4,
        bool hasGateway,
        bool identityStable,
        bool hasCounters,
        ReachabilityState reachability,
        double? latencyMilliseconds,
        double? packetLossPercent)
    {
        if (!operational)
        {
            return (LinkHealthState.Unavailable,
                "Interface is not operational.");
        }

        if (!hasIpv4)
        {
            return (LinkHealthState.Unavailable,
                "No usable IPv4 address is present.");
        }

        if (!hasGateway)
        {
            return (LinkHealthState.Unavailable,
                "No IPv4 gateway is present.");
        }

        if (!identityStable)
        {
            return (LinkHealthState.Degraded,
                "Interface identity changed since the previous snapshot.");
        }

        if (reachability == ReachabilityState.Unreachable)
        {
            return (LinkHealthState.Degraded,
                "Optional reachability check failed.");
        }

        if (reachability == ReachabilityState.CaptiveOrUnknown)
        {
            return (LinkHealthState.CaptiveOrUnknown,
                "Reachability is captive or cannot be classified reliably.");
        }

        // Lifted comparisons against a null value are false, so missing latency or loss data never
        // degrades a link. Latency of 300 ms degrades it, but loss of exactly 34 percent does not.
        if (reachability == ReachabilityState.Reachable &&
            (latencyMilliseconds > 250 || packetLossPercent > 34))
        {
            return (LinkHealthState.Degraded,
                "External reachability succeeded, but recent latency or packet loss is elevated.");
        }

        if (!hasCounters)
        {
            return (LinkHealthState.Degraded,
                "Recent interface traffic counters are unavailable.");
        }

        // NotChecked gets its own reason. Any other state that reaches this point is reported as
        // succeeded.
        return (LinkHealthState.Ready,
            reachability == ReachabilityState.NotChecked
                ? "Structurally ready; external reachability was not checked."
                : "Structurally ready and optional reachability succeeded.");
    }

    private static (ulong? Received, ulong? Sent) TrafficDelta(
        NetworkLink current,
        NetworkLink? previous)
    {
        // Returns (null, null) when either side lacks counters, which includes the first
        // evaluation when there is no previous link.
        if (current.TrafficCounters is null ||
            previous?.TrafficCounters is null)
        {
            return default;
        }

        return (Delta(current.TrafficCounters.BytesReceived,
                     previous.TrafficCounters.BytesReceived),
            Delta(current.TrafficCounters.BytesSent,
                  previous.TrafficCounters.BytesSent));
    }

    /// <summary>
    /// A decrease yields null rather than wrapping the unsigned subtraction. For example, 150 then
    /// 100 gives null, while 100 then 150 gives 50.
    /// </summary>
    private static ulong? Delta(ulong current, ulong previous)
    {
        return current < previous
            ? null
            : current - previous;
    }
}
