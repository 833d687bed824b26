namespace MultiWan.Core.Routing;

/// <summary>
/// Stages of a route transaction.
/// </summary>
public enum RouteTransactionState
{
    Prepared,
    Applying,
    Active,
    RollingBack,
    RolledBack,
    Failed,
    Recovered
}
