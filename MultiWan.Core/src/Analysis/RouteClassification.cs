/*
 * Route categories from RouteClassifier, declared in the same order it tests them.
 */
namespace MultiWan.Core.Analysis;

public enum RouteClassification
{
    DefaultRoute,
    LegacyOneSlice,
    LooksLikeLegacySlicingRoute,
    LocalOrPrivate,
    MulticastOrSpecialUse,
    Other
}
