/*
 * Converts measurement captures and session manifests to and from JSON through one shared options
 * instance. Only the deserialize methods call Validate, which rejects data whose schema versions
 * or required fields don't match, so a bad capture can be written but will fail when it is read
 * back. Create builds a capture stamped with the current schema version and the snapshot's own
 * timestamp.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MultiWan.Core.Measurements;

public static class MeasurementJson
{
    /// <summary>
    /// Built once and reused by every call here, so writing and reading agree on property naming
    /// and enum format.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static string SerializeCapture(MeasurementCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        return JsonSerializer.Serialize(capture, Options);
    }

    public static MeasurementCapture DeserializeCapture(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // A JSON body of literal null deserializes to null, which is turned into a JsonException
        // here.
        MeasurementCapture capture = JsonSerializer.Deserialize<MeasurementCapture>(
            json,
            Options)
            ?? throw new JsonException("Measurement data did not contain a capture.");
        // Validation runs after parsing because properties absent from the JSON arrive as
        // defaults, such as null strings or a schema version of 0.
        Validate(capture);
        return capture;
    }

    public static string SerializeSession(MeasurementSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return JsonSerializer.Serialize(session, Options);
    }

    public static MeasurementSession DeserializeSession(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        MeasurementSession session = JsonSerializer.Deserialize<MeasurementSession>(
            json,
            Options)
            ?? throw new JsonException("Measurement data did not contain a session manifest.");
        Validate(session);
        return session;
    }

    public static void Validate(MeasurementCapture capture)
    {
        // The match is exact, so older and newer versions are rejected alike; a missing
        // schemaVersion property reads as 0 and fails here.
        if (capture.SchemaVersion != MeasurementCapture.CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported measurement capture schema version {capture.SchemaVersion}.");
        }

        if (string.IsNullOrWhiteSpace(capture.CaptureLabel) ||
            string.IsNullOrWhiteSpace(capture.ProbeVersion) ||
            capture.NetworkSnapshot is null)
        {
            throw new InvalidDataException(
                "Measurement capture is missing required fields.");
        }

        // The nested snapshot version is checked only after the null check above has ruled out a
        // missing snapshot.
        if (capture.NetworkSnapshot.SchemaVersion != NetworkSnapshot.CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported network snapshot schema version {capture.NetworkSnapshot.SchemaVersion}.");
        }
    }

    public static void Validate(MeasurementSession session)
    {
        if (session.SchemaVersion != MeasurementSession.CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported experiment manifest schema version {session.SchemaVersion}.");
        }

        // A null Captures is rejected but an empty one passes, and the individual captures are not
        // validated here.
        if (string.IsNullOrWhiteSpace(session.Experiment) || session.Captures is null)
        {
            throw new InvalidDataException("Experiment manifest is missing required fields.");
        }
    }

    private static JsonSerializerOptions CreateOptions()
    {
        // Enums are written as camelCase names, but allowIntegerValues still accepts numeric enum
        // values when reading.
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Converters =
            {
                new JsonStringEnumConverter(
                    JsonNamingPolicy.CamelCase,
                    allowIntegerValues: true)
            }
        };
    }
}

public sealed record MeasurementCapture(
    int SchemaVersion,
    DateTimeOffset TimestampUtc,
    NetworkSnapshot NetworkSnapshot,
    string ProbeVersion,
    string CaptureLabel)
{
    public const int CurrentSchemaVersion = 1;

    public static MeasurementCapture Create(
        string captureLabel,
        string probeVersion,
        NetworkSnapshot snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(captureLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(probeVersion);
        ArgumentNullException.ThrowIfNull(snapshot);

        // The timestamp is copied from the snapshot, so the capture and its snapshot always carry
        // the same time.
        return new MeasurementCapture(
            CurrentSchemaVersion,
            snapshot.TimestampUtc,
            snapshot,
            probeVersion,
            captureLabel);
    }
}
