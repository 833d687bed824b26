// Stand-in, not Windows: these Windows.Win32.PInvoke members stand in for Windows itself (the IP
// Helper route functions in iphlpapi.dll). The route table they act on is
//   - the kernel routes of the current network namespace, read from /proc/net/route and
//     /proc/net/ipv6_route (reject routes skipped; a route with a gateway reports
//     RouteProtocolNetMgmt, one without RouteProtocolLocal; origin NlroManual), plus
//   - the routes created through CreateIpForwardEntry2, kept in the JSON file named by the
//     environment variable MULTIWAN_STUB_ROUTES, so that, as on Windows, they outlive a restart of
//     the service. The file holds an array of routes, for example
//       [{"destination":"0.0.0.0","prefixLength":1,"nextHop":"10.201.1.1","interfaceLuid":1688849911627776,
//         "interfaceIndex":2,"metric":5,"protocol":"RouteProtocolNetMgmt","origin":"NlroManual"}]
//     and is created on the first CreateIpForwardEntry2. Without the variable, created routes live
//     in memory for the life of the process.
// The machine's real routing table is never changed. Errors are Windows' codes: ERROR_NOT_FOUND for
// a missing route or interface, ERROR_OBJECT_ALREADY_EXISTS for a route that is already there,
// ERROR_INVALID_PARAMETER for a malformed row, ERROR_ACCESS_DENIED when deleting a kernel route,
// ERROR_NETWORK_UNREACHABLE when GetBestRoute2 finds no route.
using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using MultiWan.Stubs;
using MultiWan.Windows.Native;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.Networking.WinSock;

namespace Windows.Win32;

internal static unsafe partial class PInvoke
{
    private const string RouteStateVariable = "MULTIWAN_STUB_ROUTES";

    /// <summary>Linux has no interface metric, so the effective metric of a route is its own.</summary>
    private const uint StandInInterfaceMetric = 0;

    private static readonly object RouteLock = new();
    private static readonly JsonSerializerOptions RouteJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static List<StubRoute> inMemoryRoutes = [];

    /// <summary>Returns the routes of one family, or of both for AF_UNSPEC; free with FreeMibTable.</summary>
    internal static WIN32_ERROR GetIpForwardTable2(ADDRESS_FAMILY Family, out MIB_IPFORWARD_TABLE2* Table)
    {
        Table = null;
        if (Family is not (ADDRESS_FAMILY.AF_UNSPEC or ADDRESS_FAMILY.AF_INET or ADDRESS_FAMILY.AF_INET6))
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        List<StubRoute> routes;
        lock (RouteLock)
        {
            routes = AllRoutes(LinuxInterfaces.Read())
                .Where(route => Family == ADDRESS_FAMILY.AF_UNSPEC || route.Family == Family)
                .ToList();
        }

        Table = AllocateTable<MIB_IPFORWARD_TABLE2, MIB_IPFORWARD_ROW2>(routes.Count);
        Table->NumEntries = (uint)routes.Count;
        Span<MIB_IPFORWARD_ROW2> rows = Table->Table.AsSpan(routes.Count);
        for (int i = 0; i < routes.Count; i++)
        {
            rows[i] = routes[i].ToRow();
        }

        return WIN32_ERROR.NO_ERROR;
    }

    /// <summary>
    /// Infinite lifetimes; Loopback, AutoconfigureAddress, Publish and Immortal TRUE; SitePrefixLength,
    /// Metric and Protocol illegal values; everything else zero.
    /// </summary>
    internal static void InitializeIpForwardEntry(MIB_IPFORWARD_ROW2* Row)
    {
        *Row = default;
        Row->ValidLifetime = uint.MaxValue;
        Row->PreferredLifetime = uint.MaxValue;
        Row->Loopback = true;
        Row->AutoconfigureAddress = true;
        Row->Publish = true;
        Row->Immortal = true;
        Row->SitePrefixLength = byte.MaxValue;
        Row->Metric = uint.MaxValue;
        Row->Protocol = (NL_ROUTE_PROTOCOL)(-1);
    }

