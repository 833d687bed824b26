// Stand-in, not Windows: these Windows.Win32.PInvoke members stand in for Windows itself (the IP
// Helper API in iphlpapi.dll). On this Linux machine they read the interfaces of the current
// network namespace from /sys/class/net: index, name (reported as the alias), link type, up/running
// state, MTU, speed and the byte/packet/error/drop counters. GUID and LUID are derived per interface
// by MultiWan.Stubs.LinuxInterfaces. Linux has no interface metric: GetIpInterfaceEntry reports 0
// for a family that is enabled on the interface, and ERROR_NOT_FOUND for one that is not.
using System.Runtime.InteropServices;
using MultiWan.Stubs;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;
using Windows.Win32.NetworkManagement.Ndis;
using Windows.Win32.Networking.WinSock;

namespace Windows.Win32;

internal static unsafe partial class PInvoke
{
    /// <summary>Returns the interface table; the caller frees it with FreeMibTable.</summary>
    internal static WIN32_ERROR GetIfTable2(out MIB_IF_TABLE2* Table)
    {
        IReadOnlyList<LinuxInterface> interfaces = LinuxInterfaces.Read();
        Table = AllocateTable<MIB_IF_TABLE2, MIB_IF_ROW2>(interfaces.Count);
        Table->NumEntries = (uint)interfaces.Count;
        Span<MIB_IF_ROW2> rows = Table->Table.AsSpan(interfaces.Count);
        for (int i = 0; i < interfaces.Count; i++)
        {
            FillRow(ref rows[i], interfaces[i]);
        }

        return WIN32_ERROR.NO_ERROR;
    }

    /// <summary>Frees a table returned by GetIfTable2 or GetIpForwardTable2.</summary>
    internal static void FreeMibTable(void* Memory) => NativeMemory.Free(Memory);

    /// <summary>
    /// Fills the row for the interface named by Row->InterfaceLuid (or Row->InterfaceIndex when the
    /// LUID is zero) and Row->Family.
    /// </summary>
    internal static WIN32_ERROR GetIpInterfaceEntry(MIB_IPINTERFACE_ROW* Row)
    {
        if (Row is null || Row->Family is not (ADDRESS_FAMILY.AF_INET or ADDRESS_FAMILY.AF_INET6))
        {
            return WIN32_ERROR.ERROR_INVALID_PARAMETER;
        }

        LinuxInterface? found = FindInterface(LinuxInterfaces.Read(), Row->InterfaceLuid.Value, Row->InterfaceIndex);
        if (found is null || !FamilyEnabled(found.Name, Row->Family))
        {
            return WIN32_ERROR.ERROR_NOT_FOUND;
        }

        Row->InterfaceLuid.Value = found.Luid;
        Row->InterfaceIndex = found.Index;
        Row->UseAutomaticMetric = true;
        Row->Metric = 0;
        Row->NlMtu = found.Mtu;
        Row->Connected = found.Operational;
        return WIN32_ERROR.NO_ERROR;
    }

    /// <summary>By LUID when it is nonzero, else by index, as the IP Helper functions do.</summary>
    private static LinuxInterface? FindInterface(IReadOnlyList<LinuxInterface> interfaces, ulong luid, uint index) =>
        interfaces.FirstOrDefault(candidate => luid != 0 ? candidate.Luid == luid : candidate.Index == index);

    /// <summary>Allocates a zeroed table with room for count rows; FreeMibTable releases it.</summary>
    private static TTable* AllocateTable<TTable, TRow>(int count)
        where TTable : unmanaged
        where TRow : unmanaged
    {
        // sizeof(TTable) already holds one row.
        nuint size = (nuint)sizeof(TTable) + (nuint)Math.Max(0, count - 1) * (nuint)sizeof(TRow);
        return (TTable*)NativeMemory.AllocZeroed(size);
    }

