/*
 * Maps a framework IP address to the IPv4 or IPv6 value of the project's own AddressFamily, and
 * gives each family its maximum prefix length; any other family throws.
 */
using System.Net.Sockets;

namespace MultiWan.Core;

public static class AddressFamilyExtensions
{
    /// <summary>
    /// The framework enum is written out in full because the bare name AddressFamily inside this
    /// namespace resolves to the project's type.
    /// </summary>
    public static AddressFamily FromIPAddress(this System.Net.IPAddress address)
        => address.AddressFamily switch
        {
            System.Net.Sockets.AddressFamily.InterNetwork => AddressFamily.IPv4,
            System.Net.Sockets.AddressFamily.InterNetworkV6 => AddressFamily.IPv6,
            _ => throw new ArgumentException("Only IPv4 and IPv6 addresses are supported.", nameof(address)),
        };

    /// <summary>
    /// For example, an IPv4 /24 prefix leaves 32 - 24 = 8 host bits.
    /// </summary>
    public static int MaximumPrefixLength(this AddressFamily family)
        => family switch
        {
            AddressFamily.IPv4 => 32,
            AddressFamily.IPv6 => 128,
            _ => throw new ArgumentOutOfRangeException(nameof(family)),
        };
}
