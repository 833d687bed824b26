namespace MultiWan.Core.Routing;

/// <summary>
/// Evidence that a route was created by this program.
/// Evidence level for an application-created route.
/// </summary>
public enum RouteOwnershipEvidence
{
    /// <summary>
    /// The plan intent was staged before an immutable create API call.
    /// </summary>
    CreateIntent,
    /// <summary>
    /// The route-create API reported success.
    /// </summary>
    CreateApiConfirmed,
    /// <summary>
    /// A full Windows route query observed the exact created route.
    /// </summary>
    ObservedAfterCreate
}
