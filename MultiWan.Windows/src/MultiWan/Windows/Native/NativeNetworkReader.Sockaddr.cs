/*
 * Converts a managed IPAddress into the SOCKADDR_INET union that IP Helper rows carry, filling
 * only the half that matches the address family.
 */
using System.Net;
using Windows.Win32.Networking.WinSock;

namespace MultiWan.Windows.Native;

internal static partial class NativeNetworkReader
{
    /// <summary>
    /// Builds the native form of an IPv4 or IPv6 address with port zero; an IPv6 address keeps its
    /// scope id. Any other family throws.
    /// </summary>
    internal static SOCKADDR_INET CreateSockaddr(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Starting from default leaves the port, flow info and sin_zero at zero; no case below
        // writes them.
        SOCKADDR_INET result = default;
        switch (address.AddressFamily)
        {
            case System.Net.Sockets.AddressFamily.InterNetwork:
                Span<byte> ipv4 = stackalloc byte[4];
                // TryWriteBytes writes network order, so for a.b.c.d the next lines store a in
                // s_b1 and d in s_b4.
                address.TryWriteBytes(ipv4, out _);
                result.Ipv4.sin_family = ADDRESS_FAMILY.AF_INET;
                result.Ipv4.sin_addr.S_un.S_un_b.s_b1 = ipv4[0];
                result.Ipv4.sin_addr.S_un.S_un_b.s_b2 = ipv4[1];
                result.Ipv4.sin_addr.S_un.S_un_b.s_b3 = ipv4[2];
                result.Ipv4.sin_addr.S_un.S_un_b.s_b4 = ipv4[3];
                return result;
            case System.Net.Sockets.AddressFamily.InterNetworkV6:
                result.Ipv6.sin6_family = ADDRESS_FAMILY.AF_INET6;
                // The sixteen-byte inline array converts to a span, so the bytes go straight into
                // the union.
                address.TryWriteBytes(result.Ipv6.sin6_addr.u.Byte, out _);
                // ScopeId is a long; checked makes a negative value or one above uint.MaxValue
                // throw OverflowException instead of wrapping.
                result.Ipv6.sin6_scope_id = checked((uint)address.ScopeId);
                return result;
            default:
                throw new ArgumentException($"Unsupported address family: {address.AddressFamily}.", nameof(address));
        }
    }
}
