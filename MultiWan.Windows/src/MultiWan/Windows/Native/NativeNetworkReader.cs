/*
 * Reads the interface table, the route table and best-route choices from the Windows IP Helper API
 * and maps the native rows into core records. Each table reader gets a whole native table, walks
 * exactly `NumEntries` rows, and frees the table in a finally block, so the buffer is released
 * even when mapping a row throws. Interface metrics come from a separate lookup per interface and
 * address family, which returns null on failure instead of throwing. `ReadRoutes` does no metric
 * lookups itself; the caller passes metrics keyed by interface index. Failing table calls surface
 * as `Win32Exception` through `ThrowIfError`.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MultiWan.Core;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

namespace MultiWan.Windows.Native;

[SupportedOSPlatform("windows10.0.17763.0")]
internal static partial class NativeNetworkReader
{
    internal static IReadOnlyList<NativeInterfaceInfo> ReadInterfaces()
    {
        unsafe
        {
            // If `GetIfTable2` fails, `ThrowIfError` throws before the try block, so
            // `FreeMibTable` runs only for a table that was actually returned.
            ThrowIfError(PInvoke.GetIfTable2(out MIB_IF_TABLE2* table), nameof(PInvoke.GetIfTable2));
            try
            {
                // `NumEntries` is unsigned, and the checked cast throws `OverflowException` rather
                // than yielding a negative capacity or span length.
                var results = new List<NativeInterfaceInfo>(checked((int)table->NumEntries));
                // Sizing the span with `NumEntries` covers every row the API returned, and `ref
                // readonly` reads each row in place without copying it.
                foreach (ref readonly var row in table->Table.AsSpan(checked((int)table->NumEntries)))
                {
                    // Packet counts add unicast and non-unicast packets, and the surrounding
                    // checked makes those sums throw on overflow instead of wrapping.
                    results.Add(new NativeInterfaceInfo(
                        row.InterfaceGuid,
                        row.InterfaceLuid.Value,
                        row.InterfaceIndex,
                        row.Alias.ToString(),
                        row.Description.ToString(),
                        row.Type,
                        row.TunnelType.ToString(),
                        row.OperStatus.ToString(),
                        row.InterfaceAndOperStatusFlags.HardwareInterface,
                        row.Mtu,
                        row.TransmitLinkSpeed == 0 ? null : row.TransmitLinkSpeed,
                        row.ReceiveLinkSpeed == 0 ? null : row.ReceiveLinkSpeed,
                        ReadInterfaceMetric(row.InterfaceLuid.Value, row.InterfaceIndex, AddressFamily.IPv4),
                        ReadInterfaceMetric(row.InterfaceLuid.Value, row.InterfaceIndex, AddressFamily.IPv6),
                        checked(new InterfaceTrafficCounters(
                            row.InOctets,
                            row.OutOctets,
                            row.InUcastPkts + row.InNUcastPkts,
                            row.OutUcastPkts + row.OutNUcastPkts,
                            row.InErrors,
                            row.OutErrors,
                            row.InDiscards,
                            row.OutDiscards))));
                }

                return results;
            }
            finally
            {
                // Releases the native table after all rows have been copied into managed records,
                // or after mapping threw.
                PInvoke.FreeMibTable(table);
            }
        }
    }

    /// <summary>
    /// An interface index missing from `interfaceMetrics` gives a null interface metric, because
    /// `GetValueOrDefault` returns null for a `uint?` value.
    /// </summary>
    internal static IReadOnlyList<NetworkRoute> ReadRoutes(
        AddressFamily family,
        IReadOnlyDictionary<uint, uint?> interfaceMetrics)
    {
        unsafe
        {
            // `ToNativeFamily` throws `ArgumentOutOfRangeException` for any family other than IPv4
            // or IPv6, before the native call is made.
            ThrowIfError(PInvoke.GetIpForwardTable2(ToNativeFamily(family), out MIB_IPFORWARD_TABLE2* table), nameof(PInvoke.GetIpForwardTable2));
            try
            {
                var results = new List<NetworkRoute>(checked((int)table->NumEntries));
                foreach (ref readonly var row in table->Table.AsSpan(checked((int)table->NumEntries)))
                {
                    // `ReadAddress` throws for a row whose address family is neither `AF_INET` nor
                    // `AF_INET6`, which aborts the whole read.
                    var destination = ReadAddress(row.DestinationPrefix.Prefix);
                    var nextHop = ReadAddress(row.NextHop);
                    var interfaceMetric = interfaceMetrics.GetValueOrDefault(row.InterfaceIndex);
                    results.Add(new NetworkRoute(
                        family,
                        new NetworkPrefix(
                            family,
                            destination.ToString(),
                            row.DestinationPrefix.PrefixLength),
                        NetworkGateway.FromIPAddress(nextHop),
                        row.InterfaceLuid.Value,
                        row.InterfaceIndex,
                        new RouteMetric(row.Metric, interfaceMetric),
                        protocol: row.Protocol.ToString(),
                        origin: row.Origin.ToString(),
                        isPersistent: null));
                }

                return results;
            }
            finally
            {
                PInvoke.FreeMibTable(table);
            }
        }
    }

    internal static NativeBestRoute ReadBestRoute(IPAddress destination)
    {
        unsafe
        {
            var sockaddr = CreateSockaddr(destination);
            // The null LUID, zero index and null source address leave Windows free to choose among
            // all interfaces and sources, so the result is its own routing decision for this
            // destination.
            ThrowIfError(
                PInvoke.GetBestRoute2(
                    null,
                    0,
                    null,
                    in sockaddr,
                    0,
                    out MIB_IPFORWARD_ROW2 route,
                    out SOCKADDR_INET selectedSource),
                nameof(PInvoke.GetBestRoute2));

            // The family comes from the managed destination address and is used both for the
            // prefix and for the metric lookup on the chosen interface.
            var family = AddressFamilyExtensions.FromIPAddress(destination);
            var interfaceMetric = ReadInterfaceMetric(route.InterfaceLuid.Value, route.InterfaceIndex, family);
            return new NativeBestRoute(
                route.InterfaceLuid.Value,
                route.InterfaceIndex,
                ReadAddress(route.NextHop),
                new NetworkPrefix(family, ReadAddress(route.DestinationPrefix.Prefix).ToString(), route.DestinationPrefix.PrefixLength),
                new RouteMetric(route.Metric, interfaceMetric),
                ReadAddress(selectedSource));
        }
    }

    /// <summary>
    /// Fills only the key fields (family, LUID, index) and lets `GetIpInterfaceEntry` complete the
    /// row; any nonzero result gives null instead of an exception.
    /// </summary>
    private static unsafe uint? ReadInterfaceMetric(ulong luid, uint index, AddressFamily family)
    {
        var interfaceRow = new MIB_IPINTERFACE_ROW
        {
            Family = ToNativeFamily(family),
            InterfaceLuid = new NET_LUID_LH { Value = luid },
            InterfaceIndex = index
        };
        return PInvoke.GetIpInterfaceEntry(&interfaceRow) == 0 ? interfaceRow.Metric : null;
    }

    private static IPAddress ReadAddress(SOCKADDR_INET address)
    {
        // IPv4 bytes are copied in field order `s_b1` to `s_b4`, which is network order, so an
        // address stored as 192,0,2,1 becomes 192.0.2.1. IPv6 keeps the scope id, so link-local
        // addresses stay tied to their interface.
        return address.si_family switch
        {
            ADDRESS_FAMILY.AF_INET => new IPAddress([
                address.Ipv4.sin_addr.S_un.S_un_b.s_b1,
                address.Ipv4.sin_addr.S_un.S_un_b.s_b2,
                address.Ipv4.sin_addr.S_un.S_un_b.s_b3,
                address.Ipv4.sin_addr.S_un.S_un_b.s_b4
            ]),
            ADDRESS_FAMILY.AF_INET6 => new IPAddress(address.Ipv6.sin6_addr.u.Byte.AsReadOnlySpan(), address.Ipv6.sin6_scope_id),
            _ => throw new InvalidOperationException($"Unsupported native address family: {address.si_family}.")
        };
    }

    private static ADDRESS_FAMILY ToNativeFamily(AddressFamily family) => family switch
    {
        AddressFamily.IPv4 => ADDRESS_FAMILY.AF_INET,
        AddressFamily.IPv6 => ADDRESS_FAMILY.AF_INET6,
        _ => throw new ArgumentOutOfRangeException(nameof(family))
    };

    private static void ThrowIfError(WIN32_ERROR error, string operation)
    {
        if (error != WIN32_ERROR.ERROR_SUCCESS)
        {
            // The checked cast throws `OverflowException` for codes above `int.MaxValue`, while
            // the message prints the code as unsigned.
            throw new Win32Exception(checked((int)error), $"{operation} failed with Win32 error {(uint)error}.");
        }
    }
}
