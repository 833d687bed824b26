namespace MultiWan.Core.Routing;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Durable writer phase for a route transaction.
/// </summary>
public enum RouteTransactionState
{
    /// <summary>
    /// Intent is persisted before any platform create API call.
    /// </summary>
    Preparing,
    /// <summary>
    /// Some routes committed and teardown is running.
    /// </summary>
    Unwinding,
    /// <summary>
    /// Owned routes were removed and restore verification passed.
    /// </summary>
    RolledBack,
    /// <summary>
    /// Owned routes were removed but this demand's prior-demand probes still failed.
    /// </summary>
    RollbackFailed,
    /// <summary>
    /// This operation owns at least one committed route. Reused no-op runs do not
    /// retain or unwind routes created by another completed transaction.
    /// </summary>
    Committed
}

/// <summary>
/// Schema-v2 application-owned platform-route transaction.
/// </summary>
public sealed record RouteTransaction(
    int SchemaVersion,
    Guid TransactionId,
    Guid PlanId,
    DateTimeOffset CreatedUtc,
    RouteTransactionState State,
    IReadOnlyList<PlannedRoute> PlannedRoutes,
    IReadOnlyList<RouteOwnershipRecord> SuccessfullyCreatedRoutes,
    [property: AllowNull] RouteOwnershipRecord PendingRoute,
    [property: AllowNull] PlannedRoute FailedRoute,
    [property: AllowNull] string FailureMessage,
    DateTimeOffset? CompletedUtc)
{
    /// <summary>
    /// Persisted transactions record the schema version they were written with. This constant is
    /// the version this type represents.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
}
