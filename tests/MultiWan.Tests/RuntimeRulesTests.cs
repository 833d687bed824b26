/*
 * Covers the product runtime rules: the state machine's transitions, link health rating, network
 * safety with a VPN present, the reachability window and weighted connection scheduling. The state
 * machine tests rely on Fire returning a transition record with Previous, Current and Trigger.
 * They also rely on Initialize being accepted only once per machine, so each seeded start state
 * needs a fresh machine.
 */
using MultiWan.Core;
using MultiWan.Core.Product;
using MultiWan.Core.Proxy;
using Xunit;

namespace MultiWan.Tests;

public class RuntimeRulesTests
{
    [Fact]
    public void StateMachine_FollowsTheActivationAndDeactivationPath()
    {
        var machine = new RuntimeStateMachine();

        // The full cycle is Activating, Active, Deactivating and then Inactive, with each step's
        // record giving the new state.
        Assert.Equal(ProductRuntimeState.Activating, machine.Fire(RuntimeTrigger.Activate, "enable").Current);
        Assert.Equal(ProductRuntimeState.Active, machine.Fire(RuntimeTrigger.ActivationSucceeded, "verified").Current);
        Assert.Equal(ProductRuntimeState.Deactivating, machine.Fire(RuntimeTrigger.Deactivate, "disable").Current);
        var last = machine.Fire(RuntimeTrigger.DeactivationSucceeded, "removed");

        Assert.Equal(ProductRuntimeState.Inactive, machine.State);
        Assert.Equal((ProductRuntimeState.Deactivating, RuntimeTrigger.DeactivationSucceeded), (last.Previous, last.Trigger));
    }

    [Fact]
    public void StateMachine_RefusesActivateWhileActiveAndASecondInitialize()
    {
        var machine = new RuntimeStateMachine();
        // Initialize seeds a state from outside and records it as a Synchronize transition.
        // Activate is then refused from Active and leaves the state unchanged, and a second
        // Initialize is refused.
        machine.Initialize(ProductRuntimeState.Active, "journal says active");

        Assert.Throws<InvalidOperationException>(() => machine.Fire(RuntimeTrigger.Activate, "enable again"));
        Assert.Equal(ProductRuntimeState.Active, machine.State);
        Assert.Equal(RuntimeTrigger.Synchronize, machine.LastTransition!.Trigger);
        Assert.Throws<InvalidOperationException>(() => machine.Initialize(ProductRuntimeState.Inactive, "again"));
    }

    [Fact]
    public void StateMachine_FailReachesFaultedFromEveryState()
    {
        // Every enum value is tried as a start state on its own machine, and Fail must lead to
        // Faulted from each.
        foreach (var state in Enum.GetValues<ProductRuntimeState>())
        {
            var machine = new RuntimeStateMachine();
            machine.Initialize(state, "start");

            Assert.Equal(ProductRuntimeState.Faulted, machine.Fire(RuntimeTrigger.Fail, "fault").Current);
        }
    }

    [Fact]
    public void LinkHealth_RatesEachPhysicalLinkByItsWorstFault()
    {
        var network = TestNetwork.TwoLinks();
        // Adds one link without a gateway, one that is down, one whose Luid will change, and a
        // tunnel link.
        network.Links.Add(TestNetwork.Link(13, "nogw", "71.1.1.10", 24, null));
        network.Links.Add(TestNetwork.Link(14, "down", "72.1.1.10", 24, "72.1.1.1", operational: false));
        network.Links.Add(TestNetwork.Link(15, "moved", "73.1.1.10", 24, "73.1.1.1"));
        network.Links.Add(TestNetwork.Link(16, "vpn", "10.8.0.2", 24, "10.8.0.1", InterfaceClassification.Tunnel));
        var previous = network.Capture();
        // Links[4] is interface 15. Its Luid changes after the previous capture was taken, so only
        // the current capture sees the new identity.
        network.Links[4] = network.Links[4] with { Luid = 9999 };
        var reachability = new Dictionary<string, ReachabilityState> { [network.Links[1].Identity] = ReachabilityState.Unreachable };

        var health = LinkHealthEvaluator.Evaluate(network.Capture(), previous, reachability);

        // wan2 is Degraded only because the reachability map marks it Unreachable. Links 13 and 14
        // are Unavailable, and 15 is Degraded with an unstable identity. Tunnel 16 does not appear
        // in the result.
        Assert.Equal(
            [(11u, LinkHealthState.Ready), (12u, LinkHealthState.Degraded), (13u, LinkHealthState.Unavailable),
             (14u, LinkHealthState.Unavailable), (15u, LinkHealthState.Degraded)],
            health.Select(link => (link.InterfaceIndex, link.State)));
        Assert.False(health.Single(link => link.InterfaceIndex == 15).IdentityStable);
    }

