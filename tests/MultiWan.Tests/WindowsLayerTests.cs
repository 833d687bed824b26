/*
 * Runs against the live Windows networking layer. The capture test asserts only rules that should
 * hold on any machine: exactly one loopback, each interface flagged as either hardware or virtual
 * but not both, the Operational flag matching an up status, and unique IPv4 route identities. The
 * writer test uses only requests that the writer is expected to refuse, checking each refusal's
 * reason.
 */
using MultiWan.Core;
using MultiWan.Core.Routing;
using MultiWan.Windows;
using Xunit;

namespace MultiWan.Tests;

public sealed class WindowsLayerTests
{
    [Fact]
    public void CaptureMapsNativeInterfacesToClassifiedLinks()
    {
        var snapshot = new WindowsNetworkSnapshotProvider().Capture();

        var loopback = Assert.Single(snapshot.Interfaces, link => link.Classification == InterfaceClassification.Loopback);
        Assert.True(loopback.Capabilities.HasFlag(LinkCapability.VirtualOrTunnel));
        Assert.Contains(loopback.Addresses, address => address.Address == "127.0.0.1");
        Assert.All(snapshot.Interfaces, link =>
        {
            Assert.NotEqual(link.Capabilities.HasFlag(LinkCapability.HardwareInterface), link.Capabilities.HasFlag(LinkCapability.VirtualOrTunnel));
            Assert.Equal(link.OperationalStatus == "IfOperStatusUp", link.Capabilities.HasFlag(LinkCapability.Operational));
        });
        Assert.Equal(snapshot.Routes.IPv4.Count, snapshot.Routes.IPv4.Select(route => route.Identity).Distinct().Count());
    }

    [Fact]
    public async Task RouteWriterRefusesBeforeAnyNativeCall()
    {
        var writer = new WindowsRouteWriter();
        var ipv6 = new PlannedRoute(AddressFamily.IPv6, NetworkPrefix.Parse("2001:db8::/32"), new NetworkGateway(AddressFamily.IPv6, "fe80::1"),
            "link", 1, 1, 5, "test", Guid.NewGuid());
        // An IPv6 route must be refused on create.
        Assert.False((await writer.CreateAsync(ipv6)).Succeeded);

        // The ownership record comes straight from a planned route and is not yet confirmed, so
        // delete must point to the missing create evidence. Once confirmed, an empty transaction
        // ID and then an IPv6 family must each be refused with their own reason.
        var owned = RouteOwnershipRecord.FromPlannedRoute(
            new PlannedRoute(AddressFamily.IPv4, NetworkPrefix.Parse("8.0.0.0/8"), new NetworkGateway(AddressFamily.IPv4, "10.0.0.1"), "link", 1, 1, 5, "test", Guid.NewGuid()),
            Guid.NewGuid(), DateTimeOffset.UtcNow);
        Assert.Contains("Create API success evidence", (await writer.DeleteAsync(owned)).Error);
        Assert.Contains("transaction ID", (await writer.DeleteAsync(owned.ConfirmCreateApi() with { TransactionId = Guid.Empty })).Error);
        Assert.Contains("IPv4", (await writer.DeleteAsync(owned.ConfirmCreateApi() with { AddressFamily = AddressFamily.IPv6 })).Error);
    }
}
