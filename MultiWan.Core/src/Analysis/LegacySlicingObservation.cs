/*
 * Holds the findings of LegacyRoutePlanAnalyzer; each of the two flags is true whenever its
 * matching route list is non-empty.
 */
namespace MultiWan.Core.Analysis;

public sealed record LegacySlicingObservation(
    IReadOnlyList<LegacyRouteObservation> ThreeBitRoutes,
    IReadOnlyList<LegacyRouteObservation> OneBitRoutes,
    IReadOnlyList<string> MissingExpectedThreeBitPrefixes,
    IReadOnlyList<string> ConflictingPrefixes)
{
    public bool HasThreeBitRoutes => ThreeBitRoutes.Count is not 0;
    public bool HasOneBitRoutes => OneBitRoutes.Count is not 0;
}
