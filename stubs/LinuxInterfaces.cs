// Stand-in, not Windows: helper for the IP Helper and WinRT stand-ins in this folder. Windows
// itself keeps the interface list with a GUID and a LUID per interface; on this Linux machine the
// stand-ins read /sys/class/net instead and derive both values here, so that every stand-in reports
// the same identity for the same interface.
using System.Security.Cryptography;
using System.Text;

namespace MultiWan.Stubs;

/// <summary>One Linux network interface as read from /sys/class/net.</summary>
internal sealed record LinuxInterface(
    string Name,
    uint Index,
    int ArpType,
    uint Flags,
    string OperState,
    bool Carrier,
    uint Mtu,
    ulong SpeedBitsPerSecond,
    ulong RxBytes,
    ulong TxBytes,
    ulong RxPackets,
    ulong TxPackets,
    ulong RxMulticast,
    ulong RxErrors,
    ulong TxErrors,
    ulong RxDropped,
    ulong TxDropped,
    bool Wireless)
{
    private const uint IffUp = 0x1;

    /// <summary>Gets a value indicating whether the interface is administratively up (IFF_UP).</summary>
    public bool AdminUp => (Flags & IffUp) != 0;

    /// <summary>Up and running: IFF_UP set and the kernel's operstate "up" (or "unknown", as loopback reports).</summary>
    public bool Operational => AdminUp && OperState is "up" or "unknown";

    /// <summary>Ethernet-type links other than loopback count as hardware interfaces.</summary>
    public bool HardwareInterface => ArpType == LinuxInterfaces.ArphrdEther;

    /// <summary>The IANA ifType Windows reports for this kind of link.</summary>
    public uint IanaType => ArpType switch
    {
        LinuxInterfaces.ArphrdEther => Wireless ? 71u : 6u, // IEEE 802.11 / ethernetCsmacd
        772 => 24u,                                         // ARPHRD_LOOPBACK: softwareLoopback
        512 => 23u,                                         // ARPHRD_PPP: ppp
        768 or 769 or 776 or 778 or 823 or 65534 => 131u,   // IPIP, IP6IP6, SIT, GRE, IP6GRE, NONE (tun, WireGuard): tunnel
        _ => 1u,                                            // other
    };

    public Guid Guid => LinuxInterfaces.GuidFor(Name);

    public ulong Luid => LinuxInterfaces.LuidFor(IanaType, Index);
}

internal static class LinuxInterfaces
{
    internal const int ArphrdEther = 1;
    private const string SysClassNet = "/sys/class/net";

    /// <summary>The interfaces of this network namespace, ordered by index.</summary>
    internal static IReadOnlyList<LinuxInterface> Read()
    {
        var result = new List<LinuxInterface>();
        foreach (string directory in Directory.GetDirectories(SysClassNet))
        {
            string name = Path.GetFileName(directory);
            string Text(string file) => ReadText(Path.Combine(directory, file));
            ulong Number(string file) => ulong.TryParse(Text(file), out ulong value) ? value : 0;

            // speed is in Mbit/s; it is -1 or unreadable when the link is down or has no speed.
            ulong speed = long.TryParse(Text("speed"), out long mbps) && mbps > 0 ? (ulong)mbps * 1_000_000 : 0;
            result.Add(new LinuxInterface(
                name,
                (uint)Number("ifindex"),
                int.TryParse(Text("type"), out int type) ? type : 0,
                Convert.ToUInt32(Text("flags") is { Length: > 2 } flags ? flags[2..] : "0", 16),
                Text("operstate"),
                Text("carrier") == "1",
                (uint)Number("mtu"),
                speed,
                Number("statistics/rx_bytes"),
                Number("statistics/tx_bytes"),
                Number("statistics/rx_packets"),
                Number("statistics/tx_packets"),
                Number("statistics/multicast"),
                Number("statistics/rx_errors"),
                Number("statistics/tx_errors"),
                Number("statistics/rx_dropped"),
                Number("statistics/tx_dropped"),
                Directory.Exists(Path.Combine(directory, "wireless"))));
        }

        result.Sort((left, right) => left.Index.CompareTo(right.Index));
        return result;
    }

    /// <summary>A GUID that depends only on the interface name, so it is the same after a restart.</summary>
    internal static Guid GuidFor(string name) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes("multiwan-stub-interface:" + name)).AsSpan(0, 16));

    /// <summary>A LUID laid out as Windows does: NetLuidIndex in bits 24-47, IfType in bits 48-63.</summary>
    internal static ulong LuidFor(uint ianaType, uint index) =>
        ((ulong)(ianaType & 0xFFFF) << 48) | ((ulong)(index & 0xFFFFFF) << 24);

    private static string ReadText(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (IOException)
        {
            // Some attributes (speed, carrier) fail to read while a link is down.
            return string.Empty;
        }
        catch (UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
