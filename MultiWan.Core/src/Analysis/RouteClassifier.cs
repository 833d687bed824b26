/*
 * Assigns one RouteClassification to a route by testing its destination prefix in a fixed order:
 * zero length, non-IPv4, the two /1 halves, the eight /3 slices, private or loopback ranges, then
 * special-use ranges. Containment is decided by a masked 32-bit comparison of the prefix
 * addresses.
 */
using System.Net;
using MultiWan.Core.Abstractions;

namespace MultiWan.Core.Analysis;

public static class RouteClassifier
{
    private static readonly HashSet<string> LegacyThreeBitPrefixes = ["0.0.0.0/3", "32.0.0.0/3", "64.0.0.0/3", "96.0.0.0/3", "128.0.0.0/3", "160.0.0.0/3", "192.0.0.0/3", "224.0.0.0/3"];
    private static readonly NetworkPrefix[] LocalOrPrivateRanges = [NetworkPrefix.Parse("10.0.0.0/8"), NetworkPrefix.Parse("127.0.0.0/8"), NetworkPrefix.Parse("169.254.0.0/16"), NetworkPrefix.Parse("172.16.0.0/12"), NetworkPrefix.Parse("192.168.0.0/16")];
    private static readonly NetworkPrefix[] SpecialUseRanges = [NetworkPrefix.Parse("0.0.0.0/8"), NetworkPrefix.Parse("100.64.0.0/10"), NetworkPrefix.Parse("192.0.0.0/24"), NetworkPrefix.Parse("192.0.2.0/24"), NetworkPrefix.Parse("198.18.0.0/15"), NetworkPrefix.Parse("198.51.100.0/24"), NetworkPrefix.Parse("203.0.113.0/24"), NetworkPrefix.Parse("224.0.0.0/4"), NetworkPrefix.Parse("240.0.0.0/4")];

    public static RouteClassification Classify(NetworkRoute route)
    {
        ArgumentNullException.ThrowIfNull(route);
        var prefix = route.DestinationPrefix;
        // Zero length is tested before family, so ::/0 is DefaultRoute while every other IPv6
        // route is Other.
        if (prefix.PrefixLength is 0) return RouteClassification.DefaultRoute;
        if (route.Family is not AddressFamily.IPv4) return RouteClassification.Other;
        var text = prefix.ToString();
        // Matching is by text, so it depends on NetworkPrefix.ToString giving exactly this form.
        if (prefix.PrefixLength is 1 && text is "0.0.0.0/1" or "128.0.0.0/1") return RouteClassification.LegacyOneSlice;
        if (LegacyThreeBitPrefixes.Contains(text)) return RouteClassification.LooksLikeLegacySlicingRoute;
        if (LocalOrPrivateRanges.Any(range => IsContainedBy(prefix, range))) return RouteClassification.LocalOrPrivate;
        if (SpecialUseRanges.Any(range => IsContainedBy(prefix, range))) return RouteClassification.MulticastOrSpecialUse;
        return RouteClassification.Other;
    }

    public static IReadOnlySet<string> ExpectedLegacyThreeBitPrefixes => LegacyThreeBitPrefixes;

    private static bool IsContainedBy(NetworkPrefix candidate, NetworkPrefix range)
    {
        if (candidate.Family is not AddressFamily.IPv4 || range.Family is not AddressFamily.IPv4 || candidate.PrefixLength < range.PrefixLength) return false;
        var value = ToUInt32(IPAddress.Parse(candidate.Address));
        var bound = ToUInt32(IPAddress.Parse(range.Address));
        // C# masks a uint shift count to five bits, so /0 needs the explicit zero; for /12,
        // 0xFFFFFFFF << 20 gives 0xFFF00000.
        var mask = range.PrefixLength is 0 ? 0U : 0xFFFFFFFFU << 32 - range.PrefixLength;
        return (value & mask) == (bound & mask);
    }

    private static uint ToUInt32(IPAddress address) { var b = address.GetAddressBytes(); return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]; }
}