    /// <summary>Adds a route to the stand-in's table (never to the machine's).</summary>
    internal static WIN32_ERROR CreateIpForwardEntry2(MIB_IPFORWARD_ROW2* Row)
    {
        if (Row is null || !TryReadRouteKey(Row, out IPAddress destination, out byte prefixLength, out IPAddress nextHop))
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        IReadOnlyList<LinuxInterface> interfaces = LinuxInterfaces.Read();
        LinuxInterface? linuxInterface = FindInterface(interfaces, Row->InterfaceLuid.Value, Row->InterfaceIndex);
        if (linuxInterface is null)
        {
            return WIN32_ERROR.ERROR_NOT_FOUND;
        }

        var route = new StubRoute(
            destination.ToString(),
            prefixLength,
            nextHop.ToString(),
            linuxInterface.Luid,
            linuxInterface.Index,
            Row->Metric,
            Enum.IsDefined(Row->Protocol) ? Row->Protocol : NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt,
            Row->Origin);
        lock (RouteLock)
        {
            if (AllRoutes(interfaces).Any(existing => existing.SameKey(route)))
            {
                return WIN32_ERROR.ERROR_OBJECT_ALREADY_EXISTS;
            }

            List<StubRoute> created = LoadCreatedRoutes();
            created.Add(route);
            SaveCreatedRoutes(created);
        }

        RaiseRouteChange(route.ToRow(), MIB_NOTIFICATION_TYPE.MibAddInstance);
        return WIN32_ERROR.NO_ERROR;
    }

    /// <summary>Fills the row of the route with the row's interface, destination prefix and next hop.</summary>
    internal static WIN32_ERROR GetIpForwardEntry2(MIB_IPFORWARD_ROW2* Row)
    {
        if (Row is null || !TryReadRouteKey(Row, out _, out _, out _))
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        lock (RouteLock)
        {
            StubRoute? found = AllRoutes(LinuxInterfaces.Read()).FirstOrDefault(route => route.Matches(Row));
            if (found is null)
            {
                return WIN32_ERROR.ERROR_NOT_FOUND;
            }

            *Row = found.ToRow();
            return WIN32_ERROR.NO_ERROR;
        }
    }

    /// <summary>Removes a route created through CreateIpForwardEntry2; kernel routes are refused.</summary>
    internal static WIN32_ERROR DeleteIpForwardEntry2(MIB_IPFORWARD_ROW2* Row)
    {
        if (Row is null || !TryReadRouteKey(Row, out _, out _, out _))
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        StubRoute? removed;
        lock (RouteLock)
        {
            List<StubRoute> created = LoadCreatedRoutes();
            removed = created.FirstOrDefault(route => route.Matches(Row));
            if (removed is null)
            {
                return ReadKernelRoutes(LinuxInterfaces.Read()).Any(route => route.Matches(Row))
                    ? WIN32_ERROR.ERROR_ACCESS_DENIED
                    : WIN32_ERROR.ERROR_NOT_FOUND;
            }

            created.Remove(removed);
            SaveCreatedRoutes(created);
        }

        RaiseRouteChange(removed.ToRow(), MIB_NOTIFICATION_TYPE.MibDeleteInstance);
        return WIN32_ERROR.NO_ERROR;
    }

    /// <summary>
    /// Longest-prefix match over the stand-in's table, among routes whose interface is up; ties go
    /// to the lowest route metric plus interface metric. The source address is the interface's
    /// first address of the family (non-link-local first), or the unspecified address.
    /// </summary>
    internal static WIN32_ERROR GetBestRoute2(
        Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH* InterfaceLuid,
        uint InterfaceIndex,
        SOCKADDR_INET* SourceAddress,
        in SOCKADDR_INET DestinationAddress,
        uint AddressSortOptions,
        out MIB_IPFORWARD_ROW2 BestRoute,
        out SOCKADDR_INET BestSourceAddress)
    {
        BestRoute = default;
        BestSourceAddress = default;
        IPAddress? destination = ReadSockaddr(DestinationAddress);
        if (destination is null)
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        IReadOnlyList<LinuxInterface> interfaces = LinuxInterfaces.Read();
        ulong luid = InterfaceLuid is null ? 0 : InterfaceLuid->Value;
        LinuxInterface? required = luid != 0 || InterfaceIndex != 0 ? FindInterface(interfaces, luid, InterfaceIndex) : null;
        if ((luid != 0 || InterfaceIndex != 0) && required is null)
        {
            return WIN32_ERROR.ERROR_NOT_FOUND;
        }

        ADDRESS_FAMILY family = DestinationAddress.si_family;
        StubRoute? best;
        lock (RouteLock)
        {
            best = AllRoutes(interfaces)
                .Where(route => route.Family == family && route.Contains(destination))
                .Where(route => required is null ? interfaces.Any(candidate => candidate.Luid == route.InterfaceLuid && candidate.Operational) : route.InterfaceLuid == required.Luid)
                .OrderByDescending(route => route.PrefixLength)
                .ThenBy(route => (ulong)route.Metric + StandInInterfaceMetric)
                .FirstOrDefault();
        }

        if (best is null)
        {
            return WIN32_ERROR.ERROR_NETWORK_UNREACHABLE;
        }

        BestRoute = best.ToRow();
        string name = interfaces.First(candidate => candidate.Luid == best.InterfaceLuid).Name;
        BestSourceAddress = NativeNetworkReader.CreateSockaddr(SourceAddressOf(name, destination.AddressFamily));
        return WIN32_ERROR.NO_ERROR;
    }

