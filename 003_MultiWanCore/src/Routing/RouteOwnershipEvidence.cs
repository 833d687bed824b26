namespace MultiWan.Core.Routing;

/// <summary>
/// Evidence that a route was created by this program.
/// </summary>
public enum RouteOwnershipEvidence
{
    CreateIntent,
    CreateApiConfirmed,
    ObservedAfterCreate
}
