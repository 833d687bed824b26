namespace MultiWan.Core.Routing;

using System.Diagnostics.CodeAnalysis;

/// <summary>Result of an immutable platform route create/delete API service.</summary>
public sealed record RouteWriteResult(bool Succeeded, [property: AllowNull] string Error = null)
{
    /// <summary>Successful API result independent of route verification evidence.</summary>
    public static RouteWriteResult Success { get; } = new(true);

    /// <summary>Constructor convenience for tests and provider call sites.</summary>
    public static RouteWriteResult Failure(string error) => new(false, error);
}
