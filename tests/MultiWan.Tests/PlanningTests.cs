/*
 * Checks the IPv4 slice planner, prefix arithmetic, the address scope classifier, link discovery,
 * the routing safety preflight and the strategy comparison, all on TestNetwork's two-link layout.
 * PlanTwoLinks is the shared setup: it weights wan1 at 1 and wan2 at 3, so the plan should split
 * distributable space about 25/75. The safety tests first confirm that this plan passes. They then
 * change the network or its routes so that the analyzer must block the same plan, which ties each
 * block to that one change.
 */
using System.Net;
using MultiWan.Core;
using MultiWan.Core.Routing;
using Xunit;

namespace MultiWan.Tests;

public class PlanningTests
{
    /// <summary>
    /// The on-link /24 subnets of wan1 and wan2. No planned route may overlap them.
    /// </summary>
    private static readonly NetworkPrefix[] LinkSubnets = [NetworkPrefix.Parse("81.2.3.0/24"), NetworkPrefix.Parse("91.4.5.0/24")];

    private static (TestNetwork Network, RoutePlanningResult Result) PlanTwoLinks()
    {
        var network = TestNetwork.TwoLinks();
        var result = new LegacyCompatibleIpv4SlicePlanner().Plan(network.Capture(),
            [new RoutePlanningCandidate(network.Links[0], 1), new RoutePlanningCandidate(network.Links[1], 3)]);
        return (network, result);
    }

    private static ulong Addresses(IEnumerable<NetworkPrefix> prefixes) =>
        prefixes.Aggregate(0UL, (sum, prefix) => sum + Ipv4PrefixMath.ToRange(prefix).AddressCount);

    [Fact]
    public void Plan_SplitsDistributableSpaceByWeightAroundLocalInfrastructure()
    {
        var (network, result) = PlanTwoLinks();

        Assert.True(result.Succeeded);
        var routes = result.Plan.Routes;
        // Every planned route must be distributable, must stay clear of both link subnets and
        // gateway addresses, and must use as its next hop the gateway of the interface it names.
        Assert.All(routes, route =>
        {
            Assert.True(Ipv4AddressScopeClassifier.IsDistributable(route.DestinationPrefix));
            Assert.DoesNotContain(LinkSubnets, subnet => Ipv4PrefixMath.Overlaps(route.DestinationPrefix, subnet));
            Assert.DoesNotContain(network.Links, link => Ipv4PrefixMath.Contains(route.DestinationPrefix, link.Gateways[0].Address));
            Assert.Equal(network.Links.Single(link => link.InterfaceIndex == route.InterfaceIndex).Gateways[0], route.NextHop);
        });
        double total = Addresses(routes.Select(route => route.DestinationPrefix));
        // Each interface's share is a percentage of all planned addresses. Weights 1:3 give 25 and
        // 75, and the ±2 point range leaves room for the space cut around excluded ranges.
        double Share(uint index) => Addresses(routes.Where(route => route.InterfaceIndex == index).Select(route => route.DestinationPrefix)) * 100 / total;
        Assert.InRange(Share(11), 23.0, 27.0);
        Assert.InRange(Share(12), 73.0, 77.0);
    }

    [Fact]
    public void Plan_WithOneCandidate_ReportsInsufficientLinksAndNoPlan()
    {
        var network = TestNetwork.TwoLinks();

        // With only wan1 offered, the planner must fail, produce no plan, and report an
        // InsufficientLinks finding.
        var result = new LegacyCompatibleIpv4SlicePlanner().Plan(network.Capture(), [new RoutePlanningCandidate(network.Links[0])]);

        Assert.False(result.Succeeded);
        Assert.Null(result.Plan);
        Assert.Contains(result.Findings, finding => finding.Code == "InsufficientLinks");
    }

    [Fact]
    public void Discover_KeepsAMobileBroadbandLink()
    {
        var network = TestNetwork.TwoLinks();
        // wan1 becomes a mobile broadband interface with Unknown classification. Discovery must
        // still rate it Ready alongside wan2.
        network.Links[0] = network.Links[0] with { InterfaceType = "Wwanpp (IANA-243; tunnel=TunnelTypeNone)", Classification = InterfaceClassification.Unknown };

        var candidates = WanLinkDiscovery.Discover(network.Capture(), network);

        Assert.Equal([WanLinkReadiness.Ready, WanLinkReadiness.Ready], candidates.Select(candidate => candidate.Readiness));
    }

