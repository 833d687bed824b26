/*
 * Immutable best-route result carrying interface LUID and index, destination prefix, metric, and
 * an optional next hop and source address.
 */
using System.Net;
using MultiWan.Core;

namespace MultiWan.Windows.Native;

internal sealed record NativeBestRoute(
    ulong InterfaceLuid,
    uint InterfaceIndex,
    IPAddress? NextHop,
    NetworkPrefix Prefix,
    RouteMetric Metric,
    IPAddress? BestSourceAddress);
