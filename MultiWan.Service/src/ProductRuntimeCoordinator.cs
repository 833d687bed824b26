/*
 * Coordinates the multi-WAN runtime by keeping a product state machine in step with the routing
 * layer's journal and driving enable, disable, recovery, controlled shutdown and network-change
 * handling through routing operations. Every public operation runs behind one async lock. Most of
 * them first synchronize the state machine from the routing status on first use, then evaluate a
 * fresh network snapshot with the safety and health evaluators and fire triggers before and after
 * each routing call. The shared fields (previous snapshot, health, selected links, safety, reason,
 * message, last error) are changed only while that lock is held. Status DTOs combine these fields
 * with a fresh routing status query.
 */
using MultiWan.Contracts;
using MultiWan.Core;
using MultiWan.Core.Product;
using MultiWan.Core.Routing;

namespace MultiWan.Service;

/// <summary>
/// Disposable only to release the semaphore; once disposed, any further operation fails when it
/// tries to acquire the lock.
/// </summary>
public sealed class ProductRuntimeCoordinator : IDisposable
{
    private readonly IProductRoutingOperations _routing;
    private readonly IReachabilityStatusProvider? _reachability;
    /// <summary>
    /// Single-slot async lock around every public operation. It is not reentrant, so helpers with
    /// the Locked suffix assume the caller already holds it and must never acquire it again.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    private readonly RuntimeStateMachine _stateMachine = new();
    /// <summary>
    /// Last evaluated snapshot. The health evaluator compares against it, reachability topology
    /// diffs against it, and ToDto reads addresses from it; null until the first evaluation, so
    /// earlier link DTOs carry empty address lists.
    /// </summary>
    private NetworkSnapshot? _previousSnapshot;
    /// <summary>
    /// Per-interface health from the latest evaluation; empty until a snapshot has been evaluated,
    /// so status built before that lists no links.
    /// </summary>
    private IReadOnlyList<LinkHealth> _health = Array.Empty<LinkHealth>();
    /// <summary>
    /// Interface identities of the links routing is using, compared ordinally. Rebuilt from the
    /// routing journal on synchronization and emptied after a successful disable or recovery.
    /// </summary>
    private IReadOnlyList<string> _selectedLinks = Array.Empty<string>();
    /// <summary>
    /// Null means no current error. ClearResolvedCurrentError wipes it on every status build unless
    /// recovery is pending, the journal is unverified or safety is blocked.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// Reason code and message reported before synchronization; EnsureSynchronizedLockedAsync
    /// overwrites both.
    /// </summary>
    private string _reasonCode = "serviceStarting";
    private string _message = "Service state is being synchronized.";
    /// <summary>
    /// Set once and never reset, so the state machine is initialized from the routing journal only
    /// on the first synchronizing operation.
    /// </summary>
    private bool _synchronized;
    /// <summary>
    /// Default safety result with no findings, reported by status until a snapshot evaluation
    /// replaces it.
    /// </summary>
    private NetworkSafetyResult _safety = new(Ipv6ProductStatus.NotApplicable, false, "Windows-managed", []);
    private DateTimeOffset? _lastNetworkEvaluationUtc;

    /// <summary>
    /// The reachability provider is optional; without it topology resets are skipped and health
    /// evaluation receives null as the current reachability.
    /// </summary>
    public ProductRuntimeCoordinator(IProductRoutingOperations routing, IReachabilityStatusProvider? reachability = null)
    {
        _routing = routing;
        _reachability = reachability;
    }

