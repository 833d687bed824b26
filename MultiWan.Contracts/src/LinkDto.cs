/*
 * Holds one network link's identity, addresses, health, traffic counters and reachability
 * measurements as an immutable record.
 */
namespace MultiWan.Contracts;

/// <summary>
/// Record equality compares the list members by reference, not by their contents; the trailing
/// parameters have defaults, so callers can leave out the IPv6, DNS, cost and reachability data.
/// </summary>
public sealed record LinkDto(
    string InterfaceIdentity,
    uint InterfaceIndex,
    string FriendlyName,
    string Health,
    bool Operational,
    bool HasIpv4,
    bool HasGateway,
    bool IdentityStable,
    IReadOnlyList<string> Ipv4Addresses,
    IReadOnlyList<string> Gateways,
    ulong? RecentBytesReceived,
    ulong? RecentBytesSent,
    string Reason,
    IReadOnlyList<string>? Ipv6Addresses = null,
    IReadOnlyList<string>? Ipv6Gateways = null,
    IReadOnlyList<string>? DnsServers = null,
    string DnsSuffix = "",
    string NetworkCost = "Unknown",
    bool IsRoaming = false,
    string Reachability = "NotChecked",
    double? SmoothedLatencyMilliseconds = null,
    double? PacketLossPercent = null,
    DateTimeOffset? LastSuccessfulReachabilityUtc = null,
    bool Selected = false);
