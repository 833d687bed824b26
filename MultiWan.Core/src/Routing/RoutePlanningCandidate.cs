/*
 * Pairs a network link with a planning weight that defaults to one.
 */
namespace MultiWan.Core.Routing;

public sealed record RoutePlanningCandidate(NetworkLink Link, int Weight = 1);
