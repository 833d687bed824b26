/*
 * Builds a RoutePlanningResult from a snapshot and a candidate list; the options argument may be
 * omitted, which passes null.
 */
using MultiWan.Core.Product;

namespace MultiWan.Core.Routing;

public interface IRoutePlanner
{
    RoutePlanningResult Plan(
        NetworkSnapshot snapshot,
        IReadOnlyList<RoutePlanningCandidate> candidates,
        RoutePlanningOptions? options = null);
}
