namespace MultiWan.Core.Routing;

/// <summary>
/// A link is identified by name, GUID, LUID and index together; the connected prefixes may be null.
/// Selected physical link and verified IPv4 gateway used by the stateless IPv4 planner.
/// </summary>
public sealed record RoutingCandidateLink(string InterfaceIdentity,
    Guid InterfaceGuid,
    ulong InterfaceLuid,
    uint InterfaceIndex,
    NetworkGateway Gateway,
    int Weight,
    uint? Ipv4InterfaceMetric,
    IReadOnlyList<NetworkPrefix>? ConnectedIpv4Prefixes);
