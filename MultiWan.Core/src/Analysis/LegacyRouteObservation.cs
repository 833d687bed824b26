/*
 * Immutable record of one observed route, with its prefix, next hop, owning interface and metrics.
 */
namespace MultiWan.Core.Analysis;

public sealed record LegacyRouteObservation(
    string Prefix,
    string NextHop,
    ulong InterfaceLuid,
    uint InterfaceIndex,
    string InterfaceName,
    uint RouteMetric,
    uint? InterfaceMetric,
    ulong? EffectiveMetric);
