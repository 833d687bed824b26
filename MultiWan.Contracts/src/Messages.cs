/*
 * Holds a shared JSON options instance and the response records that carry runtime status,
 * diagnostics and per-link connection analysis.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MultiWan.Contracts;

public static class ContractVersion
{
    public const int Current = 2;
}

public static class ContractJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    /// <summary>
    /// Converts a value to a JsonElement with the shared options, so it gets the same naming and
    /// enum handling.
    /// </summary>
    public static JsonElement ToElement<T>(T value) => JsonSerializer.SerializeToElement(value, Options);

    /// <summary>
    /// The Web defaults give camelCase names, but case-insensitive matching is turned off, so
    /// incoming names must match exactly. Enums are written as their names.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        Converters = { new JsonStringEnumConverter() }
    };
}

public sealed record RecoverResponse(bool Recovered, RuntimeStatusDto Status);

public sealed record DiagnosticsDto(
    RuntimeStatusDto Status,
    string ServiceVersion,
    string PipeName,
    bool NetworkMonitorRunning,
    ConnectionAnalysisDto? ConnectionAnalysis = null);

public sealed record ConnectionAnalysisDto(
    string Summary,
    IReadOnlyList<string> Findings,
    IReadOnlyList<LinkConnectionAnalysisDto> Links);

public sealed record LinkConnectionAnalysisDto(
    string InterfaceIdentity,
    string Ipv6Readiness,
    int? Ipv4Connections,
    int? Ipv6Connections);