    private static List<StubRoute> AllRoutes(IReadOnlyList<LinuxInterface> interfaces) =>
        [.. ReadKernelRoutes(interfaces), .. LoadCreatedRoutes()];

    private static List<StubRoute> LoadCreatedRoutes()
    {
        string? path = Environment.GetEnvironmentVariable(RouteStateVariable);
        if (string.IsNullOrEmpty(path))
        {
            return [.. inMemoryRoutes];
        }

        return File.Exists(path)
            ? JsonSerializer.Deserialize<List<StubRoute>>(File.ReadAllText(path), RouteJson) ?? []
            : [];
    }

    private static void SaveCreatedRoutes(List<StubRoute> routes)
    {
        string? path = Environment.GetEnvironmentVariable(RouteStateVariable);
        if (string.IsNullOrEmpty(path))
        {
            inMemoryRoutes = routes;
            return;
        }

        File.WriteAllText(path, JsonSerializer.Serialize(routes, RouteJson));
    }

    private static List<StubRoute> ReadKernelRoutes(IReadOnlyList<LinuxInterface> interfaces)
    {
        const uint RtfReject = 0x0200;
        var routes = new List<StubRoute>();
        Dictionary<string, LinuxInterface> byName = interfaces.ToDictionary(candidate => candidate.Name);

        // Iface Destination Gateway Flags RefCnt Use Metric Mask ...; addresses are the kernel's
        // network-order values printed as host-order hex.
        foreach (string line in File.ReadLines("/proc/net/route").Skip(1))
        {
            string[] field = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (field.Length < 8 || (Convert.ToUInt32(field[3], 16) & RtfReject) != 0 || !byName.TryGetValue(field[0], out LinuxInterface? owner))
            {
                continue;
            }

            var destination = new IPAddress(BitConverter.GetBytes(Convert.ToUInt32(field[1], 16)));
            var gateway = new IPAddress(BitConverter.GetBytes(Convert.ToUInt32(field[2], 16)));
            byte prefixLength = (byte)BitOperations.PopCount(Convert.ToUInt32(field[7], 16));
            routes.Add(KernelRoute(destination, prefixLength, gateway, owner, uint.Parse(field[6])));
        }

        // dest plen src splen nexthop metric refcnt use flags iface, all hex.
        foreach (string line in File.ReadLines("/proc/net/ipv6_route"))
        {
            string[] field = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (field.Length < 10 || (Convert.ToUInt32(field[8], 16) & RtfReject) != 0 || !byName.TryGetValue(field[9], out LinuxInterface? owner))
            {
                continue;
            }

            var destination = new IPAddress(Convert.FromHexString(field[0]));
            var gateway = new IPAddress(Convert.FromHexString(field[4]));
            routes.Add(KernelRoute(destination, Convert.ToByte(field[1], 16), gateway, owner, Convert.ToUInt32(field[5], 16)));
        }

        return routes;
    }

    private static StubRoute KernelRoute(IPAddress destination, byte prefixLength, IPAddress gateway, LinuxInterface owner, uint metric) =>
        new(
            destination.ToString(),
            prefixLength,
            gateway.ToString(),
            owner.Luid,
            owner.Index,
            metric,
            IsUnspecified(gateway) ? NL_ROUTE_PROTOCOL.RouteProtocolLocal : NL_ROUTE_PROTOCOL.RouteProtocolNetMgmt,
            NL_ROUTE_ORIGIN.NlroManual);

