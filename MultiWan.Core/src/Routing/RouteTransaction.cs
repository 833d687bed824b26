/*
 * Holds one route transaction: its plan, its state, the ownership records of routes created so
 * far, and any route still pending or failed along with its failure message.
 */
namespace MultiWan.Core.Routing;

using System.Diagnostics.CodeAnalysis;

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
    [property: AllowNull] RouteOwnershipRecord PendingRoute = null,
    [property: AllowNull] PlannedRoute FailedRoute = null,
    [property: AllowNull] string FailureMessage = null,
    DateTimeOffset? CompletedUtc = null)
{
    /// <summary>
    /// The schema-v2 value. Each record also stores its own SchemaVersion, separate from this
    /// constant.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
}
