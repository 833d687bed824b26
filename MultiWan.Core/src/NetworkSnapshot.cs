namespace MultiWan.Core;

/// <summary>
/// A point-in-time view of the machine's interfaces and its IPv4 and IPv6 routing tables.
/// </summary>
public sealed record NetworkSnapshot(
    int SchemaVersion,
    DateTimeOffset TimestampUtc,
    IReadOnlyList<NetworkLink> Interfaces,
    NetworkRouteTables Routes)
{
    public const int CurrentSchemaVersion = 1;

    public static NetworkSnapshot Create(
        IReadOnlyList<NetworkLink> links,
        IReadOnlyList<NetworkRoute> ipv4Routes,
        IReadOnlyList<NetworkRoute> ipv6Routes) =>
        new(CurrentSchemaVersion, DateTimeOffset.UtcNow, links, new NetworkRouteTables(ipv4Routes, ipv6Routes));
}

/// <summary>
/// The routing table of each address family.
/// </summary>
public sealed record NetworkRouteTables(
    IReadOnlyList<NetworkRoute> IPv4,
    IReadOnlyList<NetworkRoute> IPv6);

/// <summary>
/// The route's own metric and its interface's metric; the effective metric, their sum, is null
/// when the interface metric is unknown.
/// </summary>
public sealed record RouteMetric(uint Route, uint? Interface)
{
    public ulong? Effective => Interface is null ? null : (ulong)Route + Interface.Value;
}

/// <summary>
/// One operating-system route. IsPersistent is null when the platform does not report whether the
/// route is applied at boot.
/// </summary>
public sealed record NetworkRoute
{
    public NetworkRoute(
        AddressFamily family,
        NetworkPrefix destinationPrefix,
        NetworkGateway nextHop,
        ulong interfaceLuid,
        uint interfaceIndex,
        RouteMetric metric,
        string protocol,
        string origin,
        bool? isPersistent)
    {
        Family = family;
        DestinationPrefix = destinationPrefix;
        NextHop = nextHop;
        InterfaceLuid = interfaceLuid;
        InterfaceIndex = interfaceIndex;
        Metric = metric;
        Protocol = protocol;
        Origin = origin;
        IsPersistent = isPersistent;
    }

    public AddressFamily Family { get; }
    public NetworkPrefix DestinationPrefix { get; }
    public NetworkGateway NextHop { get; }
    public ulong InterfaceLuid { get; }
    public uint InterfaceIndex { get; }
    public RouteMetric Metric { get; }
    public string Protocol { get; }
    public string Origin { get; }
    public bool? IsPersistent { get; }

    /// <summary>
    /// The platform's route key: family, prefix, next hop and interface. The family keeps the
    /// identity unique across the IPv4 and IPv6 tables.
    /// </summary>
    public string Identity => $"{Family}|{DestinationPrefix}|{NextHop}|luid:{InterfaceLuid}|index:{InterfaceIndex}";
}