    [Fact]
    public void NetworkSafety_BlocksAVpnDef1PairBesideThePhysicalDefaults()
    {
        var network = TestNetwork.TwoLinks();
        string[] selected = [network.Links[0].Identity, network.Links[1].Identity];
        // The two physical default routes on their own are not blocked.
        Assert.False(NetworkSafetyEvaluator.Evaluate(network.Capture(), selected).IsBlocked);

        var tunnel = TestNetwork.Link(20, "vpn", "10.8.0.2", 24, "10.8.0.1", InterfaceClassification.Tunnel);
        network.Links.Add(tunnel);
        // Together the two /1 routes cover all of IPv4 and are more specific than the /0 defaults.
        // Through a tunnel they must block the selection with an Ipv4Def1TunnelConflict that names
        // the tunnel.
        network.Routes.Add(TestNetwork.Route(tunnel, "0.0.0.0/1", "10.8.0.1", 1));
        network.Routes.Add(TestNetwork.Route(tunnel, "128.0.0.0/1", "10.8.0.1", 1));

        var result = NetworkSafetyEvaluator.Evaluate(network.Capture(), selected);

        Assert.True(result.IsBlocked);
        Assert.True(result.VpnOrTunnelBlocked);
        Assert.Contains(result.Findings, finding => finding.Code == "Ipv4Def1TunnelConflict" && finding.InterfaceIdentity == tunnel.Identity);
    }

    [Fact]
    public void ReachabilityWindow_SummarizesTheNewestSixSamples()
    {
        var t0 = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        ReachabilitySample Sample(int second, bool ok) => new(t0.AddSeconds(second), ok, ok ? TimeSpan.FromMilliseconds(20) : null);

        // An empty window and two failures both stay NotChecked. Three failures are rated
        // Unreachable.
        Assert.Equal(ReachabilityState.NotChecked, ReachabilityWindow.Summarize([]).State);
        Assert.Equal(ReachabilityState.NotChecked, ReachabilityWindow.Summarize([Sample(1, false), Sample(2, false)]).State);
        Assert.Equal(ReachabilityState.Unreachable, ReachabilityWindow.Summarize([Sample(1, false), Sample(2, false), Sample(3, false)]).State);

        // The two oldest successes fall outside the window; of the newest six, three succeed.
        var summary = ReachabilityWindow.Summarize(
            [Sample(8, false), Sample(1, true), Sample(5, true), Sample(2, true), Sample(6, false), Sample(7, true), Sample(3, false), Sample(4, true)]);

        // The window follows timestamps, not list order, so it spans seconds 3 to 8 and its latest
        // success is at second 7. 6 is the number of samples in the window, 50 matches three
        // successes out of six, and 20 matches the 20 ms latency of each success.
        Assert.Equal(new LinkReachabilitySummary(ReachabilityState.Reachable, 20, 50, t0.AddSeconds(7), 6), summary);
    }

    [Fact]
    public void ConnectionScheduler_SpreadsWeightedPicksSmoothly()
    {
        // Weights 5:1:1 over seven picks give a five picks and b and c one each. The expected
        // order interleaves them so that a never runs more than twice in a row.
        var scheduler = new ConnectionScheduler([new("a", 5), new("b", 1), new("c", 1)]);

        var picks = Enumerable.Range(0, 7).Select(_ => scheduler.SelectNext().Target.Id);

        Assert.Equal(["a", "a", "b", "a", "c", "a", "a"], picks);
    }
}
