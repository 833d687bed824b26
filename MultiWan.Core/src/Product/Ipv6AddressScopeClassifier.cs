/*
 * Classifies an IPv6 address string into a scope by testing the parsed address against well-known
 * ranges in a fixed order, returning the first match. Non-IPv6 input is rejected with
 * ArgumentException, and unparseable text fails in IPAddress.Parse. Addresses that match no
 * earlier rule fall through to Global or Special.
 */
using System.Net;

namespace MultiWan.Core.Product;

public static class Ipv6AddressScopeClassifier
{
    public static Ipv6AddressScope Classify(string address)
    {
        var parsed = IPAddress.Parse(address);
        if (parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            throw new ArgumentException("Address must be IPv6.", nameof(address));
        }
        var bytes = parsed.GetAddressBytes();
        // Unspecified and loopback must be tested before the zero-prefix rule below, because both
        // :: and ::1 have six leading zero bytes and would otherwise be reported as Special.
        if (parsed.Equals(IPAddress.IPv6Any))
        {
            return Ipv6AddressScope.Unspecified;
        }

        if (parsed.Equals(IPAddress.IPv6Loopback))
        {
            return Ipv6AddressScope.Loopback;
        }

        if (parsed.IsIPv6Multicast)
        {
            return Ipv6AddressScope.Multicast;
        }

        if (parsed.IsIPv6LinkLocal)
        {
            return Ipv6AddressScope.LinkLocal;
        }

        // The mask keeps the top seven bits, so fc00::/7 matches. For example, fd12:: gives 0xfd &
        // 0xfe = 0xfc.
        if ((bytes[0] & 0xfe) == 0xfc)
        {
            return Ipv6AddressScope.UniqueLocal;
        }

        if (bytes[0] == 0x20 &&
            bytes[1] == 0x01 &&
            bytes[2] == 0x0d &&
            bytes[3] == 0xb8)
        {
            return Ipv6AddressScope.Documentation;
        }

        if (bytes[0] == 0x3f &&
            bytes[1] == 0xff &&
            (bytes[2] & 0xf0) == 0x00)
        {
            return Ipv6AddressScope.Documentation;
        }

        if (parsed.IsIPv4MappedToIPv6 ||
            (bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 0 &&
             bytes[4] == 0 && bytes[5] == 0))
        {
            return Ipv6AddressScope.Special;
        }

        // The mask keeps the top three bits, so only 2000::/3 is Global. For example, 2a00:: gives
        // 0x2a & 0xe0 = 0x20.
        return (bytes[0] & 0xe0) == 0x20
            ? Ipv6AddressScope.Global
            : Ipv6AddressScope.Special;
    }
}
