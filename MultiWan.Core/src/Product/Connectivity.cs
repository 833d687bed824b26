/*
 * Immutable records that carry observed connections, an availability-flagged snapshot of them,
 * per-link IPv4 and IPv6 connection counts, and a report joining a summary, findings and links.
 */
namespace MultiWan.Core.Product;

public sealed record ConnectionObservation(string LocalAddress, string RemoteAddress);

public sealed record ConnectionSnapshot(bool Available, IReadOnlyList<ConnectionObservation> Connections);

/// <summary>
/// Both counts are nullable, so a link may have no value for either address family.
/// </summary>
public sealed record LinkConnectivity(
    string InterfaceIdentity,
    string Ipv6Readiness,
    int? Ipv4Connections,
    int? Ipv6Connections);

public sealed record ConnectivityReport(
    string Summary,
    IReadOnlyList<NetworkSafetyFinding> Findings,
    IReadOnlyList<LinkConnectivity> Links);
