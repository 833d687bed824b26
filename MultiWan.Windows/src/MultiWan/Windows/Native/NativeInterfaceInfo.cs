/*
 * An immutable snapshot of one network interface as `NativeNetworkReader` builds it. A link speed
 * of zero is stored as null, and a metric is null when its per-family lookup fails.
 */
using MultiWan.Core;

namespace MultiWan.Windows.Native;

internal sealed record NativeInterfaceInfo(
    Guid InterfaceGuid,
    ulong Luid,
    uint InterfaceIndex,
    string Alias,
    string Description,
    uint Type,
    string TunnelType,
    string OperationalStatus,
    bool HardwareInterface,
    uint Mtu,
    ulong? TransmitLinkSpeedBitsPerSecond,
    ulong? ReceiveLinkSpeedBitsPerSecond,
    uint? Ipv4Metric,
    uint? Ipv6Metric,
    InterfaceTrafficCounters TrafficCounters);
