using System.Net;
using MultiWan.Core.Routing;

namespace MultiWan.Core.Product;

/// <summary>
/// Maps established TCP connections to the physical candidate links by local address and reports
/// each link's IPv6 readiness.
/// </summary>
public static class ConnectivityAnalyzer
{
    public static ConnectivityReport Analyze(
        NetworkSnapshot snapshot,
        IReadOnlyList<string> selectedLinks,
        ConnectionSnapshot connections)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(selectedLinks);
        ArgumentNullException.ThrowIfNull(connections);

        // An IPv4 connection on a dual-stack socket reports an IPv4-mapped local address; it is
        // counted as the IPv4 address it carries.
        var localAddresses = connections.Connections
            .Select(connection => IPAddress.TryParse(connection.LocalAddress, out var address)
                ? (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString()
                : connection.LocalAddress)
            .ToArray();
        // A link still marked Unknown is classified here. Only physical candidates are reported,
        // ordered by interface index.
        var links = snapshot.Interfaces
            .Where(link => (link.Classification == InterfaceClassification.Unknown ? InterfaceClassifier.Classify(link) : link.Classification)
                == InterfaceClassification.PhysicalCandidate)
            .OrderBy(link => link.InterfaceIndex)
            .Select(link => new LinkConnectivity(
                link.Identity,
                Ipv6Readiness(link),
                connections.Available ? Count(link, AddressFamily.IPv4, localAddresses) : null,
                connections.Available ? Count(link, AddressFamily.IPv6, localAddresses) : null))
            .ToArray();

        var findings = new List<NetworkSafetyFinding>();
        if (!connections.Available)
        {
            findings.Add(new NetworkSafetyFinding(
                "ConnectionTableUnavailable",
                SafetySeverity.Warning,
                "The TCP connection table could not be read, so connections are not counted."));
        }

        // This notice depends only on there being a selection, not on any connection being
        // counted.
        if (selectedLinks.Count > 0)
        {
            findings.Add(new NetworkSafetyFinding(
                "ExistingConnections",
                SafetySeverity.Information,
                MultiWanUserMessages.ExistingConnectionsNotice));
        }

        // When the table is available, both counts are non-null, so the sum is exact. The total
        // includes connections on non-physical links and unparsable addresses, so a result like "3
        // of 5" is expected.
        var summary = connections.Available
            ? $"{links.Sum(link => link.Ipv4Connections + link.Ipv6Connections)} of {localAddresses.Length} established TCP connections use one of {links.Length} physical links."
            : $"Connection table unavailable; {links.Length} physical links found.";
        return new ConnectivityReport(summary, findings, links);
    }

    /// <summary>
    /// Matching ignores case. A local address held by two links counts on each of them, and a
    /// connection is counted once per link even if the link lists the address twice.
    /// </summary>
    private static int Count(NetworkLink link, AddressFamily family, string[] localAddresses)
    {
        var addresses = link.Addresses
            .Where(address => address.Family == family)
            .Select(address => address.Address)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return localAddresses.Count(addresses.Contains);
    }

    /// <summary>
    /// A global address decides the result, and only then is the gateway checked. "Link-local only"
    /// needs every IPv6 address to be link-local.
    /// </summary>
    private static string Ipv6Readiness(NetworkLink link)
    {
        var scopes = link.Addresses
            .Where(address => address.Family == AddressFamily.IPv6)
            .Select(address => Ipv6AddressScopeClassifier.Classify(address.Address))
            .ToArray();
        var hasGateway = link.Gateways.Any(gateway => gateway.Family == AddressFamily.IPv6);
        if (scopes.Contains(Ipv6AddressScope.Global))
        {
            return hasGateway ? "Global address and gateway" : "Global address without a gateway";
        }

        return scopes.Length == 0
            ? "No IPv6 address"
            : scopes.All(scope => scope == Ipv6AddressScope.LinkLocal) ? "Link-local only" : "No global IPv6 address";
    }
}
