using MultiWan.Core.Analysis;
using MultiWan.Core.Diff;

namespace MultiWan.Core.Measurements;

/// <summary>
/// The analysed result of a measurement campaign: what changed between each
/// consecutive capture pair and how traffic moved in between. There is no
/// pass/fail here and no weights — the report describes, and the operator
/// decides.
/// </summary>
/// <param name="Intervals">One entry per consecutive capture pair.</param>
/// <param name="RouteObservations">Per-capture routing-table attribution evidence relevant to the
/// legacy libcurl interface-slicing bug. Observational only — no pass/fail.</param>
/// <param name="AddressFamilies">Per-capture address-family observation (future dual-stack gate).
/// Placeholder metric — no pass/fail.</param>
public sealed record MeasurementReport(
    IReadOnlyList<MeasurementIntervalReport> Intervals,
    IReadOnlyList<CaptureRouteObservation> RouteObservations,
    IReadOnlyList<AddressFamilyObservation> AddressFamilies);

/// <summary>One consecutive interval between two captures.</summary>
/// <param name="FromCapture">The earlier capture's label.</param>
/// <param name="ToCapture">The later capture's label.</param>
/// <param name="NetworkChanges">Network-state changes between the two captures.</param>
/// <param name="TrafficDeltas">Traffic movement per interface, ordered by activity.</param>
public sealed record MeasurementIntervalReport(
    string FromCapture,
    string ToCapture,
    SnapshotDifference NetworkChanges,
    IReadOnlyList<InterfaceTrafficDelta> TrafficDeltas);

/// <summary>
/// A capture paired with its legacy libcurl-slicing measurement, so
/// <see cref="MeasurementReport.RouteObservations"/> stays attributable once
/// captures are reordered.
/// </summary>
/// <param name="CaptureLabel">The capture's manifest label.</param>
/// <param name="LegacySlicing">The observation computed at capture/analysis time.</param>
public sealed record CaptureRouteObservation(string CaptureLabel, LegacySlicingObservation LegacySlicing);
