/*
 * Starts the real ServiceHost on a uniquely named pipe over a coordinator built on TestNetwork.
 * The test talks to it through the typed client and also through raw protocol frames. Each test
 * instance owns its own temp directory, which Dispose deletes. QuietMonitor never raises
 * NetworkChanged and only tracks Start and StopMonitoring, so diagnostics can report the monitor
 * as running without any real network events.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging.Abstractions;
using MultiWan.Client;
using MultiWan.Contracts;
using MultiWan.Core.Abstractions;
using MultiWan.Service;
using MultiWan.Windows;
using Xunit;

namespace MultiWan.Tests;

public sealed class ServiceHostTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each test instance its own state directory.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "multiwan-host-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private sealed class QuietMonitor : INetworkChangeMonitor
    {
        /// <summary>
        /// The empty accessors discard subscribers, so no change event can ever fire.
        /// </summary>
        public event EventHandler? NetworkChanged { add { } remove { } }
        public bool IsRunning { get; private set; }
        public void Start() => IsRunning = true;
        public void StopMonitoring() => IsRunning = false;
        public void Dispose() { }
    }

    [Fact]
    public async Task PipeServerAnswersTheClientAndRefusesWhatItMust()
    {
        var network = TestNetwork.TwoLinks();
        var pipeName = "multiwan-test-" + Guid.NewGuid().ToString("N");
        using var coordinator = CoordinatorTests.Create(network, _directory);
        var host = new ServiceHost(coordinator, new QuietMonitor(), new WindowsConnectionSnapshotProvider(), NullLogger<ServiceHost>.Instance, pipeName);
        await host.StartAsync(CancellationToken.None);
        try
        {
            var client = new MultiWanServiceClient(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), pipeName);
            // Two status calls are issued at once, and both must be answered.
            var statuses = await Task.WhenAll(client.GetStatusAsync(), client.GetStatusAsync());
            Assert.All(statuses, status => Assert.Equal("Inactive", status.State));
            var diagnostics = await client.GetDiagnosticsAsync();
            Assert.True(diagnostics.NetworkMonitorRunning);
            Assert.Equal(pipeName, diagnostics.PipeName);
            Assert.Equal(2, diagnostics.ConnectionAnalysis!.Links.Count);

            // An enable request with a single link must be refused with a message about needing at
            // least two.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                client.EnableAsync(new EnableRequest([new(network.Links[0].Identity, 1)])));
            Assert.Contains("at least two", refused.Message);

            // The raw frames check each refusal on its own: an unknown operation at the current
            // version, then a known operation at version 1.
            Assert.Equal("unknownOperation", (await SendRawAsync(pipeName, ContractVersion.Current, "format")).Error!.Code);
            Assert.Equal("unsupportedVersion", (await SendRawAsync(pipeName, 1, ServiceOperations.GetStatus)).Error!.Code);
        }
        finally
        {
            // StopAsync sits in finally, so the pipe server is shut down even when an assertion
            // fails.
            await host.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Sends one frame with any version and operation and an empty object payload, bypassing the
    /// client's checks. The response must report failure before it is returned.
    /// </summary>
    private static async Task<ServiceResponse> SendRawAsync(string pipeName, int version, string operation)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await NamedPipeProtocol.WriteAsync(pipe, new ServiceRequest(version, Guid.NewGuid(), operation, ContractJson.ToElement(new { })), CancellationToken.None);
        var response = await NamedPipeProtocol.ReadAsync<ServiceResponse>(pipe, CancellationToken.None);
        Assert.False(response.Succeeded);
        return response;
    }
}
