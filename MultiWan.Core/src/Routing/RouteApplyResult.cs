/*
 * Immutable records reporting a route apply attempt and each route removal rolled back during it.
 */
namespace MultiWan.Core.Routing;

public sealed record RouteRemovalResult(
    RouteOwnershipRecord Ownership,
    bool Removed,
    bool AlreadyAbsent,
    string? Error = null);

/// <summary>
/// TransactionId and State are nullable, so a result can exist without any transaction.
/// </summary>
public sealed record RouteApplyResult(
    Guid? TransactionId,
    bool Succeeded,
    RouteTransactionState? State,
    RoutingPreflightResult Preflight,
    IReadOnlyList<RouteVerificationResult> Verifications,
    IReadOnlyList<RouteRemovalResult> RollbackResults,
    string? Error);
