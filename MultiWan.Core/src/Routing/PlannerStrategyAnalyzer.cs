/*
 * Compares three ways of splitting the IPv4 space into routes across weighted links. Compare
 * builds the route sets and scores each one through Analyze, which hands the routes to
 * WeightedPrefixAllocator and measures how many allowed addresses each link ends up carrying. The
 * conservative set is the allowed space for every strategy, so addresses the other grids announce
 * outside it count as leaks.
 */
namespace MultiWan.Core.Routing;

public sealed record PlannerStrategyStatistics(string Strategy,
    IReadOnlyList<int> Weights,
    int RouteCount,
    IReadOnlyList<int> RouteCountPerLink,
    IReadOnlyList<ulong> GlobalAddressesPerLink,
    double GlobalCoveragePercent,
    ulong SpecialOrLocalLeakAddresses,
    double MaximumWeightDeviationPercentagePoints,
    byte BroadestPrefixLength,
    byte NarrowestPrefixLength);

public static class PlannerStrategyAnalyzer
{
    public static IReadOnlyList<PlannerStrategyStatistics> Compare(
        IReadOnlyList<int> weights,
        IEnumerable<NetworkPrefix>? localExclusions = null)
    {
        ArgumentNullException.ThrowIfNull(weights);
        // The conservative prefixes also serve as the reference space in all three analyses below.
        var conservative = Ipv4AddressScopeClassifier.BuildDistributablePrefixes(null, localExclusions, 8).ToArray();
        var analytical = Ipv4PrefixMath.Subtract(NetworkPrefix.Parse("0.0.0.0/0"), [], minimumPrefixLength: 4).ToArray();
        var legacy = Ipv4PrefixMath.Subtract(NetworkPrefix.Parse("0.0.0.0/0"), [], minimumPrefixLength: 3).ToArray();

        return
        [
            Analyze("Conservative special-use exclusions", conservative, conservative, weights),
            Analyze("Analytical /4 full-space grid", analytical, conservative, weights),
            Analyze("Analytical legacy /3 full-space grid", legacy, conservative, weights)
        ];
    }

    private static PlannerStrategyStatistics Analyze(string strategy, NetworkPrefix[] routes, NetworkPrefix[] allowed, IReadOnlyList<int> weights)
    {
        var allocations = WeightedPrefixAllocator.Allocate(routes, weights);
        var perLinkCount = new int[weights.Count];
        var coveredGlobal = new ulong[weights.Count];
        var totalAnnouncedAddresses = 0UL;
        // Each allocation adds its route's full size to the announced total, but only the route's
        // overlap with the allowed set to its link's covered count; checked arithmetic throws
        // OverflowException instead of wrapping.
        foreach (var (route, linkIndex) in allocations)
        {
            perLinkCount[linkIndex]++;
            var announced = Ipv4PrefixMath.ToRange(route).AddressCount;
            totalAnnouncedAddresses = checked(totalAnnouncedAddresses + announced);
            coveredGlobal[linkIndex] = checked(coveredGlobal[linkIndex] + CoveredAddressCount(route, allowed));
        }

        var globalSpace = allowed.Aggregate(0UL, static (sum, prefix) => checked(sum + Ipv4PrefixMath.ToRange(prefix).AddressCount));
        var coveredTotal = coveredGlobal.Aggregate(0UL, static (sum, count) => checked(sum + count));
        var totalWeight = weights.Sum(static weight => (long)weight);
        // This is the largest gap, in percentage points, between a link's share of covered
        // addresses and its share of total weight; for example, weights 3 and 1 with covered
        // counts 60 and 40 give 60% versus 75%, so 15.
        var maximumDeviation = coveredGlobal.Select((count, index) => Math.Abs(
                (count * 100.0 / coveredTotal) - weights[index] * 100.0 / totalWeight))
            .Max();

        // Leak addresses are the announced addresses that fall outside the allowed set.
        return new PlannerStrategyStatistics(
            strategy,
            [.. weights],
            routes.Length,
            perLinkCount,
            coveredGlobal,
            globalSpace == 0 ? 0 : coveredTotal * 100.0 / globalSpace,
            totalAnnouncedAddresses - coveredTotal,
            maximumDeviation,
            routes.Min(static prefix => prefix.PrefixLength),
            routes.Max(static prefix => prefix.PrefixLength));
    }

    /// <summary>
    /// Sums the inclusive overlap of the route with each allowed prefix it touches; for example, a
    /// /8 route containing one allowed /16 yields 65536, and allowed prefixes that overlap each
    /// other count twice.
    /// </summary>
    private static ulong CoveredAddressCount(NetworkPrefix route, NetworkPrefix[] allowed)
    {
        var routeRange = Ipv4PrefixMath.ToRange(route);
        var total = 0UL;
        foreach (var prefix in allowed.Where(prefix => Ipv4PrefixMath.Overlaps(route, prefix)))
        {
            var range = Ipv4PrefixMath.ToRange(prefix);
            var start = Math.Max(routeRange.Start, range.Start);
            var end = Math.Min(routeRange.End, range.End);
            total = checked(total + end - start + 1UL);
        }

        return total;
    }
}
