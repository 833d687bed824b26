/*
 * Checks a route plan against a snapshot, giving a RoutingPreflightResult.
 */
using MultiWan.Core.Product;

namespace MultiWan.Core.Routing;

public interface IRoutingSafetyAnalyzer
{
    RoutingPreflightResult Analyze(NetworkSnapshot snapshot, RoutePlan plan);
}
