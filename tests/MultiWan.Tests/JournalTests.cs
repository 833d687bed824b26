/*
 * Drives RouteTransactionManager and FileRouteTransactionJournal together through apply, rollback
 * and recovery, and through the journal's refusal to save a forbidden state change. A new journal
 * opened on the same directory reads what an earlier one wrote, which is how these tests stand for
 * a restart.
 */
using MultiWan.Core;
using MultiWan.Core.Routing;
using Xunit;

namespace MultiWan.Tests;

public sealed class JournalTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "multiwan-journal-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private static RoutePlan Plan(TestNetwork network)
    {
        var snapshot = network.Capture();
        // Both interfaces get weight 1. The assertion stops the test here if planning fails.
        var result = new LegacyCompatibleIpv4SlicePlanner().Plan(snapshot, [new RoutePlanningCandidate(snapshot.Interfaces[0], 1), new RoutePlanningCandidate(snapshot.Interfaces[1], 1)]);
        Assert.True(result.Succeeded);
        return result.Plan;
    }

    /// <summary>
    /// Every call makes a new manager over the same directory, so each step sees only what the
    /// journal kept.
    /// </summary>
    private RouteTransactionManager Manager(TestNetwork network) =>
        new(network, new RoutingSafetyAnalyzer(), network, new FileRouteTransactionJournal(_directory));

    [Fact]
    public async Task ApplyRollbackAndRecoverSurviveARestartOfTheJournal()
    {
        var network = TestNetwork.TwoLinks();
        var baseline = network.Routes.Count;
        var applied = await Manager(network).ApplyAsync(Plan(network));
        Assert.True(applied.Succeeded, applied.Error);
        Assert.Equal(RouteTransactionState.Active, applied.State);
        Assert.All(applied.Verifications, verification => Assert.True(verification.ExactRoutePresent));

        // A second journal on the same directory is what the service sees after a restart.
        var reopened = await new FileRouteTransactionJournal(_directory).LoadAsync(applied.TransactionId!.Value);
        Assert.Equal(RouteTransactionState.Active, reopened!.State);
        // Each created route is recorded as observed after creation.
        Assert.All(reopened.SuccessfullyCreatedRoutes, record => Assert.Equal(RouteOwnershipEvidence.ObservedAfterCreate, record.Evidence));

        var rollback = await Manager(network).RollbackAsync(applied.TransactionId.Value);
        Assert.True(rollback.Succeeded);
        Assert.Equal(baseline, network.Routes.Count);
        // After rollback, recovery finds nothing to do, the only stored transaction is RolledBack,
        // and an unknown id loads as null.
        Assert.Empty(await Manager(network).RecoverAsync());
        Assert.Equal(RouteTransactionState.RolledBack, (await new FileRouteTransactionJournal(_directory).LoadAllAsync()).Single().State);
        Assert.Null(await new FileRouteTransactionJournal(_directory).LoadAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task FailedCreateRollsBackToFailedAndRecoverEndsRecovered()
    {
        var network = TestNetwork.TwoLinks();
        var baseline = network.Routes.Count;
        // With FailCreateAfter set to 3, the test expects exactly three removals in the rollback
        // and the Failed state. Recovery still picks up that Failed transaction and ends it as
        // Recovered.
        network.FailCreateAfter = 3;
        var applied = await Manager(network).ApplyAsync(Plan(network));
        Assert.False(applied.Succeeded);
        Assert.Equal(RouteTransactionState.Failed, applied.State);
        Assert.Equal(3, applied.RollbackResults.Count(removal => removal.Removed));
        Assert.Equal(baseline, network.Routes.Count);

        var recovered = Assert.Single(await Manager(network).RecoverAsync());
        Assert.True(recovered.Succeeded);
        Assert.Equal(RouteTransactionState.Recovered, (await new FileRouteTransactionJournal(_directory).LoadAllAsync()).Single().State);
    }

    [Fact]
    public async Task SaveRefusesATransitionTheValidatorForbidsAndKeepsTheOldVersion()
    {
        var journal = new FileRouteTransactionJournal(_directory);
        // A RolledBack transaction with empty route lists saves, but moving it back to Active or
        // clearing its id throws InvalidDataException. The stored version stays RolledBack.
        var transaction = new RouteTransaction(RouteTransaction.CurrentSchemaVersion, Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow,
            RouteTransactionState.RolledBack, [], []);
        await journal.SaveAsync(transaction);
        await Assert.ThrowsAsync<InvalidDataException>(() => journal.SaveAsync(transaction with { State = RouteTransactionState.Active }));
        await Assert.ThrowsAsync<InvalidDataException>(() => journal.SaveAsync(transaction with { TransactionId = Guid.Empty }));
        Assert.Equal(RouteTransactionState.RolledBack, (await journal.LoadAsync(transaction.TransactionId))!.State);
    }
}
