/*
 * Builds a read-only picture of the machine's network interfaces and routes by merging three
 * sources: native interface rows, managed NetworkInterface properties keyed by interface index,
 * and WinRT connection costs keyed by adapter GUID. Capture reads the native interfaces first and
 * turns each row into a link carrying addresses, gateways, DNS servers, capability flags, cost and
 * a classification. It then feeds each link's per-family metric into the IPv4 and IPv6 route
 * reads. Links are sorted by interface index, and routes by prefix length and then address text,
 * so repeated captures list items in the same order. Failed managed or WinRT lookups leave empty
 * or default values, and the native rows still decide which links exist.
 */
using MultiWan.Core;
using MultiWan.Core.Abstractions;
using MultiWan.Windows.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using AddressFamily = MultiWan.Core.AddressFamily;
using System.Runtime.Versioning;
using GlobalNetworkInformation = Windows.Networking.Connectivity.NetworkInformation;
using ConnectionProfile = Windows.Networking.Connectivity.ConnectionProfile;
using ConnectionCost = Windows.Networking.Connectivity.ConnectionCost;
using NetworkCostType = Windows.Networking.Connectivity.NetworkCostType;
using ManagedNetworkCostType = MultiWan.Core.NetworkCostType;

namespace MultiWan.Windows;

