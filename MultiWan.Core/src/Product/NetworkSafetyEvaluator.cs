/*
 * Checks a network snapshot for conditions that make Multi-WAN activation unsafe, and returns them
 * as findings plus a summary result. Evaluate runs its checks in sequence: an IPv4 def1 tunnel
 * pair, an IPv6 default route on a tunnel, DNS differences among the selected physical links, and
 * tunnel DNS. The tunnel DNS check reuses the IPv4 and IPv6 conflict flags computed earlier, so it
 * must stay after them. CanonicalDns and IsIpv4Prefix are the helpers for DNS comparison and route
 * matching.
 */
namespace MultiWan.Core.Product;

/// <summary>
/// Evaluates network-safety facts from a provider snapshot without applying routes, interface
/// metrics, TCP parameters, registry values, or IPv6 policy.
/// </summary>
public static class NetworkSafetyEvaluator
{
    public static NetworkSafetyResult Evaluate(
        NetworkSnapshot snapshot,
        IReadOnlyCollection<string>? selectedLinks = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var findings = new List<NetworkSafetyFinding>();
        // An empty set, whether from null or an empty collection, means no selection, and the
        // later filters then treat every interface as selected.
        var selected = selectedLinks is null ? [] : new HashSet<string>(
            selectedLinks, StringComparer.Ordinal);
        var selectedInterfaceIndexes = snapshot.Interfaces
            .Where(link => selected.Contains(link.Identity))
            .Select(link => link.InterfaceIndex).ToHashSet();
        var def1Routes = snapshot.Routes.IPv4
            .Where(route => selected.Count == 0 || !selectedInterfaceIndexes.Contains(route.InterfaceIndex))
            .Where(route => IsIpv4Prefix(route, "0.0.0.0", 1) || IsIpv4Prefix(route, "128.0.0.0", 1))
            .GroupBy(route => route.InterfaceIndex)
            .FirstOrDefault(group => group.Any(route => IsIpv4Prefix(route, "0.0.0.0", 1))
                && group.Any(route => IsIpv4Prefix(route, "128.0.0.0", 1)));
        var ipv4Def1TunnelConflict = def1Routes is not null;
        if (def1Routes is not null)
        {
            var onLinkFallback = def1Routes.Any(route => route.NextHop.Address == "0.0.0.0");
            var foreignDefaultRoute = snapshot.Routes.IPv4.Any(route =>
                route.InterfaceIndex == def1Routes.Key && IsIpv4Prefix(route, "0.0.0.0", 0));
            var reinforcement = onLinkFallback || foreignDefaultRoute
                ? " The routes are reinforced by an on-link next hop or foreign default route." : string.Empty;
            findings.Add(new NetworkSafetyFinding(
                "Ipv4Def1TunnelConflict",
                SafetySeverity.Critical,
                "A VPN/tunnel def1 default route conflicts with Multi-WAN's more-specific IPv4 routes." + reinforcement,
                snapshot.Interfaces.FirstOrDefault(link => link.InterfaceIndex == def1Routes.Key)?.Identity));
        }

        var anyIpv6Address = snapshot.Interfaces.Any(link => link.Addresses.Any(address => address.Family == AddressFamily.IPv6));
        var ipv6DefaultRoutes = snapshot.Routes.IPv6.Where(route => route.DestinationPrefix.PrefixLength == 0).ToArray();
        var ipv6TunnelDefaultRoute = ipv6DefaultRoutes.Any(route => snapshot.Interfaces.Any(link =>
            link.InterfaceIndex == route.InterfaceIndex
            && link.Classification is InterfaceClassification.Tunnel));
        // A tunnel default route takes precedence, so the informational IPv6 finding is added only
        // when no tunnel default route exists.
        if (ipv6TunnelDefaultRoute)
        {
            findings.Add(new NetworkSafetyFinding(
                "Ipv6TunnelDefaultRoute",
                SafetySeverity.Critical,
                "An IPv6 default route uses a tunnel or virtual interface; IPv4-only Multi-WAN could bypass VPN routing semantics.",
                null));
        }
        else if (anyIpv6Address || ipv6DefaultRoutes.Length > 0)
        {
            findings.Add(new NetworkSafetyFinding(
                "Ipv6SafetyOnly",
                SafetySeverity.Information,
                "IPv6 is observed but not mutated; Multi-WAN routing remains IPv4-only.",
                null));
        }

        // Only PhysicalCandidate links are compared, either all of them or just the selected ones.
        var selectedLinksList = snapshot.Interfaces
            .Where(link => (selected.Count == 0 || selected.Contains(link.Identity))
                && link.Classification == InterfaceClassification.PhysicalCandidate)
            .ToArray();
        // Empty canonical strings are dropped, so a link with no servers and no suffix does not
        // count as a distinct configuration.
        var dnsConfigurations = selectedLinksList.Select(CanonicalDns).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        // This looks only at server counts, so a link with just a suffix is still reported as
        // missing DNS.
        if (selectedLinksList.Any(link => link.DnsServers.Count == 0))
        {
            findings.Add(new NetworkSafetyFinding(
                "DnsConfigurationMissing",
                SafetySeverity.Warning,
                "At least one selected link has no configured DNS server; Windows DNS Client remains authoritative.",
                null));
        }

        if (dnsConfigurations.Length > 1)
        {
            findings.Add(new NetworkSafetyFinding(
                "DnsConfigurationDiffers",
                SafetySeverity.Warning,
                "Selected links use different DNS configurations; Windows DNS Client remains authoritative.",
                null));
        }

        // This checks every interface in the snapshot, not only the selected ones.
        var tunnelDnsBypassRisk = snapshot.Interfaces.Any(link =>
            link.Classification is InterfaceClassification.Tunnel
            && link.Capabilities.HasFlag(LinkCapability.Operational)
            && link.DnsServers.Count > 0);
        if (tunnelDnsBypassRisk && (ipv6TunnelDefaultRoute || ipv4Def1TunnelConflict))
        {
            findings.Add(new NetworkSafetyFinding(
                "TunnelDnsBypassRisk",
                SafetySeverity.Critical,
                "An active tunnel provides DNS and conflicting default-route semantics; activation is blocked to avoid VPN DNS bypass.",
                null));
        }

        // This mirrors the IPv6 branch above: Blocked, then SafetyOnly, then NotApplicable.
        var status = ipv6TunnelDefaultRoute
            ? Ipv6ProductStatus.Blocked
            : anyIpv6Address || ipv6DefaultRoutes.Length > 0
                ? Ipv6ProductStatus.SafetyOnly
                : Ipv6ProductStatus.NotApplicable;
        var vpnOrTunnelBlocked = ipv6TunnelDefaultRoute || ipv4Def1TunnelConflict;
        return new NetworkSafetyResult(
            status,
            vpnOrTunnelBlocked,
            dnsConfigurations.Length > 1 ? "Windows-managed; selected link configurations differ" : "Windows-managed",
            findings);
    }

    private static string CanonicalDns(NetworkLink link) => string.Join("|", link.DnsServers.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        + (string.IsNullOrWhiteSpace(link.DnsSuffix) ? "" : ";suffix=" + link.DnsSuffix.Trim().ToUpperInvariant());

    /// <summary>
    /// The address is compared as exact text, so a route only matches when its address string is
    /// written in the same form.
    /// </summary>
    private static bool IsIpv4Prefix(NetworkRoute route, string address, byte prefixLength)
        => route.Family == AddressFamily.IPv4
            && route.DestinationPrefix.Address == address
            && route.DestinationPrefix.PrefixLength == prefixLength;
}
