/*
 * Applies a route plan as a journaled transaction. It captures a network snapshot, runs the safety
 * analyzer, and refuses to proceed on critical blockers or when an unfinished journaled
 * transaction exists. It then creates the planned routes one at a time, saving the journal before
 * and after each native create and confirming each new route in a fresh snapshot. A failure or
 * cancellation after the first write goes to a rollback path that deletes only routes it can prove
 * it owns, newest first, and records a terminal state. RollbackAsync and RecoverAsync reuse that
 * removal logic, and all three public mutations run under the journal's operation lock when it
 * offers one.
 */
using MultiWan.Core.Abstractions;

namespace MultiWan.Core.Routing;

public sealed class RouteTransactionManager : IRouteTransactionManager
{
    private readonly INetworkSnapshotProvider _snapshotProvider;
    private readonly IRoutingSafetyAnalyzer _safetyAnalyzer;
    private readonly IRouteMutationExecutor _mutationExecutor;
    private readonly IRouteTransactionJournal _journal;
    /// <summary>
    /// Source of every timestamp written here: transaction creation, each ownership record and
    /// CompletedUtc on terminal states.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public RouteTransactionManager(
        INetworkSnapshotProvider snapshotProvider,
        IRoutingSafetyAnalyzer safetyAnalyzer,
        IRouteMutationExecutor mutationExecutor,
        IRouteTransactionJournal journal,
        TimeProvider? timeProvider = null)
    {
        _snapshotProvider = snapshotProvider;
        _safetyAnalyzer = safetyAnalyzer;
        _mutationExecutor = mutationExecutor;
        _journal = journal;
        // A null provider falls back to the system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Read-only: captures the current snapshot and analyzes the plan against it without touching
    /// the journal or any route. The work is synchronous and wrapped in a completed task, and
    /// cancellation is checked only once, before the capture.
    /// </summary>
    public Task<RoutingPreflightResult> PrepareAsync(RoutePlan plan, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_safetyAnalyzer.Analyze(_snapshotProvider.Capture(), plan));
    }

    public async Task<RouteApplyResult> ApplyAsync(RoutePlan plan, CancellationToken cancellationToken = default)
    {
        // The lock is held for the whole method, including any rollback, because the await using
        // disposes it only on exit.
        await using var operationLock = await AcquireOperationLockAsync(cancellationToken).ConfigureAwait(false);
        var preflight = await PrepareAsync(plan, cancellationToken).ConfigureAwait(false);
        // Any transaction not RolledBack or Recovered counts as unfinished, including Active and
        // Failed ones. A previously applied plan must therefore be rolled back or recovered before
        // another apply can proceed.
        var unfinished = (await _journal.LoadAllAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(transaction => transaction.State is not RouteTransactionState.RolledBack and not RouteTransactionState.Recovered);
        if (unfinished is not null)
        {
            // The unfinished transaction is appended as a Critical finding next to the analyzer's
            // own findings rather than thrown, so the caller gets one preflight result listing
            // every reason.
            preflight = preflight with
            {
                Findings = [.. preflight.Findings, new RouteConflict(
                        "UnfinishedTransactionExists",
                        RouteConflictSeverity.Critical,
                        $"Transaction {unfinished.TransactionId:D} is {unfinished.State}; disable or recover it before enabling again.")]
            };
        }

        if (preflight.IsBlocked)
        {
            // A blocked apply has no transaction id, writes nothing to the journal and changes no
            // route.
            return new RouteApplyResult(null, false, null, preflight, [], [], "Safety preflight contains critical blockers.");
        }

        var transactionId = Guid.NewGuid();
        var createdUtc = _timeProvider.GetUtcNow();
        // Planned routes come from the preflight's RoutesToAdd, not from the plan itself, and each
        // is stamped with the new transaction id so ownership can be traced back to it.
        var transaction = new RouteTransaction(
            RouteTransaction.CurrentSchemaVersion,
            transactionId,
            plan.PlanId,
            createdUtc,
            RouteTransactionState.Prepared,
            [.. preflight.RoutesToAdd.Select(route => route with { TransactionId = transactionId })],
            []);

        // Prepared is journaled before Applying, so a crash at any point leaves a record with a
        // non-terminal state that RecoverAsync will pick up.
        await _journal.SaveAsync(transaction, cancellationToken).ConfigureAwait(false);
        transaction = transaction with { State = RouteTransactionState.Applying };
        await _journal.SaveAsync(transaction, cancellationToken).ConfigureAwait(false);

        var verifications = new List<RouteVerificationResult>();
        foreach (var route in transaction.PlannedRoutes)
        {
            // If nothing has been created yet, cancellation surfaces as an
            // OperationCanceledException. Once any route exists, the method rolls back instead,
            // using CancellationToken.None so cleanup cannot be cut short.
            if (cancellationToken.IsCancellationRequested)
            {
                if (transaction.SuccessfullyCreatedRoutes.Count == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                return await FailAndRollbackAsync(
                    transaction with { FailedRoute = route, FailureMessage = "Route application was cancelled." },
                    preflight,
                    verifications,
                    "Route application was cancelled.",
                    CancellationToken.None).ConfigureAwait(false);
            }

            // Write-ahead step: the pending ownership record is journaled before the native
            // create. A stop between here and the create's confirmation leaves a record that
            // rollback treats as intent only.
            var pendingOwnership = RouteOwnershipRecord.FromPlannedRoute(route, transactionId, _timeProvider.GetUtcNow());
            transaction = transaction with { PendingRoute = pendingOwnership };
            try
            {
                await _journal.SaveAsync(transaction, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // The pending record stays on the transaction, so rollback inspects it. If a route
                // with that key exists, it is reported as ambiguous rather than deleted.
                return await FailAndRollbackAsync(
                    transaction with { FailedRoute = route, FailureMessage = exception.Message },
                    preflight,
                    verifications,
                    "Write-ahead transaction journal update failed: " + exception.Message,
                    CancellationToken.None).ConfigureAwait(false);
            }

            RouteWriteResult write;
            try
            {
                write = await _mutationExecutor.CreateAsync(route, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // When the create throws or reports failure, the pending record is cleared.
                // Rollback then considers only routes confirmed in earlier iterations.
                return await FailAndRollbackAsync(
                    transaction with { PendingRoute = null, FailedRoute = route, FailureMessage = exception.Message },
                    preflight,
                    verifications,
                    "Route writer threw: " + exception.Message,
                    CancellationToken.None).ConfigureAwait(false);
            }

            if (!write.Succeeded)
            {
                return await FailAndRollbackAsync(
                    transaction with { PendingRoute = null, FailedRoute = route, FailureMessage = write.Error },
                    preflight,
                    verifications,
                    write.Error ?? "Native route creation failed.",
                    CancellationToken.None).ConfigureAwait(false);
            }

            try
            {
                // API success is journaled before verification, so if anything after this point
                // fails, rollback holds durable evidence that the route was created here.
                pendingOwnership = pendingOwnership.ConfirmCreateApi();
                transaction = transaction with { PendingRoute = pendingOwnership };
                await _journal.SaveAsync(transaction, CancellationToken.None).ConfigureAwait(false);

                var observed = FindExact(_snapshotProvider.Capture(), pendingOwnership);
                // Verification first assumes the result from the exact-match lookup. When a route
                // is observed, the ownership record is upgraded with it and the result is rebuilt
                // with that record and no message.
                var verification = new RouteVerificationResult(
                    pendingOwnership,
                    observed is not null,
                    observed is null ? "Created route was not present with the expected key and metric." : null);
                if (observed is not null)
                {
                    pendingOwnership = pendingOwnership.ConfirmObserved(observed);
                    verification = new RouteVerificationResult(pendingOwnership, true);
                }

                // The route is recorded as created even when verification failed, so the rollback
                // triggered just below still tries to remove it.
                transaction = transaction with
                {
                    SuccessfullyCreatedRoutes = [.. transaction.SuccessfullyCreatedRoutes, pendingOwnership],
                    PendingRoute = null
                };
                await _journal.SaveAsync(transaction, CancellationToken.None).ConfigureAwait(false);
                verifications.Add(verification);
                if (!verification.ExactRoutePresent)
                {
                    return await FailAndRollbackAsync(
                        transaction with { FailedRoute = route, FailureMessage = verification.Message },
                        preflight,
                        verifications,
                        verification.Message ?? "Created route could not be verified.",
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                return await FailAndRollbackAsync(
                    transaction with { FailedRoute = route, FailureMessage = exception.Message },
                    preflight,
                    verifications,
                    "Post-create journal or verification failed: " + exception.Message,
                    CancellationToken.None).ConfigureAwait(false);
            }
        }

        // Cancellation that arrives after the last route still rolls back every created route
        // instead of committing Active.
        if (cancellationToken.IsCancellationRequested)
        {
            return await FailAndRollbackAsync(
                transaction with { FailureMessage = "Route application was cancelled." },
                preflight,
                verifications,
                "Route application was cancelled.",
                CancellationToken.None).ConfigureAwait(false);
        }

        // Active is reached only when every planned route was created and verified. If RoutesToAdd
        // is empty, the transaction goes straight from Applying to Active with no route changes.
        transaction = transaction with { State = RouteTransactionState.Active };
        try
        {
            await _journal.SaveAsync(transaction, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            return await FailAndRollbackAsync(
                transaction with { FailureMessage = exception.Message },
                preflight,
                verifications,
                "Final transaction journal update failed: " + exception.Message,
                CancellationToken.None).ConfigureAwait(false);
        }

        // On success the removals list is empty and the error is null.
        return new RouteApplyResult(
            transactionId,
            true,
            transaction.State,
            preflight,
            verifications,
            [],
            null);
    }

    /// <summary>
    /// An unknown id throws. A transaction already RolledBack or Recovered is reported as succeeded
    /// without touching any route, so repeated calls are harmless.
    /// </summary>
    public async Task<RouteRollbackResult> RollbackAsync(Guid transactionId, CancellationToken cancellationToken = default)
    {
        await using var operationLock = await AcquireOperationLockAsync(cancellationToken).ConfigureAwait(false);
        var transaction = await _journal.LoadAsync(transactionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Route transaction '{transactionId}' was not found.");
        if (transaction.State is RouteTransactionState.RolledBack or RouteTransactionState.Recovered)
        {
            return new RouteRollbackResult(transactionId, true, transaction.State, [], [], null);
        }

        // Cancellation is honoured only up to this point. Once removal starts it runs to
        // completion under CancellationToken.None.
        cancellationToken.ThrowIfCancellationRequested();
        return await RollbackInternalAsync(transaction, false, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Rolls back every non-terminal transaction, including Active ones, in the journal's order,
    /// and marks each success as Recovered. Cancellation is checked between transactions but never
    /// within one.
    /// </summary>
    public async Task<IReadOnlyList<RouteRollbackResult>> RecoverAsync(CancellationToken cancellationToken = default)
    {
        await using var operationLock = await AcquireOperationLockAsync(cancellationToken).ConfigureAwait(false);
        var transactions = await _journal.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<RouteRollbackResult>();
        foreach (var transaction in transactions.Where(transaction =>
                     transaction.State is not RouteTransactionState.RolledBack and not RouteTransactionState.Recovered))
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await RollbackInternalAsync(transaction, true, CancellationToken.None).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// Rollback for a failed apply. The final state is always Failed, even when every owned route
    /// was removed, and journal save errors are appended to the message instead of being thrown.
    /// </summary>
    private async Task<RouteApplyResult> FailAndRollbackAsync(
        RouteTransaction transaction,
        RoutingPreflightResult preflight,
        IReadOnlyList<RouteVerificationResult> verifications,
        string error,
        CancellationToken cancellationToken)
    {
        transaction = transaction with { State = RouteTransactionState.RollingBack };
        var failureMessage = error;
        try
        {
            await _journal.SaveAsync(transaction, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failureMessage += " Could not persist RollingBack state: " + exception.Message;
        }

        var (removals, conflicts) = await RemoveOwnedRoutesAsync(transaction, cancellationToken).ConfigureAwait(false);
        // Success needs every removal to be Removed or AlreadyAbsent and no Critical conflict. For
        // example, one route removed and one already absent succeeds; one route left for a manual
        // ownership decision makes the rollback incomplete.
        var succeeded = removals.All(removal => removal.Removed || removal.AlreadyAbsent)
            && conflicts.All(conflict => conflict.Severity != RouteConflictSeverity.Critical);
        var criticalConflict = conflicts.Any(conflict => conflict.Severity == RouteConflictSeverity.Critical);
        // The pending record is kept only when some critical conflict exists, so the journal still
        // names the route that may need a manual decision.
        transaction = transaction with
        {
            State = RouteTransactionState.Failed,
            PendingRoute = criticalConflict ? transaction.PendingRoute : null,
            FailureMessage = succeeded ? failureMessage : failureMessage + " Rollback was incomplete.",
            CompletedUtc = _timeProvider.GetUtcNow()
        };
        try
        {
            await _journal.SaveAsync(transaction, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A failed final save only changes the returned message; the result still reports
            // Failed.
            transaction = transaction with
            {
                FailureMessage = transaction.FailureMessage + " Could not persist terminal Failed state: " + exception.Message
            };
        }

        return new RouteApplyResult(
            transaction.TransactionId,
            false,
            RouteTransactionState.Failed,
            preflight,
            verifications,
            removals,
            transaction.FailureMessage);
    }

    /// <summary>
    /// Shared by explicit rollback and recovery. Success ends in RolledBack, or Recovered when
    /// recovered is true, and any incomplete removal ends in Failed with a generic message
    /// replacing the earlier one.
    /// </summary>
    private async Task<RouteRollbackResult> RollbackInternalAsync(
        RouteTransaction transaction,
        bool recovered,
        CancellationToken cancellationToken)
    {
        transaction = transaction with { State = RouteTransactionState.RollingBack };
        string? journalError = null;
        try
        {
            await _journal.SaveAsync(transaction, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            journalError = "Could not persist RollingBack state: " + exception.Message;
        }

        var (removals, conflicts) = await RemoveOwnedRoutesAsync(transaction, cancellationToken).ConfigureAwait(false);
        var succeeded = removals.All(removal => removal.Removed || removal.AlreadyAbsent)
            && conflicts.All(conflict => conflict.Severity != RouteConflictSeverity.Critical);
        // The nested conditional chooses Recovered or RolledBack only when removal succeeded;
        // otherwise the state is Failed.
        var finalState = succeeded
            ? recovered ? RouteTransactionState.Recovered : RouteTransactionState.RolledBack
            : RouteTransactionState.Failed;
        var criticalConflict = conflicts.Any(conflict => conflict.Severity == RouteConflictSeverity.Critical);
        transaction = transaction with
        {
            State = finalState,
            PendingRoute = criticalConflict ? transaction.PendingRoute : null,
            FailureMessage = succeeded ? transaction.FailureMessage : "One or more owned routes could not be safely removed.",
            CompletedUtc = _timeProvider.GetUtcNow()
        };

        try
        {
            await _journal.SaveAsync(transaction, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // When both saves fail, both messages are kept, with the RollingBack error first.
            journalError = string.IsNullOrEmpty(journalError)
                ? $"Could not persist terminal {finalState} state: {exception.Message}"
                : $"{journalError} Could not persist terminal {finalState} state: {exception.Message}";
        }

        // Any journal save error makes the result report failure with state Failed, regardless of
        // removal outcome, and the message holds only the journal errors.
        if (journalError is not null)
        {
            return new RouteRollbackResult(transaction.TransactionId, false, RouteTransactionState.Failed, removals, conflicts, journalError);
        }

        return new RouteRollbackResult(transaction.TransactionId, succeeded, finalState, removals, conflicts, transaction.FailureMessage);
    }

    private async Task<(IReadOnlyList<RouteRemovalResult> Removals, IReadOnlyList<RouteConflict> Conflicts)> RemoveOwnedRoutesAsync(
        RouteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Collects the confirmed routes plus the pending one, keeps the first record per identity,
        // and reverses the list so the newest route is removed first. For example, created [A, B]
        // plus a pending record with B's identity gives [A, B] and then [B, A].
        var ownerships = transaction.SuccessfullyCreatedRoutes
            .Concat(transaction.PendingRoute is null ? [] : [transaction.PendingRoute])
            .DistinctBy(static record => record.Identity, StringComparer.Ordinal)
            .Reverse()
            .ToArray();

        var removals = new List<RouteRemovalResult>(ownerships.Length);
        var conflicts = new List<RouteConflict>();
        foreach (var ownership in ownerships)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh snapshot is taken for each record because earlier deletions in this loop
            // change the route table.
            var snapshot = _snapshotProvider.Capture();
            // A record holding only create intent has no proof that this transaction made the
            // route. A route with the same Windows key is therefore left in place and flagged as
            // critical, and no match means the route is treated as already absent.
            if (ownership.Evidence == RouteOwnershipEvidence.CreateIntent)
            {
                var candidate = snapshot.Routes.IPv4.FirstOrDefault(route => RouteOwnershipMatcher.IsWindowsRouteKeyMatch(route, ownership));
                if (candidate is null)
                {
                    removals.Add(new RouteRemovalResult(ownership, false, true));
                    continue;
                }

                conflicts.Add(new RouteConflict(
                    "AmbiguousPendingRoute",
                    RouteConflictSeverity.Critical,
                    $"Create intent for {ownership.DestinationPrefix} has no durable API-success evidence; the matching route was not deleted.",
                    ExistingRoute: candidate));
                removals.Add(new RouteRemovalResult(ownership, false, false, "Manual ownership decision required."));
                continue;
            }
            // Deletion requires an exact match. A different route on the same prefix is reported
            // as changed and kept, while no route on that prefix counts as already absent.
            var exact = snapshot.Routes.IPv4.FirstOrDefault(route => RouteOwnershipMatcher.IsExactMatch(route, ownership));
            if (exact is null)
            {
                var conflicting = snapshot.Routes.IPv4.FirstOrDefault(route => route.DestinationPrefix == ownership.DestinationPrefix);
                if (conflicting is not null)
                {
                    conflicts.Add(new RouteConflict(
                        "OwnedRouteChanged",
                        RouteConflictSeverity.Critical,
                        $"Route {ownership.DestinationPrefix} no longer matches its ownership record and was not deleted.",
                        ExistingRoute: conflicting));
                    removals.Add(new RouteRemovalResult(ownership, false, false, "Current route differs from ownership record."));
                }
                else
                {
                    removals.Add(new RouteRemovalResult(ownership, false, true));
                }
                continue;
            }

            // The delete ignores the caller's token so that one native deletion is never abandoned
            // halfway.
            var write = await _mutationExecutor.DeleteAsync(ownership, CancellationToken.None).ConfigureAwait(false);
            if (!write.Succeeded)
            {
                // After a failed delete, the route is checked again by Windows key. If it has gone
                // anyway, it counts as already absent; if it remains, the writer's error is
                // recorded without adding a conflict.
                var stillPresent = _snapshotProvider.Capture().Routes.IPv4.Any(route => RouteOwnershipMatcher.IsWindowsRouteKeyMatch(route, ownership));
                removals.Add(stillPresent
                    ? new RouteRemovalResult(ownership, false, false, write.Error)
                    : new RouteRemovalResult(ownership, false, true));
                continue;
            }

            // A successful delete is confirmed with a new snapshot. The same key still present, or
            // present again, is treated as a critical conflict rather than a removal.
            var postSnapshot = _snapshotProvider.Capture();
            var stillExact = postSnapshot.Routes.IPv4.FirstOrDefault(route => RouteOwnershipMatcher.IsWindowsRouteKeyMatch(route, ownership));
            if (stillExact is not null)
            {
                conflicts.Add(new RouteConflict(
                    "RoutePresentAfterDelete",
                    RouteConflictSeverity.Critical,
                    $"Windows route key {ownership.WindowsRouteKey} is still present or was replaced after deletion.",
                    ExistingRoute: stillExact));
                removals.Add(new RouteRemovalResult(ownership, false, false, "Route key remained or reappeared after native deletion."));
            }
            else
            {
                removals.Add(new RouteRemovalResult(ownership, true, false));
            }
        }

        return (removals, conflicts);
    }

    /// <summary>
    /// Used only to confirm a route right after it was created.
    /// </summary>
    private static NetworkRoute? FindExact(NetworkSnapshot snapshot, RouteOwnershipRecord ownership) =>
        snapshot.Routes.IPv4.FirstOrDefault(route => RouteOwnershipMatcher.IsExactMatch(route, ownership));

    /// <summary>
    /// Mutual exclusion exists only when the journal also implements the lock interface; otherwise
    /// a no-op disposable is returned and calls are not serialized.
    /// </summary>
    private ValueTask<IAsyncDisposable> AcquireOperationLockAsync(CancellationToken cancellationToken)
    {
        return _journal is IRouteTransactionOperationLock operationLock
            ? operationLock.AcquireAsync(cancellationToken)
            : ValueTask.FromResult<IAsyncDisposable>(NoopAsyncDisposable.Instance);
    }

    private sealed class NoopAsyncDisposable : IAsyncDisposable
    {
        /// <summary>
        /// One shared instance serves every call, since disposing it does nothing.
        /// </summary>
        internal static NoopAsyncDisposable Instance { get; } = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
