/*
 * Immutable record of the route chosen for one destination; the interface name, next hop and
 * source address may be null.
 */
namespace MultiWan.Core;

public sealed record BestRouteResult(
    string Destination,
    AddressFamily Family,
    string? SelectedInterfaceFriendlyName,
    ulong InterfaceLuid,
    uint InterfaceIndex,
    string? NextHop,
    NetworkPrefix RoutePrefix,
    RouteMetric Metric,
    string? SourceAddress);
