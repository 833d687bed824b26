/*
 * Compares two network snapshots to find the identities of physical links that a change may have
 * affected. A change in the default-route set or in the tunnel and virtual interfaces marks every
 * physical link in either snapshot. Separately, a physical link present in both snapshots is added
 * when its IPv4 addresses or gateways differ. Without a previous snapshot nothing is reported.
 */
using System.Linq;

namespace MultiWan.Core.Product;

public static class ReachabilityTopology
{
    public static IReadOnlyCollection<string> FindAffectedLinks(
        NetworkSnapshot? previous,
        NetworkSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);

        if (previous is null)
        {
            return Array.Empty<string>();
        }

        HashSet<string> affectedLinks = new(StringComparer.Ordinal);

        // Both signatures are sorted, so a mere reordering of routes or interfaces does not count
        // as a change.
        if (!GlobalPathSignature(previous).SequenceEqual(GlobalPathSignature(current), StringComparer.Ordinal)
            || !TunnelSignature(previous).SequenceEqual(TunnelSignature(current), StringComparer.Ordinal))
        {
            // Links from both snapshots are added, so links that vanished or appeared are included
            // along with those still present.
            affectedLinks.UnionWith(previous.Interfaces
                .Where(IsPhysicalLink)
                .Select(link => link.Identity));
            affectedLinks.UnionWith(current.Interfaces
                .Where(IsPhysicalLink)
                .Select(link => link.Identity));
        }

        // Identities must be unique in the previous snapshot, since ToDictionary throws on a
        // duplicate key.
        Dictionary<string, NetworkLink> previousByIdentity = previous.Interfaces
            .ToDictionary(link => link.Identity, StringComparer.Ordinal);

        foreach (NetworkLink currentLink in current.Interfaces.Where(IsPhysicalLink))
        {
            if (!previousByIdentity.TryGetValue(currentLink.Identity, out NetworkLink? previousLink))
            {
                // A link new in this snapshot is skipped here and is only reported through the
                // global change above.
                continue;
            }

            if (!Ipv4Addresses(previousLink).SequenceEqual(Ipv4Addresses(currentLink), StringComparer.Ordinal)
                || !Ipv4Gateways(previousLink).SequenceEqual(Ipv4Gateways(currentLink), StringComparer.Ordinal))
            {
                affectedLinks.Add(currentLink.Identity);
            }
        }

        return affectedLinks;
    }

    private static string[] GlobalPathSignature(NetworkSnapshot snapshot)
    {
        return snapshot.Routes.IPv4
            .Where(route =>
                route.DestinationPrefix.PrefixLength == 0 ||
                (route.DestinationPrefix.PrefixLength == 1 &&
                 route.DestinationPrefix.Address is "0.0.0.0" or "128.0.0.0"))
            .Select(route =>
                $"{route.DestinationPrefix}|{route.NextHop}|{route.InterfaceLuid}|{route.InterfaceIndex}|{route.Metric}")
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    private static string[] TunnelSignature(NetworkSnapshot snapshot)
    {
        // Operational status is part of the key, so a tunnel going up or down changes the
        // signature.
        return snapshot.Interfaces
            .Where(link =>
                link.Classification is InterfaceClassification.Tunnel
                    or InterfaceClassification.Virtual ||
                link.Capabilities.HasFlag(LinkCapability.VirtualOrTunnel))
            .Select(link => $"{link.Identity}|{link.InterfaceIndex}|{link.OperationalStatus}")
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    private static string[] Ipv4Addresses(NetworkLink link)
    {
        return link.Addresses
            .Where(address => address.Family == AddressFamily.IPv4)
            .Select(address => address.ToString())
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    private static string[] Ipv4Gateways(NetworkLink link)
    {
        return link.Gateways
            .Where(gateway => gateway.Family == AddressFamily.IPv4)
            .Select(gateway => gateway.Address)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A link counts as physical by either its classification or its explicit IsPhysical flag.
    /// </summary>
    private static bool IsPhysicalLink(NetworkLink link) =>
        link.Classification == InterfaceClassification.PhysicalCandidate ||
        link.IsPhysical == true;
}
