/*
 * Immutable records for status snapshots and for enable, disable and recovery requests and their
 * replies. Enable and disable responses pair a success flag with a full status snapshot.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MultiWan.Contracts;

/// <summary>
/// The last five parameters have defaults, so a caller can omit them and get "Unknown",
/// "Windows-managed" or null.
/// </summary>
public sealed record RuntimeStatusDto(
    string State,
    string ReasonCode,
    string Message,
    DateTimeOffset TimestampUtc,
    IReadOnlyList<string> SelectedLinks,
    IReadOnlyList<LinkDto> Links,
    Guid? ActiveTransactionId,
    int OwnedRouteCount,
    int VerifiedRouteCount,
    string? LastErrorCode,
    string? LastErrorMessage,
    string? LastTransitionReason,
    string Ipv4RoutingStatus = "Unknown",
    string Ipv6Status = "Unknown",
    string VpnTunnelSafety = "Unknown",
    string DnsStatus = "Windows-managed",
    DateTimeOffset? LastNetworkEvaluationUtc = null);

/// <summary>
/// Nothing here validates the identity string or the weight's range.
/// </summary>
public sealed record EnableLinkRequest(
    string InterfaceIdentity,
    int Weight);

public sealed record EnableRequest(
    IReadOnlyList<EnableLinkRequest> Links);

public sealed record EnableResponse(
    bool Enabled,
    RuntimeStatusDto Status);

/// <summary>
/// When no reason is given, the default message is used.
/// </summary>
public sealed record DisableRequest(
    string Reason = "User requested disable.");

public sealed record DisableResponse(
    bool Disabled,
    RuntimeStatusDto Status);

public sealed record RecoverRequest(
    string Reason = "User requested recovery.");
