using System.Net;

namespace MultiWan.Core.Routing;

/// <summary>
/// Sorts IPv4 addresses into the special-purpose ranges and builds the global-unicast space that
/// may be distributed across links.
/// </summary>
public static class Ipv4AddressScopeClassifier
{
    private static readonly (NetworkPrefix Prefix, Ipv4AddressScope Scope)[] SpecialPurposeRanges =
    [
        (NetworkPrefix.Parse("0.0.0.0/8"), Ipv4AddressScope.UnspecifiedOrCurrentNetwork),
        (NetworkPrefix.Parse("10.0.0.0/8"), Ipv4AddressScope.Private),
        (NetworkPrefix.Parse("100.64.0.0/10"), Ipv4AddressScope.SharedAddressSpace),
        (NetworkPrefix.Parse("127.0.0.0/8"), Ipv4AddressScope.Loopback),
        (NetworkPrefix.Parse("169.254.0.0/16"), Ipv4AddressScope.LinkLocal),
        (NetworkPrefix.Parse("172.16.0.0/12"), Ipv4AddressScope.Private),
        (NetworkPrefix.Parse("192.0.0.0/24"), Ipv4AddressScope.ProtocolAssignment),
        (NetworkPrefix.Parse("192.0.2.0/24"), Ipv4AddressScope.Documentation),
        (NetworkPrefix.Parse("192.168.0.0/16"), Ipv4AddressScope.Private),
        (NetworkPrefix.Parse("198.18.0.0/15"), Ipv4AddressScope.Benchmarking),
        (NetworkPrefix.Parse("198.51.100.0/24"), Ipv4AddressScope.Documentation),
        (NetworkPrefix.Parse("203.0.113.0/24"), Ipv4AddressScope.Documentation),
        (NetworkPrefix.Parse("224.0.0.0/4"), Ipv4AddressScope.Multicast),
        (NetworkPrefix.Parse("240.0.0.0/4"), Ipv4AddressScope.Reserved),
    ];

    public static Ipv4AddressScope Classify(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var text = address.ToString();
        foreach (var (prefix, scope) in SpecialPurposeRanges)
        {
            if (Ipv4PrefixMath.Contains(prefix, text))
                return scope;
        }

        return Ipv4AddressScope.GlobalUnicast;
    }

    /// <summary>True for an IPv4 prefix that overlaps none of the special-purpose ranges.</summary>
    public static bool IsDistributable(NetworkPrefix prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        return prefix.Family == AddressFamily.IPv4
            && !SpecialPurposeRanges.Any(range => Ipv4PrefixMath.Overlaps(prefix, range.Prefix));
    }

    /// <summary>
    /// The scope (the whole IPv4 space when null) less the special-purpose ranges and the given
    /// exclusions, cut into prefixes no broader than splitBits.
    /// </summary>
    public static IReadOnlyList<NetworkPrefix> BuildDistributablePrefixes(
        NetworkPrefix? scope,
        IEnumerable<NetworkPrefix>? exclusions,
        int splitBits)
    {
        return Ipv4PrefixMath.Subtract(
            scope ?? NetworkPrefix.Parse("0.0.0.0/0"),
            SpecialPurposeRanges.Select(static range => range.Prefix).Concat(exclusions ?? []),
            splitBits);
    }
}
