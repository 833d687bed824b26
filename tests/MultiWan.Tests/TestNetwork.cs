/*
 * An in-memory link list and routing table shared by every fake role. A capture copies the current
 * lists, a create appends a route built the same way as the test helpers, a delete removes routes
 * by ownership match, and resolution picks the longest matching prefix. Tests change Links and
 * Routes directly between captures, replacing records with `with` expressions.
 */
using System.Net;
using MultiWan.Core;
using MultiWan.Core.Abstractions;
using MultiWan.Core.Routing;

namespace MultiWan.Tests;

/// <summary>
/// Test double for the operating system only: a routing table that the snapshot provider reads,
/// the route writer changes, and the best-route resolver searches.
/// </summary>
internal sealed class TestNetwork : INetworkSnapshotProvider, IRouteMutationExecutor, IBestRouteResolver
{
    public List<NetworkLink> Links { get; } = [];
    public List<NetworkRoute> Routes { get; } = [];
    /// <summary>Create calls after this many successes fail; null never fails.</summary>
    public int? FailCreateAfter { get; set; }
    /// <summary>
    /// Counts only the creates that succeeded; injected failures leave it unchanged.
    /// </summary>
    public int Creates { get; private set; }

    /// <summary>Two physical links: 81.2.3.10/24 via 81.2.3.1 (index 11) and 91.4.5.10/24 via 91.4.5.1 (index 12).</summary>
    public static TestNetwork TwoLinks()
    {
        var network = new TestNetwork();
        network.Links.Add(Link(11, "wan1", "81.2.3.10", 24, "81.2.3.1"));
        network.Links.Add(Link(12, "wan2", "91.4.5.10", 24, "91.4.5.1"));
        foreach (var link in network.Links)
        {
            network.Routes.Add(Route(link, "0.0.0.0/0", link.Gateways[0].Address, 25));
            network.Routes.Add(Route(link, NetworkPrefix.Parse(link.Addresses[0].Address + "/24").ToString(), "0.0.0.0", 256));
        }

        return network;
    }

    /// <summary>
    /// The Luid is 1000 plus the index, so index 11 gives 1011, and the GUID is built from the
    /// index. The Operational flag and the Up or Down status both follow operational. IPv4Gateway
    /// is set only when a gateway is given, and the boolean after the status is true only for
    /// PhysicalCandidate.
    /// </summary>
    public static NetworkLink Link(uint index, string name, string address, byte prefixLength, string? gateway,
        InterfaceClassification classification = InterfaceClassification.PhysicalCandidate, bool operational = true) =>
        new(new Guid((int)index, 0, 0, new byte[8]), 1000UL + index, index, name, name + " adapter", "EthernetCsmacd", operational ? "Up" : "Down",
            classification == InterfaceClassification.PhysicalCandidate,
            (operational ? LinkCapability.Operational : LinkCapability.None) | LinkCapability.IPv4 | LinkCapability.HardwareInterface
                | (gateway is null ? LinkCapability.None : LinkCapability.IPv4Gateway) | LinkCapability.Dns,
            [NetworkAddress.Parse(address, prefixLength)],
            gateway is null ? [] : [new NetworkGateway(AddressFamily.IPv4, gateway)],
            ["9.9.9.9"], 25, null, 1500, 1_000_000_000, 1_000_000_000,
            new InterfaceTrafficCounters(1000, 1000, 10, 10, 0, 0, 0, 0), classification);

    /// <summary>
    /// A route takes its Luid, index and interface metric from the link it is attached to.
    /// </summary>
    public static NetworkRoute Route(NetworkLink link, string prefix, string nextHop, uint metric) =>
        new(AddressFamily.IPv4, NetworkPrefix.Parse(prefix), new NetworkGateway(AddressFamily.IPv4, nextHop), link.Luid, link.InterfaceIndex,
            new RouteMetric(metric, link.Ipv4Metric), "MIB_IPPROTO_NETMGMT", "NlroManual", null);

    public void SetDown(uint index)
    {
        // FindIndex returns -1 for an unknown index, and the list indexer then throws.
        var i = Links.FindIndex(link => link.InterfaceIndex == index);
        Links[i] = Links[i] with { OperationalStatus = "Down", Capabilities = Links[i].Capabilities & ~LinkCapability.Operational };
    }

    /// <summary>Runs at the start of every capture.</summary>
    public Action? Capturing { get; set; }

    public NetworkSnapshot Capture()
    {
        // The hook runs before the copy, so any change it makes is already visible in this
        // capture.
        Capturing?.Invoke();
        // The spreads copy both lists, so later changes to Links or Routes do not reach a snapshot
        // already taken.
        return NetworkSnapshot.Create([.. Links], [.. Routes], []);
    }

    public Task<RouteWriteResult> CreateAsync(PlannedRoute route, CancellationToken cancellationToken = default)
    {
        // With FailCreateAfter = 2, the first two creates succeed and every later one fails. A
        // value of 0 fails them all.
        if (FailCreateAfter is { } limit && Creates >= limit)
            return Task.FromResult(RouteWriteResult.Failure("Injected create failure."));
        Creates++;
        var link = Links.Single(item => item.InterfaceIndex == route.InterfaceIndex);
        Routes.Add(Route(link, route.DestinationPrefix.ToString(), route.NextHop.Address, route.RouteMetric));
        return Task.FromResult(RouteWriteResult.Success);
    }

    public Task<RouteWriteResult> DeleteAsync(RouteOwnershipRecord ownership, CancellationToken cancellationToken = default)
    {
        // Removes every exact match. Reports failure only when nothing matched.
        var removed = Routes.RemoveAll(route => RouteOwnershipMatcher.IsExactMatch(route, ownership));
        return Task.FromResult(removed > 0 ? RouteWriteResult.Success : RouteWriteResult.Failure("Not found."));
    }

    public BestRouteResult Resolve(IPAddress destination)
    {
        var route = Routes
            .Where(item => Ipv4PrefixMath.Contains(item.DestinationPrefix, destination.ToString()))
            .OrderByDescending(item => item.DestinationPrefix.PrefixLength).ThenBy(item => item.Metric.Route).First();
        var link = Links.Single(item => item.InterfaceIndex == route.InterfaceIndex);
        return new BestRouteResult(destination.ToString(), AddressFamily.IPv4, link.FriendlyName, link.Luid, link.InterfaceIndex,
            route.NextHop.Address, route.DestinationPrefix, route.Metric, link.Addresses[0].Address);
    }
}
