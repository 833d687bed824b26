/*
 * Describes one route an application transaction created. FromPlannedRoute copies a planned route
 * and marks it with CreateIntent evidence. Each confirm step then returns a new copy that carries
 * stronger evidence, and the earlier record is left unchanged.
 */
using System.Text.Json.Serialization;

namespace MultiWan.Core.Routing;

/// <summary>
/// Persisted identity of one platform route created by an application transaction.
/// </summary>
public sealed record RouteOwnershipRecord(
    Guid TransactionId,
    AddressFamily AddressFamily,
    NetworkPrefix DestinationPrefix,
    NetworkGateway NextHop,
    string InterfaceIdentity,
    ulong InterfaceLuid,
    uint InterfaceIndex,
    uint RouteMetric,
    DateTimeOffset CreatedUtc,
    RouteOwnershipEvidence Evidence,
    string? ObservedProtocol = null,
    string? ObservedOrigin = null)
{
    /// <summary>
    /// Derived from other fields, so it is not serialized. The interface part uses the LUID when it
    /// is nonzero and falls back to the index otherwise. For example, LUID 0 and index 7 end the
    /// key with "index:7".
    /// </summary>
    [JsonIgnore]
    public string WindowsRouteKey =>
        string.Join('|',
            AddressFamily,
            DestinationPrefix,
            NextHop,
            InterfaceLuid != 0 ? $"luid:{InterfaceLuid}" : $"index:{InterfaceIndex}");

    /// <summary>
    /// Appends the metric, so routes that differ only by metric share a WindowsRouteKey but not an
    /// Identity.
    /// </summary>
    [JsonIgnore]
    public string Identity => $"{WindowsRouteKey}|{RouteMetric}";

    public static RouteOwnershipRecord FromPlannedRoute(PlannedRoute route, Guid transactionId, DateTimeOffset createdUtc) =>
        new(
            transactionId,
            route.AddressFamily,
            route.DestinationPrefix,
            route.NextHop,
            route.InterfaceIdentity,
            route.InterfaceLuid,
            route.InterfaceIndex,
            route.RouteMetric,
            createdUtc,
            RouteOwnershipEvidence.CreateIntent);

    public RouteOwnershipRecord ConfirmCreateApi() =>
        this with { Evidence = RouteOwnershipEvidence.CreateApiConfirmed };

    /// <summary>
    /// Also keeps the protocol and origin that the observed route reported.
    /// </summary>
    public RouteOwnershipRecord ConfirmObserved(NetworkRoute observed) =>
        this with
        {
            Evidence = RouteOwnershipEvidence.ObservedAfterCreate,
            ObservedProtocol = observed.Protocol,
            ObservedOrigin = observed.Origin
        };
}