/// <summary>Read-only Windows inventory provider with zero route or adapter mutation.</summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsNetworkSnapshotProvider : INetworkSnapshotProvider
{
    public NetworkSnapshot Capture()
    {
        IReadOnlyList<NativeInterfaceInfo> nativeInterfaces = NativeNetworkReader.ReadInterfaces();
        Dictionary<uint, NetworkInterface> managedInterfaces = GetManagedInterfaces();
        // An adapter GUID with no profile gets the default tuple: the enum's default value with
        // Roaming false.
        IReadOnlyDictionary<Guid, (ManagedNetworkCostType Cost, bool Roaming)> costs = GetNetworkCosts();
        NetworkLink[] links = nativeInterfaces
            .Select(native => CreateLink(
                native,
                managedInterfaces.GetValueOrDefault(native.InterfaceIndex),
                costs.GetValueOrDefault(native.InterfaceGuid)))
            .OrderBy(link => link.InterfaceIndex)
            .ToArray();

        // Each native row needs a distinct interface index, because ToDictionary throws
        // ArgumentException on a duplicate key.
        Dictionary<uint, uint?> ipv4Metrics = links.ToDictionary(link => link.InterfaceIndex, link => link.Ipv4Metric);
        Dictionary<uint, uint?> ipv6Metrics = links.ToDictionary(link => link.InterfaceIndex, link => link.Ipv6Metric);
        IReadOnlyList<NetworkRoute> ipv4Routes = NativeNetworkReader.ReadRoutes(AddressFamily.IPv4, ipv4Metrics);
        IReadOnlyList<NetworkRoute> ipv6Routes = NativeNetworkReader.ReadRoutes(AddressFamily.IPv6, ipv6Metrics);

        NetworkRoute[] orderedIpv4Routes = ipv4Routes
            .OrderBy(route => route.DestinationPrefix.PrefixLength)
            .ThenBy(route => route.DestinationPrefix.Address, StringComparer.Ordinal)
            .ToArray();

        NetworkRoute[] orderedIpv6Routes = ipv6Routes
            .OrderBy(route => route.DestinationPrefix.PrefixLength)
            .ThenBy(route => route.DestinationPrefix.Address, StringComparer.Ordinal)
            .ToArray();

        return NetworkSnapshot.Create(links, orderedIpv4Routes, orderedIpv6Routes);
    }

    private static NetworkLink CreateLink(
        NativeInterfaceInfo native,
        NetworkInterface? managed,
        (ManagedNetworkCostType Cost, bool Roaming) cost)
    {
        // Null when no managed interface matched the index or GetIPProperties failed; the three
        // lists below then become empty arrays.
        IPInterfaceProperties? properties = TryGetProperties(managed);

        // Only IPv4 and IPv6 addresses are kept. They are ordered by the Family enum value and
        // then by ordinal text.
        NetworkAddress[] addresses = properties?.UnicastAddresses
            .Where(address => IsSupported(address.Address))
            .Select(address => NetworkAddress.Parse(address.Address.ToString(), address.PrefixLength))
            .OrderBy(address => address.Family)
            .ThenBy(address => address.Address, StringComparer.Ordinal)
            .ToArray() ?? Array.Empty<NetworkAddress>();

        // Duplicate gateways reported by the adapter are collapsed using NetworkGateway's own
        // equality before sorting.
        NetworkGateway[] gateways = properties?.GatewayAddresses
            .Select(gateway => gateway.Address)
            .Where(IsSupported)
            .Select(NetworkGateway.FromIPAddress)
            .Distinct()
            .OrderBy(gateway => gateway.Family)
            .ThenBy(gateway => gateway.Address, StringComparer.Ordinal)
            .ToArray() ?? Array.Empty<NetworkGateway>();

        // Case-insensitive de-duplication makes IPv6 text that differs only in hex letter case
        // count as one server.
        string[] dnsServers = properties?.DnsAddresses
            .Where(IsSupported)
            .Select(address => address.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(address => address, StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<string>();

        // Flags are derived from the already filtered lists. For example, a link holding only an
        // IPv6 address and no gateway gets IPv6 but not IPv6Gateway.
        LinkCapability capabilities = LinkCapability.None;
        if (addresses.Any(address => address.Family == AddressFamily.IPv4))
            capabilities |= LinkCapability.IPv4;
        if (addresses.Any(address => address.Family == AddressFamily.IPv6))
            capabilities |= LinkCapability.IPv6;
        if (gateways.Any(gateway => gateway.Family == AddressFamily.IPv4))
            capabilities |= LinkCapability.IPv4Gateway;
        if (gateways.Any(gateway => gateway.Family == AddressFamily.IPv6))
            capabilities |= LinkCapability.IPv6Gateway;
        if (dnsServers.Length > 0)
            capabilities |= LinkCapability.Dns;
        // Every link gets exactly one of HardwareInterface or VirtualOrTunnel.
        if (native.HardwareInterface)
            capabilities |= LinkCapability.HardwareInterface;
        else
            capabilities |= LinkCapability.VirtualOrTunnel;
        // The status must match the exact native enum name. Any other text, including a different
        // case, leaves Operational unset.
        if (string.Equals(native.OperationalStatus, "IfOperStatusUp", StringComparison.Ordinal))
            capabilities |= LinkCapability.Operational;

        // With no managed match, only the native type and tunnel values appear, for example
        // "IANA-{Type}; tunnel={TunnelType}". A match prefixes the managed interface type and
        // moves the native values into parentheses.
        string technology = managed is null
            ? $"IANA-{native.Type}; tunnel={native.TunnelType}"
            : $"{managed.NetworkInterfaceType} (IANA-{native.Type}; tunnel={native.TunnelType})";

        // Alias and description prefer the native text. They fall back to the managed name or
        // description, and then to an empty string. Classification starts as Unknown and is
        // replaced below.
        var link = new NetworkLink(
            native.InterfaceGuid,
            native.Luid,
            native.InterfaceIndex,
            string.IsNullOrWhiteSpace(native.Alias) ? managed?.Name ?? string.Empty : native.Alias,
            string.IsNullOrWhiteSpace(native.Description) ? managed?.Description ?? string.Empty : native.Description,
            technology,
            native.OperationalStatus,
            native.HardwareInterface,
            capabilities,
            addresses,
            gateways,
            dnsServers,
            native.Ipv4Metric,
            native.Ipv6Metric,
            native.Mtu,
            native.TransmitLinkSpeedBitsPerSecond,
            native.ReceiveLinkSpeedBitsPerSecond,
            native.TrafficCounters,
            InterfaceClassification.Unknown,
            properties?.DnsSuffix ?? string.Empty,
            cost.Cost,
            cost.Roaming);

        // Classify once the adapter metadata has been filled in.
        return link with { Classification = InterfaceClassifier.Classify(link) };
    }

    /// <summary>
    /// Maps interface indexes to managed interfaces. An interface is registered under both its IPv4
    /// and IPv6 index. When two interfaces share an index, TryAdd keeps the first one enumerated.
    /// </summary>
    private static Dictionary<uint, NetworkInterface> GetManagedInterfaces()
    {
        var result = new Dictionary<uint, NetworkInterface>();
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPInterfaceProperties? properties = TryGetProperties(networkInterface);
            TryAddIndex(properties, networkInterface, AddressFamily.IPv4, result);
            TryAddIndex(properties, networkInterface, AddressFamily.IPv6, result);
        }

        return result;
    }

    private static void TryAddIndex(
        IPInterfaceProperties? properties,
        NetworkInterface networkInterface,
        AddressFamily family,
        IDictionary<uint, NetworkInterface> result)
    {
        try
        {
            // An index of 0 stands for "no properties for this family". The positive check below
            // therefore keeps zero out of the map, and the checked cast cannot overflow.
            int index = family == AddressFamily.IPv4
                ? properties?.GetIPv4Properties()?.Index ?? 0
                : properties?.GetIPv6Properties()?.Index ?? 0;
            if (index > 0)
                result.TryAdd(checked((uint)index), networkInterface);
        }
        catch (NetworkInformationException)
        {
            // The native reader remains authoritative; if managed metadata is
            // unavailable for a family/interface, do not fabricate support.
        }
    }

    /// <summary>
    /// A null interface yields null, and so does one whose properties cannot be read.
    /// </summary>
    private static IPInterfaceProperties? TryGetProperties(NetworkInterface? networkInterface)
    {
        try
        {
            return networkInterface?.GetIPProperties();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Filters out every address family other than IPv4 and IPv6.
    /// </summary>
    private static bool IsSupported(IPAddress address) =>
        address.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork or System.Net.Sockets.AddressFamily.InterNetworkV6;

    /// <summary>
    /// Profiles without an adapter are skipped. When several profiles name one adapter, the last
    /// one read wins through the indexer. Entries added before an exception are kept, and
    /// exceptions of any other type propagate.
    /// </summary>
    private static Dictionary<Guid, (ManagedNetworkCostType Cost, bool Roaming)> GetNetworkCosts()
    {
        // WinRT look-ups are advisory. Failure never changes native identity.
        var result = new Dictionary<Guid, (ManagedNetworkCostType, bool)>();
        try
        {
            foreach (ConnectionProfile profile in GlobalNetworkInformation.GetConnectionProfiles())
            {
                Guid? id = profile.NetworkAdapter?.NetworkAdapterId;
                if (id is null) continue;
                ConnectionCost connectionCost = profile.GetConnectionCost();
                ManagedNetworkCostType cost = MapNetworkCost(connectionCost.NetworkCostType);
                result[id.Value] = (cost, connectionCost.Roaming);
            }
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            // If WinRT is unavailable, costs degrade to Unknown while the
            // native inventory is still returned.
        }

        return result;
    }

    /// <summary>
    /// Only Fixed, Variable and Unrestricted have their own mapping; every other value, including
    /// the WinRT Unknown, becomes Unknown.
    /// </summary>
    public static ManagedNetworkCostType MapNetworkCost(global::Windows.Networking.Connectivity.NetworkCostType cost) => cost switch
    {
        NetworkCostType.Fixed => ManagedNetworkCostType.FixedMetered,
        NetworkCostType.Variable => ManagedNetworkCostType.VariableMetered,
        NetworkCostType.Unrestricted => ManagedNetworkCostType.Unrestricted,
        _ => ManagedNetworkCostType.Unknown
    };
}