    private static void FillRow(ref MIB_IF_ROW2 row, LinuxInterface source)
    {
        row.InterfaceLuid.Value = source.Luid;
        row.InterfaceIndex = source.Index;
        row.InterfaceGuid = source.Guid;
        source.Name.AsSpan(0, Math.Min(source.Name.Length, 256)).CopyTo(row.Alias);
        string description = $"Linux network interface {source.Name}";
        description.AsSpan(0, Math.Min(description.Length, 256)).CopyTo(row.Description);
        row.Mtu = source.Mtu;
        row.Type = source.IanaType;
        row.TunnelType = source.IanaType == 131 ? TUNNEL_TYPE.TUNNEL_TYPE_OTHER : TUNNEL_TYPE.TUNNEL_TYPE_NONE;
        row.MediaType = source.IanaType switch
        {
            24 => NDIS_MEDIUM.NdisMediumLoopback,
            131 => NDIS_MEDIUM.NdisMediumIP,
            _ => NDIS_MEDIUM.NdisMedium802_3,
        };
        row.PhysicalMediumType = source.IanaType switch
        {
            6 => NDIS_PHYSICAL_MEDIUM.NdisPhysicalMedium802_3,
            71 => NDIS_PHYSICAL_MEDIUM.NdisPhysicalMediumNative802_11,
            _ => NDIS_PHYSICAL_MEDIUM.NdisPhysicalMediumUnspecified,
        };
        row.AccessType = source.IanaType == 24 ? NET_IF_ACCESS_TYPE.NET_IF_ACCESS_LOOPBACK : NET_IF_ACCESS_TYPE.NET_IF_ACCESS_BROADCAST;
        row.DirectionType = NET_IF_DIRECTION_TYPE.NET_IF_DIRECTION_SENDRECEIVE;
        row.InterfaceAndOperStatusFlags.HardwareInterface = source.HardwareInterface;
        row.InterfaceAndOperStatusFlags.ConnectorPresent = source.HardwareInterface;
        row.InterfaceAndOperStatusFlags.NotMediaConnected = !source.Operational;
        row.OperStatus = source.Operational
            ? IF_OPER_STATUS.IfOperStatusUp
            : source.OperState == "lowerlayerdown" ? IF_OPER_STATUS.IfOperStatusLowerLayerDown : IF_OPER_STATUS.IfOperStatusDown;
        row.AdminStatus = source.AdminUp ? NET_IF_ADMIN_STATUS.NET_IF_ADMIN_STATUS_UP : NET_IF_ADMIN_STATUS.NET_IF_ADMIN_STATUS_DOWN;
        row.MediaConnectState = source.Operational
            ? NET_IF_MEDIA_CONNECT_STATE.MediaConnectStateConnected
            : NET_IF_MEDIA_CONNECT_STATE.MediaConnectStateDisconnected;
        row.ConnectionType = NET_IF_CONNECTION_TYPE.NET_IF_CONNECTION_DEDICATED;
        row.TransmitLinkSpeed = source.SpeedBitsPerSecond;
        row.ReceiveLinkSpeed = source.SpeedBitsPerSecond;
        row.InOctets = source.RxBytes;
        row.InUcastPkts = source.RxPackets - Math.Min(source.RxPackets, source.RxMulticast);
        row.InNUcastPkts = Math.Min(source.RxPackets, source.RxMulticast);
        row.InErrors = source.RxErrors;
        row.InDiscards = source.RxDropped;
        row.OutOctets = source.TxBytes;
        row.OutUcastPkts = source.TxPackets;
        row.OutErrors = source.TxErrors;
        row.OutDiscards = source.TxDropped;
    }

    private static bool FamilyEnabled(string name, ADDRESS_FAMILY family) => family == ADDRESS_FAMILY.AF_INET
        ? Directory.Exists($"/proc/sys/net/ipv4/conf/{name}")
        : File.Exists($"/proc/sys/net/ipv6/conf/{name}/disable_ipv6")
            && File.ReadAllText($"/proc/sys/net/ipv6/conf/{name}/disable_ipv6").Trim() == "0";
}
