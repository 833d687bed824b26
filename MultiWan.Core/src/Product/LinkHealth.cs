namespace MultiWan.Core.Product;

/// <summary>
/// The health of one link as LinkHealthEvaluator rates it; traffic deltas and reachability figures
/// are null when not measured.
/// </summary>
public sealed record LinkHealth(
    string InterfaceIdentity,
    uint InterfaceIndex,
    string FriendlyName,
    LinkHealthState State,
    bool Operational,
    bool HasIpv4,
    bool HasGateway,
    bool IdentityStable,
    ulong? RecentBytesReceived,
    ulong? RecentBytesSent,
    ReachabilityState Reachability,
    double? SmoothedLatencyMilliseconds,
    double? PacketLossPercent,
    DateTimeOffset? LastSuccessfulReachabilityUtc,
    string Reason);
