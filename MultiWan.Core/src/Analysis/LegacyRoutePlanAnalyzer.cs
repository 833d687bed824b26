/*
 * Collects a snapshot's IPv4 routes that RouteClassifier marks as /3 slices or /1 halves, and
 * turns each one into an observation that carries its interface name and metrics. It also reports
 * which of the eight expected /3 prefixes are absent and which prefixes occur on more than one
 * route, with both lists sorted ordinally.
 */
using MultiWan.Core.Abstractions;

namespace MultiWan.Core.Analysis;

public static class LegacyRoutePlanAnalyzer
{
    public static LegacySlicingObservation Analyze(NetworkSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Several interface entries may share an index, and keeping only the first name avoids the
        // duplicate-key exception from ToDictionary.
        var names = snapshot.Interfaces.GroupBy(link => link.InterfaceIndex).ToDictionary(group => group.Key, group => group.First().FriendlyName);
        var threeBitRoutes = snapshot.Routes.IPv4.Where(route => RouteClassifier.Classify(route) is RouteClassification.LooksLikeLegacySlicingRoute).ToArray();
        var oneBitRoutes = snapshot.Routes.IPv4.Where(route => RouteClassifier.Classify(route) is RouteClassification.LegacyOneSlice).ToArray();
        var threeBitPrefixes = threeBitRoutes.Select(route => route.DestinationPrefix.ToString()).Distinct(StringComparer.Ordinal).ToArray();
        var missingPrefixes = RouteClassifier.ExpectedLegacyThreeBitPrefixes.Except(threeBitPrefixes, StringComparer.Ordinal).OrderBy(prefix => prefix, StringComparer.Ordinal).ToArray();
        var conflictingPrefixes = threeBitRoutes.GroupBy(route => route.DestinationPrefix.ToString(), StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key)
            .Concat(oneBitRoutes.GroupBy(route => route.DestinationPrefix.ToString(), StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key)).Distinct(StringComparer.Ordinal)
            .OrderBy(prefix => prefix, StringComparer.Ordinal).ToArray();
        return new([.. threeBitRoutes.Select(route => ToObservation(route, names))], [.. oneBitRoutes.Select(route => ToObservation(route, names))], missingPrefixes, conflictingPrefixes);
    }

    /// <summary>
    /// An index missing from the snapshot's interfaces, or a null name, becomes Unknown.
    /// </summary>
    private static LegacyRouteObservation ToObservation(NetworkRoute route, IReadOnlyDictionary<uint, string> names) => new(
        route.DestinationPrefix.ToString(),
        route.NextHop.ToString(),
        route.InterfaceLuid,
        route.InterfaceIndex,
        names.GetValueOrDefault(route.InterfaceIndex) ?? "Unknown",
        route.Metric.Route,
        route.Metric.Interface,
        route.Metric.Effective);
}
