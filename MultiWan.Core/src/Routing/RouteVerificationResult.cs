namespace MultiWan.Core.Routing;

using System.Diagnostics.CodeAnalysis;

/// <summary>Exact post-operation verification result for one created route.</summary>
public sealed record RouteVerificationResult(RouteOwnershipRecord Ownership, bool ExactRoutePresent, [property: AllowNull] string Message = null);