    [Fact]
    public void Subtract_CutsTheRemainderIntoExactBlocks()
    {
        // Subtracting nothing from /0 with 3 as the last argument must give exactly the eight /3
        // blocks in ascending order.
        Assert.Equal(
            ["0.0.0.0/3", "32.0.0.0/3", "64.0.0.0/3", "96.0.0.0/3", "128.0.0.0/3", "160.0.0.0/3", "192.0.0.0/3", "224.0.0.0/3"],
            Ipv4PrefixMath.Subtract(NetworkPrefix.Parse("0.0.0.0/0"), [], 3).Select(prefix => prefix.ToString()));

        var hole = NetworkPrefix.Parse("10.1.0.0/16");
        var parts = Ipv4PrefixMath.Subtract(NetworkPrefix.Parse("10.0.0.0/8"), [hole], 8);

        Assert.Equal((1UL << 24) - (1UL << 16), Addresses(parts));
        Assert.All(parts, part => Assert.False(Ipv4PrefixMath.Overlaps(part, hole)));
        Assert.All(parts, part => Assert.True(Ipv4PrefixMath.Contains(NetworkPrefix.Parse("10.0.0.0/8"), part)));
    }

    [Fact]
    public void Classify_NamesTheSpecialPurposeRanges()
    {
        Assert.Equal(Ipv4AddressScope.SharedAddressSpace, Ipv4AddressScopeClassifier.Classify(IPAddress.Parse("100.64.0.1")));
        Assert.Equal(Ipv4AddressScope.Private, Ipv4AddressScopeClassifier.Classify(IPAddress.Parse("192.168.1.1")));
        Assert.Equal(Ipv4AddressScope.GlobalUnicast, Ipv4AddressScopeClassifier.Classify(IPAddress.Parse("8.8.8.8")));
        Assert.Equal(Ipv4AddressScope.LinkLocal, Ipv4AddressScopeClassifier.Classify(IPAddress.Parse("169.254.1.1")));
    }

    [Fact]
    public void Analyze_BlocksAPlannedPrefixHoldingAnotherLocalInterface()
    {
        var (network, result) = PlanTwoLinks();
        var analyzer = new RoutingSafetyAnalyzer();
        Assert.False(analyzer.Analyze(network.Capture(), result.Plan).IsBlocked);

        // Takes the first /8 in the plan. Its network address ends in 0, so setting the last byte
        // to 10 gives a host inside that prefix. A virtual interface 13 with a /24 and no gateway
        // is placed there.
        var target = result.Plan.Routes.First(route => route.DestinationPrefix.PrefixLength == 8).DestinationPrefix;
        var inside = IPAddress.Parse(target.Address).GetAddressBytes();
        inside[3] = 10;
        network.Links.Add(TestNetwork.Link(13, "lan", new IPAddress(inside).ToString(), 24, null, InterfaceClassification.Virtual));

        var preflight = analyzer.Analyze(network.Capture(), result.Plan);

        Assert.True(preflight.IsBlocked);
        // The block must name the /8 that now contains the added interface.
        Assert.Contains(preflight.Findings, finding => finding.Code == "LocalInfrastructureOverlap" && finding.PlannedRoute!.DestinationPrefix == target);
    }

    [Fact]
    public void Analyze_BlocksAnExistingRouteForTheSamePrefixWithAnotherNextHop()
    {
        var (network, result) = PlanTwoLinks();
        var planned = result.Plan.Routes[0];
        // Adds an existing route for the planned prefix on the same interface at the same metric,
        // but on-link with next hop 0.0.0.0. Only the next hop differs, and that must block the
        // plan and keep the planned route out of RoutesToAdd.
        network.Routes.Add(TestNetwork.Route(network.Links.Single(link => link.InterfaceIndex == planned.InterfaceIndex),
            planned.DestinationPrefix.ToString(), "0.0.0.0", planned.RouteMetric));

        var preflight = new RoutingSafetyAnalyzer().Analyze(network.Capture(), result.Plan);

        Assert.True(preflight.IsBlocked);
        Assert.Contains(preflight.Findings, finding => finding.Code == "SamePrefixDifferentRoute" && finding.PlannedRoute == planned);
        Assert.DoesNotContain(planned, preflight.RoutesToAdd);
    }

    [Fact]
    public void Compare_OnlyTheConservativeStrategyAvoidsSpecialSpace()
    {
        // With equal weights there are three strategies. Only the conservative one covers all
        // global space with no special or local addresses. The other two leak some, and have
        // broadest prefix lengths 4 and 3 in the order returned.
        var strategies = PlannerStrategyAnalyzer.Compare([1, 1]);

        Assert.Equal(3, strategies.Count);
        var conservative = strategies.Single(strategy => strategy.Strategy.StartsWith("Conservative", StringComparison.Ordinal));
        Assert.Equal(100.0, conservative.GlobalCoveragePercent, 6);
        Assert.Equal(0UL, conservative.SpecialOrLocalLeakAddresses);
        Assert.All(strategies.Where(strategy => strategy != conservative), grid => Assert.True(grid.SpecialOrLocalLeakAddresses > 0));
        Assert.Equal([(byte)4, (byte)3], strategies.Where(strategy => strategy != conservative).Select(grid => grid.BroadestPrefixLength));
    }
}
