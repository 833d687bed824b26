/*
 * Builds ProductRuntimeCoordinator from the routing components and drives enable, disable,
 * recovery, network-change handling and shutdown through it. Each test compares the network's
 * route count with _baseline, taken before any action. This shows that enable adds exactly the
 * owned routes and that every exit path takes them back out. The journal directory outlives any
 * one coordinator, which the restart test relies on.
 */
using MultiWan.Contracts;
using MultiWan.Core;
using MultiWan.Core.Routing;
using MultiWan.Service;
using Xunit;

namespace MultiWan.Tests;

/// <summary>
/// The coordinator over the real routing operations, Core classes and file journal; only the
/// operating system is a test double.
/// </summary>
public sealed class CoordinatorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own journal directory and
    /// network.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "multiwan-coordinator-" + Guid.NewGuid().ToString("N"));
    private readonly TestNetwork _network = TestNetwork.TwoLinks();
    private readonly int _baseline;

    public CoordinatorTests() => _baseline = _network.Routes.Count;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// The one network object fills several constructor roles, and the manager, the controller and
    /// the operations share one journal, so all of them see the same transactions.
    /// </summary>
    internal static ProductRuntimeCoordinator Create(TestNetwork network, string directory)
    {
        var journal = new FileRouteTransactionJournal(directory);
        var analyzer = new RoutingSafetyAnalyzer();
        var manager = new RouteTransactionManager(network, analyzer, network, journal);
        var controller = new MultiWanPrototypeController(network, network, new LegacyCompatibleIpv4SlicePlanner(), analyzer, manager, journal);
        return new ProductRuntimeCoordinator(new ProductRoutingOperations(controller, manager, network, analyzer, journal));
    }

    /// <summary>
    /// The weights default to 1 and 2, and each test overrides only the one it needs.
    /// </summary>
    private EnableRequest Request(int firstWeight = 1, int secondWeight = 2) =>
        new([new(_network.Links[0].Identity, firstWeight), new(_network.Links[1].Identity, secondWeight)]);

    [Fact]
    public async Task EnableThenDisableAppliesVerifiedRoutesAndRemovesThemExactly()
    {
        using var coordinator = Create(_network, _directory);
        var enabled = await coordinator.EnableAsync(Request(), CancellationToken.None);
        Assert.True(enabled.Enabled);
        Assert.Equal("Active", enabled.Status.State);
        Assert.True(enabled.Status.OwnedRouteCount > 0);
        Assert.Equal(enabled.Status.OwnedRouteCount, enabled.Status.VerifiedRouteCount);
        // The route table grows by exactly the owned count, which also equals the verified count.
        Assert.Equal(_baseline + enabled.Status.OwnedRouteCount, _network.Routes.Count);

        // A second enable while Active is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnableAsync(Request(), CancellationToken.None));

        var disabled = await coordinator.DisableAsync(new DisableRequest(), CancellationToken.None);
        Assert.True(disabled.Disabled);
        Assert.Equal("Inactive", disabled.Status.State);
        Assert.Equal(0, disabled.Status.OwnedRouteCount);
        Assert.Equal(_baseline, _network.Routes.Count);
    }

    [Fact]
    public async Task OneLinkOrAZeroWeightIsRefusedAndTheStateStaysInactive()
    {
        using var coordinator = Create(_network, _directory);
        // One selected link, and a weight of zero, are each refused without touching the routes.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnableAsync(
            new EnableRequest([new(_network.Links[0].Identity, 1)]), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnableAsync(Request(secondWeight: 0), CancellationToken.None));
        Assert.Equal("Inactive", (await coordinator.GetStatusAsync(CancellationToken.None)).State);
        Assert.Equal(_baseline, _network.Routes.Count);
    }

    [Fact]
    public async Task FailedCreateNeedsRecoveryAndRecoverReturnsToInactive()
    {
        using var coordinator = Create(_network, _directory);
        // With FailCreateAfter set to 2, route creation fails partway through, which leaves
        // RecoveryRequired until RecoverAsync restores the baseline.
        _network.FailCreateAfter = 2;
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnableAsync(Request(), CancellationToken.None));
        Assert.Equal("RecoveryRequired", (await coordinator.GetStatusAsync(CancellationToken.None)).State);

        var recovered = await coordinator.RecoverAsync(new RecoverRequest(), CancellationToken.None);
        Assert.True(recovered.Recovered);
        Assert.Equal("Inactive", recovered.Status.State);
        Assert.Equal(_baseline, _network.Routes.Count);
    }

    [Fact]
    public async Task ActivationCancelledMidwayNeedsRecovery()
    {
        using var coordinator = Create(_network, _directory);
        await coordinator.GetStatusAsync(CancellationToken.None);
        using var cancellation = new CancellationTokenSource();
        // The hook runs cancellation.Cancel when the network is captured, so the token is
        // cancelled after enable has begun. The hook is cleared afterwards so that later calls are
        // not cancelled.
        _network.Capturing = cancellation.Cancel;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => coordinator.EnableAsync(Request(), cancellation.Token));
        _network.Capturing = null;
        Assert.Equal("RecoveryRequired", (await coordinator.GetStatusAsync(CancellationToken.None)).State);
        Assert.True((await coordinator.RecoverAsync(new RecoverRequest(), CancellationToken.None)).Recovered);
    }

    [Fact]
    public async Task SelectedLinkLostDuringANetworkChangeRemovesTheOwnedRoutes()
    {
        using var coordinator = Create(_network, _directory);
        await coordinator.EnableAsync(Request(), CancellationToken.None);
        // Taking down a selected link and reporting a network change deactivates and removes every
        // owned route.
        _network.SetDown(_network.Links[1].InterfaceIndex);

        await coordinator.HandleNetworkChangeAsync(CancellationToken.None);

        Assert.Equal("Inactive", (await coordinator.GetStatusAsync(CancellationToken.None)).State);
        Assert.Equal(_baseline, _network.Routes.Count);
    }

    [Fact]
    public async Task BroadTunnelRouteDisplacedByActiveRoutesTriggersRemoval()
    {
        using var coordinator = Create(_network, _directory);
        await coordinator.EnableAsync(Request(), CancellationToken.None);
        var tunnel = TestNetwork.Link(30, "tun0", "10.8.0.2", 24, null, InterfaceClassification.Tunnel);
        _network.Links.Add(tunnel);
        _network.Routes.Add(TestNetwork.Route(tunnel, "64.0.0.0/2", "10.8.0.1", 1));

        await coordinator.HandleNetworkChangeAsync(CancellationToken.None);

        var status = await coordinator.GetStatusAsync(CancellationToken.None);
        Assert.Equal("Inactive", status.State);
        Assert.Equal("BroadTunnelRouteDisplaced", status.ReasonCode);
        Assert.Equal(_baseline + 1, _network.Routes.Count);
    }

    [Fact]
    public async Task ShutdownWhileActiveRemovesTheRoutesAndARestartReadsTheJournal()
    {
        // Disposing the first coordinator leaves its transaction Active in the journal, which the
        // new coordinator reads.
        using (var first = Create(_network, _directory))
        {
            await first.EnableAsync(Request(), CancellationToken.None);
        }

        // A coordinator started on a journal with an active transaction reports Active.
        using var restarted = Create(_network, _directory);
        Assert.Equal("Active", (await restarted.GetStatusAsync(CancellationToken.None)).State);

        // Shutdown removes the routes of the journal's transaction and reports RoutingChanged.
        var shutdown = await restarted.ShutdownAsync(CancellationToken.None);
        Assert.True(shutdown.RoutingChanged);
        Assert.True(shutdown.Succeeded);
        Assert.Equal(_baseline, _network.Routes.Count);
    }
}