    /// <summary>
    /// Besides returning status, this re-evaluates health and safety, replaces the previous
    /// snapshot and can fire HealthDegraded or HealthRecovered, so a read also moves the state
    /// machine.
    /// </summary>
    public async Task<RuntimeStatusDto> GetStatusAsync(CancellationToken cancellationToken)
    {
        // If the wait is cancelled it throws before the try block, so Release is never called for
        // a slot that was not taken; every public method follows this pattern.
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureSynchronizedLockedAsync(cancellationToken).ConfigureAwait(false);
            return await RefreshStatusLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    public async Task<IReadOnlyList<LinkDto>> GetLinksAsync(CancellationToken cancellationToken)
    {
        // Goes through the full status refresh instead of taking the lock again, since the
        // semaphore is not reentrant.
        return (await GetStatusAsync(cancellationToken).ConfigureAwait(false)).Links;
    }

    /// <summary>
    /// Does not synchronize first, so before any other operation has run the selected-link list is
    /// still empty. The snapshot captured here is not stored as the previous snapshot.
    /// </summary>
    public async Task<ConnectionAnalysisDto> AnalyzeConnectionsAsync(
        ConnectionSnapshot connections,
        CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var analysis = ConnectivityAnalyzer.Analyze(_routing.CaptureSnapshot(), _selectedLinks, connections);
            // Each finding is flattened into one string, "code: message", with " [link id]"
            // appended only when the finding names an interface.
            return new ConnectionAnalysisDto(
                analysis.Summary,
                [.. analysis.Findings.Select(finding =>
                    finding.Code + ": " + finding.Message +
                    (finding.InterfaceIdentity is null
                        ? ""
                        : " [link " + finding.InterfaceIdentity + "]"))],
                [.. analysis.Links.Select(link => new LinkConnectionAnalysisDto(
                    link.InterfaceIdentity, link.Ipv6Readiness, link.Ipv4Connections, link.Ipv6Connections))]);
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Activates multi-WAN for the requested links. It is allowed only from Inactive, validates the
    /// request, checks safety and health, converts weights, and fires Activate before the routing
    /// call so the catch blocks can tell whether routing was reached.
    /// </summary>
    public async Task<EnableResponse> EnableAsync(EnableRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureSynchronizedLockedAsync(cancellationToken).ConfigureAwait(false);
            // RecoveryRequired, Active and other states are rejected here; a leftover transaction
            // has to go through RecoverAsync or DisableAsync first.
            if (_stateMachine.State != ProductRuntimeState.Inactive)
            {
                throw new InvalidOperationException(
                    $"Enable requires Inactive state; current state is {_stateMachine.State}.");
            }

            // Example: weights 3 and 0 fail the positive-weight check, and identities "A" and "A"
            // fail the ordinal distinct count. "A" and "a" count as distinct.
            if (request.Links.Count < 2 || request.Links.Any(link => link.Weight <= 0) ||
                request.Links.Select(link => link.InterfaceIdentity).Distinct(StringComparer.Ordinal).Count() != request.Links.Count)
            {
                throw new InvalidOperationException("Enable requires at least two unique links with positive weights.");
            }

            // One snapshot feeds both the safety and health evaluation and becomes the previous
            // snapshot only after activation succeeds.
            var snapshot = _routing.CaptureSnapshot();
            // Safety is evaluated against the requested links rather than the current selection.
            // It is stored before the blocked check, so a later status shows the blocking result.
            _safety = NetworkSafetyEvaluator.Evaluate(
                snapshot,
                request.Links.Select(link => link.InterfaceIdentity).ToArray());
            // A blocked result is expected to carry at least one Critical-severity finding; First
            // throws if it does not.
            if (_safety.IsBlocked)
            {
                throw new InvalidOperationException(
                    _safety.Findings.First(finding => finding.Severity == SafetySeverity.Critical).Message);
            }

            // Health is computed against the snapshot from the previous evaluation, which is still
            // unchanged at this point. The reachability argument is null and the provider's
            // current value goes last.
            _health = LinkHealthEvaluator.Evaluate(
                snapshot,
                _previousSnapshot,
                reachability: null,
                _reachability?.Current);
            var links = _routing.GetLinks();
            var selections = new List<MultiWanLinkSelection>();
            foreach (var requested in request.Links)
            {
                // SingleOrDefault also throws if two routing links share the identity. Either way
                // the exception is recorded by the general catch while the state is still
                // Inactive.
                var candidate = links.SingleOrDefault(item =>
                    string.Equals(item.Link.Identity, requested.InterfaceIdentity, StringComparison.Ordinal))
                    ?? throw new InvalidOperationException("Link " + requested.InterfaceIdentity + " is unavailable.");
                // Single throws when the health list has no entry, or several, for the requested
                // identity.
                var health = _health.Single(item => item.InterfaceIdentity == requested.InterfaceIdentity);
                // Ready keeps the requested weight, Degraded halves it and any other state rejects
                // the link; see EffectiveWeight.
                var effectiveWeight = EffectiveWeight(health.State, requested.Weight);
                if (effectiveWeight is null)
                {
                    throw new InvalidOperationException(
                        "Link " + candidate.Link.FriendlyName + " cannot be selected: " + health.Reason);
                }
                selections.Add(new MultiWanLinkSelection(candidate.Link, effectiveWeight.Value));
            }

            _stateMachine.Fire(RuntimeTrigger.Activate, "Enable requested through versioned service contract.");
            // Selections keep the request's order and carry the effective weights, not the
            // requested ones.
            var activation = await _routing.EnableAsync(selections, cancellationToken).ConfigureAwait(false);
            if (!activation.Succeeded)
            {
                _lastError = activation.Error ?? "Routing activation failed.";
                // Failed or RollingBack means routes may be partly applied, so the state goes to
                // RecoveryRequired; any other failed transaction state only fires Fail. The
                // rethrown exception then reaches the general catch, which fires Fail only if the
                // state is still Activating.
                _stateMachine.Fire(
                    activation.State is RouteTransactionState.Failed
                        or RouteTransactionState.RollingBack
                            ? RuntimeTrigger.RecoveryRequired
                            : RuntimeTrigger.Fail,
                    _lastError);
                throw new InvalidOperationException(_lastError);
            }

            // Records identities only after routing succeeded, so a failed enable keeps the
            // previous selection.
            _selectedLinks = [.. request.Links.Select(link => link.InterfaceIdentity)];
            _lastError = null;
            _reasonCode = "activationSucceeded";
            _message = "Routing transaction applied and verified.";
            // A link admitted as Degraded, with its weight halved, makes the whole activation
            // Degraded instead of Active.
            _stateMachine.Fire(
                selections.Any(selection =>
                    _health.Single(health => health.InterfaceIdentity == selection.Link.Identity).State
                        == LinkHealthState.Degraded)
                    ? RuntimeTrigger.ActivationDegraded
                    : RuntimeTrigger.ActivationSucceeded,
                "Routing transaction applied and verified.");
            // Stored only on success; after a failure the next health evaluation still compares
            // against the older snapshot.
            _previousSnapshot = snapshot;
            // The response status reuses the health just computed and does not evaluate a new
            // snapshot.
            return new EnableResponse(true, await BuildStatusLockedAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Validation and safety failures arrive here before Activate was fired, so they only
            // set the error and the state stays Inactive.
            _lastError = exception.Message;
            if (_stateMachine.State == ProductRuntimeState.Activating)
            {
                _stateMachine.Fire(RuntimeTrigger.Fail, exception.Message);
            }
            throw;
        }
        catch (OperationCanceledException) when (_stateMachine.State == ProductRuntimeState.Activating)
        {
            // A cancelled routing call may have journaled or applied part of the transaction.
            _lastError = "Routing activation was cancelled.";
            // Cancellation before Activate, for example during synchronization, skips this filter
            // and propagates with no state change.
            _stateMachine.Fire(RuntimeTrigger.RecoveryRequired, _lastError);
            throw;
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Asks routing to disable even when the product state is Inactive or RecoveryRequired, reports
    /// routing failure in the response instead of throwing, and moves to RecoveryRequired on
    /// failure.
    /// </summary>
    public async Task<DisableResponse> DisableAsync(DisableRequest request, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureSynchronizedLockedAsync(cancellationToken).ConfigureAwait(false);
            // Disable is also attempted from other states, such as after recovery left routes
            // behind; only Active or Degraded have a Deactivate transition to fire.
            if (_stateMachine.State is ProductRuntimeState.Active or ProductRuntimeState.Degraded)
            {
                _stateMachine.Fire(RuntimeTrigger.Deactivate, request.Reason);
            }

            // A failed disable keeps the selected links, so later status still shows which links
            // the remaining routes belong to.
            var result = await _routing.DisableAsync(cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                _lastError = result.Message;
                _stateMachine.Fire(RuntimeTrigger.RecoveryRequired, result.Message);
                return new DisableResponse(false, await BuildStatusLockedAsync(cancellationToken).ConfigureAwait(false));
            }

            // Only fires the success transition if this call entered Deactivating; disabling from
            // Inactive just reports success.
            if (_stateMachine.State == ProductRuntimeState.Deactivating)
            {
                _stateMachine.Fire(RuntimeTrigger.DeactivationSucceeded, result.Message);
            }

            // Cleared only after routing reports success; the message from routing becomes the
            // status message.
            _selectedLinks = [];
            _lastError = null;
            _reasonCode = "inactive";
            _message = result.Message;
            return new DisableResponse(true, await BuildStatusLockedAsync(cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Runs routing recovery from any state. Success leaves the state after RecoverySucceeded with
    /// an empty selection; a failure returns to RecoveryRequired with the first failing result's
    /// error.
    /// </summary>
    public async Task<RecoverResponse> RecoverAsync(RecoverRequest request, CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureSynchronizedLockedAsync(cancellationToken).ConfigureAwait(false);
            // Forces RecoveryRequired first, because Recover is fired next in every case
            // and expects that state as its source.
            if (_stateMachine.State != ProductRuntimeState.RecoveryRequired)
            {
                _stateMachine.Fire(
                    RuntimeTrigger.RecoveryRequired,
                    "Recovery reconciles unfinished route transactions.");
            }
            _stateMachine.Fire(RuntimeTrigger.Recover, request.Reason);
            var results = await _routing.RecoverAsync(cancellationToken).ConfigureAwait(false);
            // All is true for an empty result list, so a recovery with nothing to reconcile counts
            // as success.
            var recovered = results.All(result => result.Succeeded);
            if (recovered)
            {
                _stateMachine.Fire(RuntimeTrigger.RecoverySucceeded, "All recoverable owned routes were reconciled.");
                _selectedLinks = [];
                _lastError = null;
                _reasonCode = "recoverySucceeded";
                _message = "All recoverable owned routes were reconciled.";
            }
            else
            {
                // First cannot fail here, because All returned false and so at least one result
                // did not succeed.
                _lastError = results.First(result => !result.Succeeded).Error ?? "Recovery was incomplete.";
                _stateMachine.Fire(RuntimeTrigger.RecoveryRequired, _lastError);
            }
            return new RecoverResponse(recovered, await BuildStatusLockedAsync(cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Decides what to do from the routing layer's live state rather than the product state. An
    /// inactive routing state is left alone, Active or Degraded is rolled back with a disable, and
    /// anything else goes through journal recovery.
    /// </summary>
    public async Task<ControlledShutdownResult> ShutdownAsync(CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureSynchronizedLockedAsync(cancellationToken).ConfigureAwait(false);
            var current = await _routing.GetRoutingStatusAsync(cancellationToken).ConfigureAwait(false);
            if (current.State == MultiWanActivityState.Inactive)
            {
                // No state change. The two flags are false and true here, versus true and true
                // after a successful rollback or recovery and true and false when it fails.
                return new ControlledShutdownResult(_stateMachine.State, false, true, "Multi-WAN is already inactive.");
            }

            if (current.State is MultiWanActivityState.Active or MultiWanActivityState.Degraded)
            {
                // The product state may disagree with routing, for example after a failed
                // recovery. Deactivate is fired only where that transition exists, and
                // DeactivationSucceeded below only if Deactivating was reached.
                if (_stateMachine.State is ProductRuntimeState.Active or ProductRuntimeState.Degraded)
                {
                    _stateMachine.Fire(
                        RuntimeTrigger.Deactivate,
                        "Controlled service stop requested exact owned-route rollback.");
                }

                var disabled = await _routing.DisableAsync(cancellationToken).ConfigureAwait(false);
                if (disabled.Succeeded)
                {
                    if (_stateMachine.State == ProductRuntimeState.Deactivating)
                    {
                        _stateMachine.Fire(RuntimeTrigger.DeactivationSucceeded, disabled.Message);
                    }

                    _selectedLinks = [];
                    _lastError = null;
                    _reasonCode = "controlledStopDisabled";
                    _message = disabled.Message;
                    return new ControlledShutdownResult(_stateMachine.State, true, true, disabled.Message);
                }

                _lastError = disabled.Message;
                _stateMachine.Fire(RuntimeTrigger.RecoveryRequired, disabled.Message);
                return new ControlledShutdownResult(_stateMachine.State, true, false, disabled.Message);
            }

            // Any routing state other than Inactive, Active or Degraded is treated as an
            // unfinished journal and recovered.
            _stateMachine.Fire(
                RuntimeTrigger.RecoveryRequired,
                "Controlled stop found unfinished routing journal state.");
            var results = await _routing.RecoverAsync(cancellationToken).ConfigureAwait(false);
            if (results.All(result => result.Succeeded))
            {
                // Recover and RecoverySucceeded are fired only after recovery has already
                // succeeded, so a failure here leaves the state at RecoveryRequired.
                _stateMachine.Fire(
                    RuntimeTrigger.Recover,
                    "Controlled stop is reconciling unfinished owned-route state.");
                _stateMachine.Fire(
                    RuntimeTrigger.RecoverySucceeded,
                    "Controlled stop reconciled all recoverable owned routes.");
                _selectedLinks = [];
                _lastError = null;
                _reasonCode = "controlledStopRecovered";
                _message = "Controlled stop reconciled all recoverable owned routes.";
                return new ControlledShutdownResult(_stateMachine.State, true, true, _message);
            }

            // FirstOrDefault plus a fallback message covers a failed result whose Error is null.
            _lastError = results.FirstOrDefault(result => !result.Succeeded)?.Error
                ?? "Controlled stop recovery was incomplete.";
            _stateMachine.Fire(RuntimeTrigger.RecoveryRequired, _lastError);
            return new ControlledShutdownResult(_stateMachine.State, true, false, _lastError);
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Re-evaluates the network after a change. In Active or Degraded it rolls owned routes back
    /// when routing integrity, a safety conflict or a lost selected link calls for it, marks
    /// degradation, or returns to Active when all selected links are Ready again.
    /// </summary>
    public async Task HandleNetworkChangeAsync(CancellationToken cancellationToken)
    {
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureSynchronizedLockedAsync(cancellationToken).ConfigureAwait(false);
            var current = _routing.CaptureSnapshot();
            // Must run before the previous snapshot is replaced, because the topology diff
            // compares the stored snapshot with this one.
            ResetReachabilityForTopologyChange(current);
            // Safety is evaluated against the links currently selected, so with no selection it
            // judges only the snapshot itself.
            _safety = NetworkSafetyEvaluator.Evaluate(current, _selectedLinks);
            _health = LinkHealthEvaluator.Evaluate(
                current,
                _previousSnapshot,
                reachability: null,
                _reachability?.Current);
            _previousSnapshot = current;
            _lastNetworkEvaluationUtc = DateTimeOffset.UtcNow;
            if (_stateMachine.State is ProductRuntimeState.Active or ProductRuntimeState.Degraded)
            {
                // Both the routing integrity status and the active conflict check are queried
                // before deciding, and any single condition below triggers the rollback.
                var integrity = await _routing.GetRoutingStatusAsync(cancellationToken).ConfigureAwait(false);
                var conflict = await _routing.FindActiveSafetyConflictAsync(cancellationToken).ConfigureAwait(false);
                if (integrity.State is MultiWanActivityState.Degraded
                    or MultiWanActivityState.Conflict
                    or MultiWanActivityState.RecoveryRequired
                    || conflict is not null
                    || _safety.IsBlocked)
                {
                    var safetyFinding = _safety.Findings
                        .FirstOrDefault(finding => finding.Severity == SafetySeverity.Critical);
                    // Precedence: the conflict's code, then the first Critical safety finding,
                    // then a generic code. The message follows the same order and falls back to
                    // the integrity message.
                    _reasonCode = conflict?.Code ?? safetyFinding?.Code ?? "activeIntegrityFailed";
                    _message = conflict?.Message ?? safetyFinding?.Message ?? integrity.Message;
                    // Degraded is passed through on the way to Deactivating, because Deactivate
                    // is only fired from Active or Degraded.
                    if (_stateMachine.State == ProductRuntimeState.Active)
                    {
                        _stateMachine.Fire(RuntimeTrigger.HealthDegraded, integrity.Message);
                    }

                    _stateMachine.Fire(RuntimeTrigger.Deactivate, "Fail-safe rollback after owned-route or interface integrity drift.");
                    // On success the reason code and message keep the drift explanation set above,
                    // so status shows why routes were removed.
                    var rollback = await _routing.DisableAsync(cancellationToken).ConfigureAwait(false);
                    if (rollback.Succeeded)
                    {
                        _stateMachine.Fire(RuntimeTrigger.DeactivationSucceeded, rollback.Message);
                        _selectedLinks = [];
                        _lastError = null;
                    }
                    else
                    {
                        _lastError = rollback.Message;
                        _stateMachine.Fire(RuntimeTrigger.RecoveryRequired, rollback.Message);
                    }
                    return;
                }

                // Health entries for the selected links only. A selected link with no entry in the
                // new health list is simply absent, not counted as unavailable.
                var selectedHealth = _health.Where(health => _selectedLinks.Contains(
                    health.InterfaceIdentity,
                    StringComparer.Ordinal)).ToArray();
                // A selected link that is unavailable leaves routes pointing at a
                // missing link, so the owned routes are rolled back and normal Windows routing
                // takes over.
                if (selectedHealth.Any(health =>
                    health.State is LinkHealthState.Unavailable))
                {
                    if (_stateMachine.State == ProductRuntimeState.Active)
                    {
                        _stateMachine.Fire(
                            RuntimeTrigger.HealthDegraded,
                            "A selected link became unavailable; starting fail-safe disable.");
                    }

                    _stateMachine.Fire(
                        RuntimeTrigger.Deactivate,
                        "Fail-safe rollback prevents stale prefix routes after link loss.");
                    var lossRollback = await _routing.DisableAsync(cancellationToken).ConfigureAwait(false);
                    if (lossRollback.Succeeded)
                    {
                        _stateMachine.Fire(
                            RuntimeTrigger.DeactivationSucceeded,
                            "Owned routes removed after link loss; normal Windows routing remains.");
                        _selectedLinks = [];
                        _lastError = null;
                    }
                    else
                    {
                        _lastError = lossRollback.Message;
                        _stateMachine.Fire(RuntimeTrigger.RecoveryRequired, lossRollback.Message);
                    }
                    return;
                }

                // Degradation is only signalled from Active; in Degraded nothing more happens and
                // routes are not replanned.
                if (selectedHealth.Any(health => health.State == LinkHealthState.Degraded)
                    && _stateMachine.State == ProductRuntimeState.Active)
                {
                    _reasonCode = "selectedLinkDegraded";
                    _message = "A selected link is degraded; active routes were not replanned.";
                    _stateMachine.Fire(RuntimeTrigger.HealthDegraded, _message);
                    return;
                }
            }

            // Reached in every state that did not return above. The only change possible here is
            // Degraded to Active when every selected link is Ready. This path does not query
            // routing counts.
            var healthForRecovery = _health.Where(health => _selectedLinks.Contains(
                health.InterfaceIdentity,
                StringComparer.Ordinal)).ToArray();
            // With no selected links that have a health entry, All would be true on an empty set,
            // so this guard stops a recovery on no evidence.
            if (healthForRecovery.Length != 0)
            {
                if (_stateMachine.State == ProductRuntimeState.Degraded
                    && healthForRecovery.All(health => health.State == LinkHealthState.Ready))
                {
                    _reasonCode = "selectedLinksRecovered";
                    _message = "All selected links are Ready and owned routes remain verified.";
                    _stateMachine.Fire(RuntimeTrigger.HealthRecovered, _message);
                }
            }
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Same evaluation sequence as a network change, minus the fail-safe rollback; only the
    /// aggregate health reconciliation may fire a trigger.
    /// </summary>
    private async Task<RuntimeStatusDto> RefreshStatusLockedAsync(CancellationToken cancellationToken)
    {
        var current = _routing.CaptureSnapshot();
        ResetReachabilityForTopologyChange(current);
        _safety = NetworkSafetyEvaluator.Evaluate(current, _selectedLinks);
        _health = LinkHealthEvaluator.Evaluate(
            current,
            _previousSnapshot,
            reachability: null,
            _reachability?.Current);
        _previousSnapshot = current;
        _lastNetworkEvaluationUtc = DateTimeOffset.UtcNow;
        await ReconcileAggregateHealthLockedAsync(cancellationToken).ConfigureAwait(false);
        return await BuildStatusLockedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves Active to Degraded when a selected link is degraded, and Degraded back to Active only
    /// when every selected link is Ready, safety is not blocked, no error is recorded and routing
    /// verifies all owned routes.
    /// </summary>
    private async Task ReconcileAggregateHealthLockedAsync(CancellationToken cancellationToken)
    {
        if (_stateMachine.State is not (ProductRuntimeState.Active or ProductRuntimeState.Degraded))
        {
            return;
        }

        var selectedHealth = _health
            .Where(health => _selectedLinks.Contains(health.InterfaceIdentity, StringComparer.Ordinal))
            .ToArray();
        if (selectedHealth.Length == 0)
        {
            return;
        }

        if (_stateMachine.State == ProductRuntimeState.Active
            && selectedHealth.Any(health => health.State == LinkHealthState.Degraded))
        {
            _reasonCode = "selectedLinkDegraded";
            _message = "A selected link is degraded; active routes were not replanned.";
            _stateMachine.Fire(RuntimeTrigger.HealthDegraded, _message);
            return;
        }

        if (_stateMachine.State != ProductRuntimeState.Degraded
            || selectedHealth.Any(health => health.State != LinkHealthState.Ready)
            || _safety.IsBlocked || _lastError is not null)
        {
            return;
        }

        // Example: 4 owned and 3 verified routes, or a routing state other than Active, keeps the
        // product Degraded.
        var routing = await _routing.GetRoutingStatusAsync(cancellationToken).ConfigureAwait(false);
        if (routing.State != MultiWanActivityState.Active
            || routing.OwnedRouteCount != routing.VerifiedRouteCount)
        {
            return;
        }

        _reasonCode = "selectedLinksRecovered";
        _message = "All selected links are Ready and owned routes remain verified.";
        _stateMachine.Fire(RuntimeTrigger.HealthRecovered, _message);
    }

    /// <summary>
    /// Maps the routing status onto the state machine once. Conflict and RecoveryRequired both
    /// become RecoveryRequired, and any unlisted routing state becomes Inactive.
    /// </summary>
    private async Task EnsureSynchronizedLockedAsync(CancellationToken cancellationToken)
    {
        if (_synchronized)
        {
            return;
        }

        var routing = await _routing.GetRoutingStatusAsync(cancellationToken).ConfigureAwait(false);
        var synchronizedState = routing.State switch
        {
            MultiWanActivityState.Active => ProductRuntimeState.Active,
            MultiWanActivityState.Degraded => ProductRuntimeState.Degraded,
            MultiWanActivityState.Conflict
                or MultiWanActivityState.RecoveryRequired => ProductRuntimeState.RecoveryRequired,
            _ => ProductRuntimeState.Inactive,
        };
        _stateMachine.Initialize(
            synchronizedState,
            "Service synchronized with routing journal: " + routing.Message);
        // A restarted service takes its selected links from the routing journal, so it keeps
        // managing links it did not enable in this process.
        _selectedLinks = [.. routing.Links.Select(link => link.InterfaceIdentity)];
        _reasonCode = synchronizedState switch
        {
            ProductRuntimeState.Active => "activeJournalSynchronized",
            ProductRuntimeState.Degraded => "degradedJournalSynchronized",
            ProductRuntimeState.RecoveryRequired => "recoveryRequired",
            _ => "inactive",
        };
        _message = routing.Message;
        // Set last, so if the routing query throws, synchronization is tried again on the next
        // call.
        _synchronized = true;
    }

    private void ResetReachabilityForTopologyChange(NetworkSnapshot current)
    {
        // On the first evaluation the previous snapshot is null and the affected set comes
        // entirely from the topology helper. Reachability is reset only for links it reports.
        var affected = ReachabilityTopology.FindAffectedLinks(_previousSnapshot, current);
        if (affected.Count != 0)
        {
            _reachability?.Reset(affected);
        }
    }

    /// <summary>
    /// Queries routing status on every build. That status supplies transaction id, route counts and
    /// IPv4 state, while everything else comes from the fields.
    /// </summary>
    private async Task<RuntimeStatusDto> BuildStatusLockedAsync(CancellationToken cancellationToken)
    {
        var routingStatus = await _routing.GetRoutingStatusAsync(cancellationToken).ConfigureAwait(false);
        // May clear the last error before it is reported, so an error stays visible only while its
        // cause is still pending.
        ClearResolvedCurrentError(routingStatus);
        return new RuntimeStatusDto(
            State: _stateMachine.State.ToString(),
            ReasonCode: _reasonCode,
            Message: _message,
            TimestampUtc: DateTimeOffset.UtcNow,
            SelectedLinks: _selectedLinks,
            Links: [.. _health.Select(ToDto)],
            ActiveTransactionId: routingStatus.TransactionId,
            OwnedRouteCount: routingStatus.OwnedRouteCount,
            VerifiedRouteCount: routingStatus.VerifiedRouteCount,
            LastErrorCode: _lastError is null ? null : "operationalError",
            LastErrorMessage: _lastError,
            LastTransitionReason: _stateMachine.LastTransition?.Reason ?? routingStatus.Message,
            Ipv4RoutingStatus: routingStatus.AddressFamily == Core.AddressFamily.IPv4
                ? routingStatus.State.ToString()
                : "Inactive",
            Ipv6Status: _safety.Ipv6Status.ToString(),
            VpnTunnelSafety: _safety.VpnOrTunnelBlocked ? "Blocked" : "Clear",
            DnsStatus: _safety.DnsStatus,
            LastNetworkEvaluationUtc: _lastNetworkEvaluationUtc);
    }

    private void ClearResolvedCurrentError(MultiWanStatus routingStatus)
    {
        // Deactivating counts as pending because a disable that has not finished may still leave
        // owned routes behind.
        var recoveryIsPending = _stateMachine.State is
            ProductRuntimeState.RecoveryRequired or ProductRuntimeState.Deactivating;
        var journalIsUnverified = routingStatus.State is
            MultiWanActivityState.Conflict or MultiWanActivityState.RecoveryRequired;
        if (!recoveryIsPending && !journalIsUnverified && !_safety.IsBlocked)
        {
            _lastError = null;
        }
    }

    /// <summary>
    /// Example: Ready with 5 gives 5; Degraded with 5 gives 2; Degraded with 1 gives Max(1, 0) = 1,
    /// so a degraded link never drops to weight zero; any other state returns null and the link is
    /// rejected.
    /// </summary>
    private static int? EffectiveWeight(LinkHealthState state, int requestedWeight)
    {
        return state switch
        {
            LinkHealthState.Ready => requestedWeight,
            LinkHealthState.Degraded => Math.Max(1, requestedWeight / 2),
            _ => null,
        };
    }

    private LinkDto ToDto(LinkHealth health)
    {
        // Addresses, gateways, DNS and cost come from the stored previous snapshot; an interface
        // missing from it yields empty lists, an empty DNS suffix, Unknown cost and not roaming.
        var networkLink = _previousSnapshot?.Interfaces.FirstOrDefault(item =>
            string.Equals(item.Identity, health.InterfaceIdentity, StringComparison.Ordinal));
        return new LinkDto(
            health.InterfaceIdentity,
            health.InterfaceIndex,
            health.FriendlyName,
            health.State.ToString(),
            health.Operational,
            health.HasIpv4,
            health.HasGateway,
            health.IdentityStable,
            [.. networkLink?.Addresses.Where(address => address.Family == Core.AddressFamily.IPv4)
                .Select(address => address.ToString()) ?? []],
            [.. networkLink?.Gateways.Where(gateway => gateway.Family == Core.AddressFamily.IPv4)
                .Select(gateway => gateway.Address) ?? []],
            health.RecentBytesReceived,
            health.RecentBytesSent,
            health.Reason,
            Ipv6Addresses: [.. networkLink?.Addresses
                .Where(address => address.Family == Core.AddressFamily.IPv6)
                .Select(address => address.ToString()) ?? []],
            Ipv6Gateways: [.. networkLink?.Gateways
                .Where(gateway => gateway.Family == Core.AddressFamily.IPv6)
                .Select(gateway => gateway.Address) ?? []],
            DnsServers: networkLink?.DnsServers ?? [],
            DnsSuffix: networkLink?.DnsSuffix ?? string.Empty,
            NetworkCost: networkLink?.NetworkCost.ToString()
                ?? NetworkCostType.Unknown.ToString(),
            IsRoaming: networkLink?.IsRoaming ?? false,
            Reachability: health.Reachability.ToString(),
            SmoothedLatencyMilliseconds: health.SmoothedLatencyMilliseconds,
            PacketLossPercent: health.PacketLossPercent,
            LastSuccessfulReachabilityUtc: health.LastSuccessfulReachabilityUtc,
            Selected: _selectedLinks.Contains(health.InterfaceIdentity, StringComparer.Ordinal));
    }


    /// <summary>
    /// Releases only the semaphore; routing operations and the reachability provider are not
    /// disposed here.
    /// </summary>
    public void Dispose() => _operations.Dispose();
}
