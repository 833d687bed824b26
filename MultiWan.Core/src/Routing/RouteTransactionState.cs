namespace MultiWan.Core.Routing;

/// <summary>
/// Stages of a route transaction.
/// Durable writer phase for a route transaction.
/// </summary>
public enum RouteTransactionState
{
    /// <summary>
    /// Intent is persisted before any platform create API call.
    /// </summary>
    Prepared,
    Applying,
    /// <summary>
    /// This operation owns at least one committed route. Reused no-op runs do not
    /// retain or unwind routes created by another completed transaction.
    /// </summary>
    Active,
    /// <summary>
    /// Some routes committed and teardown is running.
    /// </summary>
    RollingBack,
    /// <summary>
    /// Owned routes were removed and restore verification passed.
    /// </summary>
    RolledBack,
    /// <summary>
    /// Owned routes were removed but this demand's prior-demand probes still failed.
    /// </summary>
    Failed,
    Recovered
}