    /// <summary>
    /// Reads the parts that identify a route. The destination comes back with its host bits
    /// cleared; an AF_UNSPEC next hop means on-link.
    /// </summary>
    private static bool TryReadRouteKey(MIB_IPFORWARD_ROW2* row, out IPAddress destination, out byte prefixLength, out IPAddress nextHop)
    {
        destination = IPAddress.None;
        nextHop = IPAddress.None;
        prefixLength = row->DestinationPrefix.PrefixLength;
        IPAddress? prefix = ReadSockaddr(row->DestinationPrefix.Prefix);
        if (prefix is null || prefixLength > (prefix.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128))
        {
            return false;
        }

        IPAddress? hop = row->NextHop.si_family == ADDRESS_FAMILY.AF_UNSPEC
            ? (prefix.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any)
            : ReadSockaddr(row->NextHop);
        if (hop is null || hop.AddressFamily != prefix.AddressFamily)
        {
            return false;
        }

        destination = StubRoute.Mask(prefix, prefixLength);
        nextHop = hop;
        return true;
    }

    private static IPAddress SourceAddressOf(string interfaceName, System.Net.Sockets.AddressFamily family)
    {
        IPAddress? source = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(candidate => candidate.Name == interfaceName)?
            .GetIPProperties().UnicastAddresses
            .Select(address => address.Address)
            .Where(address => address.AddressFamily == family)
            .OrderBy(address => address.IsIPv6LinkLocal)
            .FirstOrDefault();
        return source ?? (family == System.Net.Sockets.AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any);
    }

    private static bool IsUnspecified(IPAddress address) => address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    private static IPAddress? ReadSockaddr(in SOCKADDR_INET address) => address.si_family switch
    {
        ADDRESS_FAMILY.AF_INET => new IPAddress(BitConverter.GetBytes(address.Ipv4.sin_addr.S_un.S_addr)),
        ADDRESS_FAMILY.AF_INET6 => new IPAddress(address.Ipv6.sin6_addr.u.Byte.AsReadOnlySpan(), address.Ipv6.sin6_scope_id),
        _ => null,
    };

    /// <summary>One route of the stand-in's table; also the JSON form of a created route.</summary>
    private sealed record StubRoute(
        string Destination,
        byte PrefixLength,
        string NextHop,
        ulong InterfaceLuid,
        uint InterfaceIndex,
        uint Metric,
        NL_ROUTE_PROTOCOL Protocol,
        NL_ROUTE_ORIGIN Origin)
    {
        [JsonIgnore]
        public ADDRESS_FAMILY Family => IPAddress.Parse(Destination).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? ADDRESS_FAMILY.AF_INET
            : ADDRESS_FAMILY.AF_INET6;

        internal static IPAddress Mask(IPAddress address, int prefixLength)
        {
            byte[] bytes = address.GetAddressBytes();
            for (int bit = prefixLength; bit < bytes.Length * 8; bit++)
            {
                bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
            }

            return new IPAddress(bytes);
        }

        public bool Contains(IPAddress address) =>
            Mask(new IPAddress(address.GetAddressBytes()), PrefixLength).Equals(IPAddress.Parse(Destination));

        /// <summary>Same destination prefix, next hop and interface.</summary>
        public bool SameKey(StubRoute other) =>
            Destination == other.Destination && PrefixLength == other.PrefixLength && NextHop == other.NextHop && InterfaceLuid == other.InterfaceLuid;

        /// <summary>Matches the row's destination prefix, next hop and interface (LUID, or index when the LUID is zero).</summary>
        public bool Matches(MIB_IPFORWARD_ROW2* row) =>
            TryReadRouteKey(row, out IPAddress destination, out byte prefixLength, out IPAddress nextHop)
            && Destination == destination.ToString()
            && PrefixLength == prefixLength
            && NextHop == nextHop.ToString()
            && (row->InterfaceLuid.Value != 0 ? InterfaceLuid == row->InterfaceLuid.Value : InterfaceIndex == row->InterfaceIndex);

        public MIB_IPFORWARD_ROW2 ToRow()
        {
            MIB_IPFORWARD_ROW2 row = default;
            row.InterfaceLuid.Value = InterfaceLuid;
            row.InterfaceIndex = InterfaceIndex;
            row.DestinationPrefix.Prefix = NativeNetworkReader.CreateSockaddr(IPAddress.Parse(Destination));
            row.DestinationPrefix.PrefixLength = PrefixLength;
            row.NextHop = NativeNetworkReader.CreateSockaddr(IPAddress.Parse(NextHop));
            row.ValidLifetime = uint.MaxValue;
            row.PreferredLifetime = uint.MaxValue;
            row.Metric = Metric;
            row.Protocol = Protocol;
            row.Origin = Origin;
            return row;
        }
    }
}
