/*
 * Builds a report over a set of network captures. The captures are sorted by timestamp, with label
 * as a tiebreak, and each adjacent pair becomes one interval holding a snapshot diff and
 * per-interface traffic deltas. Every capture also gets its own route-plan analysis and
 * address-family counts. The input must contain at least two captures.
 */
using MultiWan.Core.Analysis;
using MultiWan.Core.Diff;

namespace MultiWan.Core.Measurements;

public static class MeasurementReportGenerator
{
    public static MeasurementReport Generate(IEnumerable<MeasurementCapture> captures)
    {
        ArgumentNullException.ThrowIfNull(captures);

        // The ordinal label tiebreak keeps the order stable when timestamps are equal, and the
        // interval pairing depends on that order.
        MeasurementCapture[] orderedCaptures = captures
            .OrderBy(static capture => capture.TimestampUtc)
            .ThenBy(static capture => capture.CaptureLabel, StringComparer.Ordinal)
            .ToArray();
        // An empty or single-capture input has no interval to compare, so it throws instead of
        // returning an empty report.
        if (orderedCaptures.Length < 2)
        {
            throw new InvalidOperationException("A measurement report requires at least two captures.");
        }

        // N captures give N-1 intervals. For example, captures A, B, C, D give the pairs A→B, B→C
        // and C→D.
        var intervalReports = new List<MeasurementIntervalReport>(orderedCaptures.Length - 1);
        for (int captureIndex = 1; captureIndex < orderedCaptures.Length; captureIndex++)
        {
            MeasurementCapture before = orderedCaptures[captureIndex - 1];
            MeasurementCapture after = orderedCaptures[captureIndex];
            intervalReports.Add(new MeasurementIntervalReport(
                before.CaptureLabel,
                after.CaptureLabel,
                SnapshotDiffer.Compare(before.NetworkSnapshot, after.NetworkSnapshot),
                TrafficDeltaCalculator.Calculate(before.NetworkSnapshot, after.NetworkSnapshot)));
        }

        // Route and address-family observations are per capture, so their arrays have one more
        // entry than the interval list.
        CaptureRouteObservation[] routeAnalysis = orderedCaptures
            .Select(static capture => new CaptureRouteObservation(
                capture.CaptureLabel,
                LegacyRoutePlanAnalyzer.Analyze(capture.NetworkSnapshot)))
            .ToArray();
        AddressFamilyObservation[] addressFamilies = orderedCaptures.Select(CreateFamilyObservation).ToArray();

        return new MeasurementReport(intervalReports, routeAnalysis, addressFamilies);
    }

    /// <summary>
    /// Routes with prefix length 0 are counted as default routes for each family. An interface
    /// whose capabilities include both the IPv4 and IPv6 flags is counted in both interface totals.
    /// </summary>
    private static AddressFamilyObservation CreateFamilyObservation(MeasurementCapture capture)
    {
        NetworkSnapshot snapshot = capture.NetworkSnapshot;
        return new AddressFamilyObservation(
            capture.CaptureLabel,
            snapshot.Routes.IPv4.Count(static route => route.DestinationPrefix.PrefixLength == 0),
            snapshot.Routes.IPv6.Count(static route => route.DestinationPrefix.PrefixLength == 0),
            snapshot.Interfaces.Count(static link => link.Capabilities.HasFlag(LinkCapability.IPv4)),
            snapshot.Interfaces.Count(static link => link.Capabilities.HasFlag(LinkCapability.IPv6)));
    }
}
