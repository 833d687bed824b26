/*
 * Drives the measurement pipeline against the in-memory TestNetwork. Captures are serialized and
 * read back, and a session manifest makes the same round trip. The report generator then compares
 * a capture taken before traffic and route changes with one taken after them. RoundTrip requires
 * the JSON written from the re-read capture to match the first JSON exactly. A second test sets
 * SchemaVersion to 2 and expects reading to fail with InvalidDataException.
 */
using MultiWan.Core;
using MultiWan.Core.Diff;
using MultiWan.Core.Measurements;
using Xunit;

namespace MultiWan.Tests;

public class MeasurementTests
{
    /// <summary>
    /// The eight /3 blocks that tile all of IPv4, from 0 to 224 in steps of 32. They are both the
    /// routes the campaign adds and the set the legacy slicing observation expects.
    /// </summary>
    private static readonly string[] ThreeBitBlocks =
        ["0.0.0.0/3", "32.0.0.0/3", "64.0.0.0/3", "96.0.0.0/3", "128.0.0.0/3", "160.0.0.0/3", "192.0.0.0/3", "224.0.0.0/3"];

    /// <summary>
    /// Comparing the two JSON strings, rather than the objects, catches any field that is dropped
    /// or changed when the capture is read back.
    /// </summary>
    private static MeasurementCapture RoundTrip(MeasurementCapture capture)
    {
        var json = MeasurementJson.SerializeCapture(capture);
        var read = MeasurementJson.DeserializeCapture(json);
        Assert.Equal(json, MeasurementJson.SerializeCapture(read));
        return read;
    }

    [Fact]
    public void Campaign_RoundTripsCapturesAndReportsTrafficAndRouteChanges()
    {
        var network = TestNetwork.TwoLinks();
        var before = RoundTrip(MeasurementCapture.Create("t0-before", "probe-1", network.Capture()));
        // wan1's counters go from 1000/1000 bytes to 5000/3000, so the interval should show 4000
        // received and 2000 sent. wan2 keeps its counters, giving a delta of 0.
        network.Links[0] = network.Links[0] with { TrafficCounters = new InterfaceTrafficCounters(5000, 3000, 40, 30, 0, 0, 0, 0) };
        // These eight additions via wan2's gateway at metric 5 are the only route changes between
        // the captures, so the interval must hold exactly eight route changes of type Added.
        foreach (var block in ThreeBitBlocks)
            network.Routes.Add(TestNetwork.Route(network.Links[1], block, "91.4.5.1", 5));
        var after = RoundTrip(MeasurementCapture.Create("t1-after", "probe-1", network.Capture()));
        // Route order must survive both capture and round trip, because the sequences are compared
        // element by element.
        Assert.Equal(network.Routes.Select(route => route.Identity), after.NetworkSnapshot.Routes.IPv4.Select(route => route.Identity));

        var session = MeasurementSession.Create("two-link baseline") with
        {
            Captures = [new("t0-before", "t0.json", before.TimestampUtc), new("t1-after", "t1.json", after.TimestampUtc)]
        };
        var manifest = MeasurementJson.DeserializeSession(MeasurementJson.SerializeSession(session));
        // Create is given only the experiment name, so the manifest must come back with empty
        // notes and the same capture list.
        Assert.Equal(("two-link baseline", ""), (manifest.Experiment, manifest.Notes));
        Assert.Equal(session.Captures, manifest.Captures);

        var report = MeasurementReportGenerator.Generate([before, after]);

        // Two captures yield exactly one interval, running from the first to the second.
        var interval = Assert.Single(report.Intervals);
        Assert.Equal(("t0-before", "t1-after"), (interval.FromCapture, interval.ToCapture));
        var wan1 = interval.TrafficDeltas.Single(delta => delta.InterfaceIndex == 11);
        Assert.Equal((4000UL, 2000UL), (wan1.BytesReceived.Value, wan1.BytesSent.Value));
        Assert.Equal(0UL, interval.TrafficDeltas.Single(delta => delta.InterfaceIndex == 12).BytesReceived.Value);
        Assert.Equal(8, interval.NetworkChanges.Changes.Count);
        Assert.All(interval.NetworkChanges.Changes, change => Assert.Equal(("route", SnapshotChangeType.Added), (change.Category, change.ChangeType)));

        // The first capture has no /3 routes, so all eight are reported missing in ordinal order.
        // The second capture has all eight routes and none missing.
        Assert.Equal(ThreeBitBlocks.Order(StringComparer.Ordinal), report.RouteObservations[0].LegacySlicing.MissingExpectedThreeBitPrefixes);
        var legacy = report.RouteObservations[1].LegacySlicing;
        Assert.Equal(8, legacy.ThreeBitRoutes.Count);
        Assert.Empty(legacy.MissingExpectedThreeBitPrefixes);
    }

    [Fact]
    public void DeserializeCapture_RejectsAnUnsupportedSchemaVersion()
    {
        var capture = MeasurementCapture.Create("x", "probe-1", TestNetwork.TwoLinks().Capture()) with { SchemaVersion = 2 };

        Assert.Throws<InvalidDataException>(() => MeasurementJson.DeserializeCapture(MeasurementJson.SerializeCapture(capture)));
    }
}
