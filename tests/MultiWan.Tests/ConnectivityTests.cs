/*
 * Checks that ConnectivityAnalyzer matches established connections to links by local address and
 * counts them per address family. It also checks that the analyzer reports IPv6 readiness and
 * findings from the captured network, including the case where no connection table could be read.
 */
using MultiWan.Core;
using MultiWan.Core.Product;
using Xunit;

namespace MultiWan.Tests;

public sealed class ConnectivityTests
{
    [Fact]
    public void CountsEstablishedConnectionsPerLinkAndFamilyAndWorksOutIpv6Readiness()
    {
        var network = TestNetwork.TwoLinks();
        network.Links[0] = network.Links[0] with
        {
            Addresses = [.. network.Links[0].Addresses, NetworkAddress.Parse("2a01:4f8::10", 64), NetworkAddress.Parse("fe80::1", 64)],
            Gateways = [.. network.Links[0].Gateways, new NetworkGateway(AddressFamily.IPv6, "fe80::ff")],
        };
        network.Links[1] = network.Links[1] with { Addresses = [.. network.Links[1].Addresses, NetworkAddress.Parse("fe80::2", 64)] };
        var connections = new ConnectionSnapshot(true,
        [
            new("81.2.3.10", "1.1.1.1"), new("::ffff:81.2.3.10", "1.0.0.1"), new("2a01:4f8::10", "2606:4700::1"),
            new("91.4.5.10", "8.8.8.8"), new("127.0.0.1", "127.0.0.1"),
        ]);

        var report = ConnectivityAnalyzer.Analyze(network.Capture(), ["x"], connections);

        Assert.Equal([(2, 1), (1, 0)], report.Links.Select(link => (link.Ipv4Connections!.Value, link.Ipv6Connections!.Value)));
        Assert.NotEqual(report.Links[0].Ipv6Readiness, report.Links[1].Ipv6Readiness);
        // Link 1 has only an fe80 address and no IPv6 gateway, which reads as "Link-local only".
        Assert.Equal("Link-local only", report.Links[1].Ipv6Readiness);
        Assert.Contains(report.Findings, finding => finding.Code == "ExistingConnections");
        Assert.False(string.IsNullOrWhiteSpace(report.Summary));
    }

    [Fact]
    public void UnavailableTableGivesNullCountsAndAFinding()
    {
        // A snapshot whose first argument is false gives null counts rather than zeros, and no
        // ExistingConnections finding.
        var report = ConnectivityAnalyzer.Analyze(TestNetwork.TwoLinks().Capture(), [], new ConnectionSnapshot(false, []));

        Assert.All(report.Links, link => Assert.Null(link.Ipv4Connections));
        Assert.Contains(report.Findings, finding => finding.Code == "ConnectionTableUnavailable");
        Assert.DoesNotContain(report.Findings, finding => finding.Code == "ExistingConnections");
    }
}
