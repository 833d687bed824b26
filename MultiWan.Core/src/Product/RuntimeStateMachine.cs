/*
 * Tracks the product runtime state and the most recent transition, changing both under one lock.
 * Initialize sets a starting state once, with no transition rules applied. Fire moves state
 * through the Resolve table, and CanFire asks the same table without changing anything. The
 * RecoveryRequired and Fail triggers are accepted from every state.
 */
namespace MultiWan.Core.Product;

public sealed record RuntimeTransition(
    ProductRuntimeState Previous,
    ProductRuntimeState Current,
    RuntimeTrigger Trigger,
    string Reason,
    DateTimeOffset TimestampUtc);

public sealed class RuntimeStateMachine
{
    /// <summary>
    /// Guards State and LastTransition together, so the recorded transition always matches the
    /// current state.
    /// </summary>
    private readonly object _sync = new();

    public ProductRuntimeState State { get; private set; }

    public RuntimeTransition? LastTransition { get; private set; }

    public RuntimeTransition Initialize(
        ProductRuntimeState state,
        string reason,
        DateTimeOffset? timestampUtc = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        lock (_sync)
        {
            // Initialize works only before any transition is recorded while the state is Inactive;
            // after a Fire it throws.
            if (LastTransition is not null || State != ProductRuntimeState.Inactive)
            {
                throw new InvalidOperationException(
                    "Runtime state has already been initialized.");
            }

            // This bypasses Resolve, so any state, even Faulted, can be set as the starting state;
            // the trigger is recorded as Synchronize.
            LastTransition = new RuntimeTransition(
                State,
                state,
                RuntimeTrigger.Synchronize,
                reason,
                timestampUtc ?? DateTimeOffset.UtcNow);
            State = state;
            return LastTransition;
        }
    }

    public RuntimeTransition Fire(
        RuntimeTrigger trigger,
        string reason,
        DateTimeOffset? timestampUtc = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        lock (_sync)
        {
            // Resolve throws before anything is assigned, so a disallowed trigger leaves State and
            // LastTransition unchanged.
            ProductRuntimeState next = Resolve(State, trigger);
            LastTransition = new RuntimeTransition(
                State,
                next,
                trigger,
                reason,
                timestampUtc ?? DateTimeOffset.UtcNow);
            State = next;
            return LastTransition;
        }
    }

    public static bool CanFire(ProductRuntimeState state, RuntimeTrigger trigger)
    {
        try
        {
            // Legality is tested by running Resolve and catching only its
            // InvalidOperationException.
            Resolve(state, trigger);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static ProductRuntimeState Resolve(
        ProductRuntimeState state,
        RuntimeTrigger trigger)
    {
        // Arms are tried in order, with the specific pairs first and the wildcard arms last.
        // Recover sends RecoveryRequired to Deactivating, which either DeactivationSucceeded or
        // RecoverySucceeded returns to Inactive. For example, Active plus Fail gives Faulted, and
        // from Faulted only RecoveryRequired or Fail are accepted.
        return state switch
        {
            ProductRuntimeState.Inactive
                when trigger == RuntimeTrigger.Activate => ProductRuntimeState.Activating,
            ProductRuntimeState.Activating
                when trigger == RuntimeTrigger.ActivationSucceeded
                => ProductRuntimeState.Active,
            ProductRuntimeState.Activating
                when trigger == RuntimeTrigger.ActivationDegraded
                => ProductRuntimeState.Degraded,
            ProductRuntimeState.Active
                when trigger == RuntimeTrigger.HealthDegraded
                => ProductRuntimeState.Degraded,
            ProductRuntimeState.Degraded
                when trigger == RuntimeTrigger.HealthRecovered
                => ProductRuntimeState.Active,
            ProductRuntimeState.Active or ProductRuntimeState.Degraded
                when trigger == RuntimeTrigger.Deactivate
                => ProductRuntimeState.Deactivating,
            ProductRuntimeState.Deactivating
                when trigger == RuntimeTrigger.DeactivationSucceeded
                => ProductRuntimeState.Inactive,
            ProductRuntimeState.RecoveryRequired
                when trigger == RuntimeTrigger.Recover
                => ProductRuntimeState.Deactivating,
            ProductRuntimeState.Deactivating
                when trigger == RuntimeTrigger.RecoverySucceeded
                => ProductRuntimeState.Inactive,
            _ when trigger == RuntimeTrigger.RecoveryRequired
                => ProductRuntimeState.RecoveryRequired,
            _ when trigger == RuntimeTrigger.Fail
                => ProductRuntimeState.Faulted,
            _ => throw new InvalidOperationException(
                $"Transition {state} + {trigger} is not allowed.")
        };
    }
}
