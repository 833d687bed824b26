using System.Text.Json.Serialization;

namespace MultiWan.Core.Measurements;

/// <summary>
/// A manifest of captures that together represent one controlled experiment —
/// for instance "bind an AI agent to a dedicated interface and watch the other
/// interfaces' counters across three captures". It holds references only; the
/// captures themselves keep their independent, self-describing format.
/// </summary>
/// <param name="SchemaVersion">The manifest schema version.</param>
/// <param name="Experiment">What is being measured, in the operator's words.</param>
/// <param name="Notes">Free-form context: what changed, when, and any confounders.</param>
/// <param name="StartedUtc">When the campaign started.</param>
/// <param name="Captures">The captures in campaign order.</param>
public sealed record MeasurementSession(
    int SchemaVersion,
    string Experiment,
    string Notes,
    DateTimeOffset StartedUtc,
    IReadOnlyList<MeasurementCaptureReference> Captures)
{
    /// <summary>The manifest schema version this build writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Fails fast on a null, empty or whitespace-only experiment name, so every manifest names what
    /// it measures. Null notes become an empty string, so readers never see null there. The session
    /// starts with an empty capture list and the current schema version, and StartedUtc is taken
    /// from the clock at creation rather than supplied by the caller. Because records are
    /// immutable, adding captures means producing a new session with a longer list.
    /// </summary>
    public static MeasurementSession Create(string experiment, string? notes = null) =>
        new(
            CurrentSchemaVersion,
            string.IsNullOrWhiteSpace(experiment)
                ? throw new ArgumentException("Experiment is required.", nameof(experiment))
                : experiment,
            notes ?? string.Empty,
            DateTimeOffset.UtcNow,
            []);
}

/// <summary>One capture in a campaign, referenced by file name.</summary>
/// <param name="Label">A short operator label such as "before" or "agent-bound".</param>
/// <param name="FileName">File name relative to the campaign directory.</param>
/// <param name="TimestampUtc">When the referenced capture was taken.</param>
public sealed record MeasurementCaptureReference(
    string Label,
    string FileName,
    DateTimeOffset TimestampUtc);

/// <summary>
/// Address-family observation for a campaign interval — a future gate on whether
/// an application supports dual-stack egress across separate upstreams. Kept as a
/// placeholder metric; it gates nothing.
/// </summary>
public sealed record AddressFamilyObservation(
    string CaptureLabel,
    int Ipv4DefaultRoutes,
    int Ipv6DefaultRoutes,
    int Ipv4CapableInterfaces,
    int Ipv6CapableInterfaces);
