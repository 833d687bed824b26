/*
 * Covers the app's presentation state, the operation coordinator that runs a service call and then
 * a status refresh, the length-prefixed pipe framing, and the client's timeout. Status and
 * Diagnostics build a fixture with one link per health string, so each test sets the runtime state
 * and the link healths in one call. The coordinator tests pass RunAsync delegates that throw
 * chosen exceptions or wait on a task. They then check the error code, the message, the technical
 * details and whether the refresh ran.
 */
using System.Buffers.Binary;
using System.Text.Json;
using MultiWan.App.Presentation;
using MultiWan.Client;
using MultiWan.Contracts;
using Xunit;

namespace MultiWan.Tests;

public class AppAndClientTests
{
    /// <summary>
    /// Link i gets identity link-i, interface index i + 11, name wan(i+1), address 81.2.i.10 and
    /// gateway 81.2.i.1. For example, the second health string becomes link-1 on index 12, named
    /// wan2. The 12_500_000 value is what the first test expects to read as "100.0 Mbps".
    /// </summary>
    private static RuntimeStatusDto Status(string state, params string[] healths) => new(
        state, "reason", "status message", DateTimeOffset.UtcNow, [],
        [.. healths.Select((health, i) => new LinkDto($"link-{i}", (uint)i + 11, $"wan{i + 1}", health, true, true, true, true,
            [$"81.2.{i}.10"], [$"81.2.{i}.1"], 12_500_000, null, "ok"))],
        null, 0, 0, null, null, "start");

    /// <summary>
    /// Wraps the status with version "1.0.0" and the client's real pipe name, so presentation code
    /// sees the same diagnostics shape the client returns.
    /// </summary>
    private static DiagnosticsDto Diagnostics(string state, params string[] healths) =>
        new(Status(state, healths), "1.0.0", MultiWanEndpoint.PipeName, true);

    [Fact]
    public void Presentation_InactiveWithTwoReadyLinks_EnablesThenWorksThenKeepsLinksWhenUnavailable()
    {
        // Two Ready links while Inactive give an enabled Enable action, no empty-state message and
        // both links preselected.
        var state = AppPresentationState.From(Diagnostics("Inactive", "Ready", "Ready"));

        Assert.Equal((PrimaryAction.Enable, true, ""), (state.Action, state.ActionEnabled, state.EmptyStateMessage));
        Assert.All(state.Links, link => Assert.True(link.IsSelected));
        Assert.Equal("100.0 Mbps", state.Links[0].ReceiveRate);
        // A link without a caller's choice, such as one that just appeared, keeps the preselection.
        var chosen = AppPresentationState.From(Diagnostics("Inactive", "Ready", "Ready"), new Dictionary<string, (bool, int)> { ["link-0"] = (false, 3) });
        // The caller's stored false for link-0 overrides the preselection, while link-1, which has
        // no entry, stays selected.
        Assert.Equal([false, true], chosen.Links.Select(link => link.IsSelected));

        // While the operation runs, the state reads Activating and offers no action.
        var working = state.BeginOperation(PrimaryAction.Enable);
        Assert.Equal(("Activating", PrimaryAction.None, false), (working.RuntimeState, working.Action, working.ActionEnabled));

        // AsUnavailable keeps the links from before the operation began, so the view still has the
        // last known links after the pipe fails.
        var unavailable = working.AsUnavailable("pipe closed");
        Assert.False(unavailable.ServiceAvailable);
        Assert.Equal(state.Links, unavailable.Links);
        Assert.Equal(("serviceUnavailable", "pipe closed", "Showing the last known link state."),
            (unavailable.ErrorCode, unavailable.ErrorMessage, unavailable.EmptyStateMessage));
    }

    [Fact]
    public void Presentation_OneUsableLinkDisablesEnable_AndRecoveryRequiredOffersRecover()
    {
        // With only one Ready link, Enable is still the action but is disabled, and the
        // Unavailable link is not preselected.
        var single = AppPresentationState.From(Diagnostics("Inactive", "Ready", "Unavailable"));
        Assert.Equal((PrimaryAction.Enable, false), (single.Action, single.ActionEnabled));
        Assert.StartsWith("At least two", single.EmptyStateMessage);
        Assert.False(single.Links[1].IsSelected);

        // RecoveryRequired changes the primary action to Recover and sets its own title.
        var recovery = AppPresentationState.From(Diagnostics("RecoveryRequired", "Ready", "Ready"));
        Assert.Equal((PrimaryAction.Recover, true, "Network recovery required"), (recovery.Action, recovery.ActionEnabled, recovery.StatusTitle));
    }

    /// <summary>
    /// ArgumentException matches none of the specific mappings and falls through to
    /// unexpectedUiError. The OperationCanceledException here is thrown while the token is None, so
    /// the refresh still runs once, unlike the cancelled-token test below.
    /// </summary>
    [Theory]
    [InlineData(typeof(OperationCanceledException), "operationCancelled")]
    [InlineData(typeof(TimeoutException), "serviceTimeout")]
    [InlineData(typeof(IOException), "serviceTransport")]
    [InlineData(typeof(InvalidDataException), "malformedResponse")]
    [InlineData(typeof(InvalidOperationException), "operationRejected")]
    [InlineData(typeof(ArgumentException), "unexpectedUiError")]
    public async Task RunAsync_MapsAFailedOperationToItsCodeAndStillRefreshes(Type exceptionType, string code)
    {
        var refreshes = 0;

        // Activator builds each exception with the message "boom", which has to reach
        // TechnicalDetails.
        var result = await new AppOperationCoordinator().RunAsync(
            _ => throw (Exception)Activator.CreateInstance(exceptionType, "boom")!,
            _ => { refreshes++; return Task.CompletedTask; },
            CancellationToken.None);

        Assert.Equal((false, code, 1), (result.Succeeded, result.ErrorCode, refreshes));
        Assert.Contains("boom", result.TechnicalDetails);
    }

    [Fact]
    public async Task RunAsync_RejectedEnableKeepsTheServiceMessageAndRecordsAFailedRefresh()
    {
        // The response's Enabled flag is false, so EnsureEnableSucceeded throws, and the service's
        // own Message must come through as the result message.
        var rejected = new EnableResponse(false, Status("Inactive", "Ready") with { Message = "At least two links are required." });

        var result = await new AppOperationCoordinator().RunAsync(
            _ => { AppOperationCoordinator.EnsureEnableSucceeded(rejected); return Task.CompletedTask; },
            _ => throw new IOException("pipe broken"),
            CancellationToken.None);

        // A failed refresh does not replace the operation's error; it is only added to the
        // technical details.
        Assert.Equal(("operationRejected", "At least two links are required."), (result.ErrorCode, result.Message));
        Assert.Contains("Status refresh also failed", result.TechnicalDetails);
    }

    [Fact]
    public async Task RunAsync_CancelledOperationSkipsTheRefresh()
    {
        using var cancellation = new CancellationTokenSource();
        var refreshed = false;

        // The operation cancels the caller's token before it throws, so RunAsync reports
        // operationCancelled and does not call the refresh.
        var result = await new AppOperationCoordinator().RunAsync(
            token => { cancellation.Cancel(); throw new OperationCanceledException(token); },
            _ => { refreshed = true; return Task.CompletedTask; },
            cancellation.Token);

        Assert.Equal("operationCancelled", result.ErrorCode);
        Assert.False(refreshed);
    }

    [Fact]
    public async Task RunAsync_SucceededOperation_ReportsSuccessOrRefreshPending()
    {
        var coordinator = new AppOperationCoordinator();

        // A clean run returns the shared Success instance. A refresh that fails after a successful
        // operation still counts as success but is flagged authoritativeRefreshPending.
        Assert.Same(AppOperationResult.Success,
            await coordinator.RunAsync(_ => Task.CompletedTask, _ => Task.CompletedTask, CancellationToken.None));
        var pending = await coordinator.RunAsync(_ => Task.CompletedTask, _ => throw new TimeoutException(), CancellationToken.None);

        Assert.Equal((true, "authoritativeRefreshPending"), (pending.Succeeded, pending.ErrorCode));
    }

    [Fact]
    public async Task TryRefreshAsync_IsSkippedWhileAnOperationHoldsTheGate()
    {
        var coordinator = new AppOperationCoordinator();
        var release = new TaskCompletionSource();
        var refreshes = 0;
        Task Refresh(CancellationToken _) { refreshes++; return Task.CompletedTask; }

        // The operation waits on release.Task and holds the gate, so TryRefreshAsync returns false
        // without refreshing. After release, RunAsync's own refresh and the later TryRefreshAsync
        // each run once, so the count is 2.
        var running = coordinator.RunAsync(_ => release.Task, Refresh, CancellationToken.None);
        Assert.False(await coordinator.TryRefreshAsync(Refresh, CancellationToken.None));
        release.SetResult();
        await running;

        Assert.True(await coordinator.TryRefreshAsync(Refresh, CancellationToken.None));
        Assert.Equal(2, refreshes);
    }

    [Fact]
    public async Task PipeProtocol_RoundTripsALengthPrefixedRequest()
    {
        var request = new ServiceRequest(ContractVersion.Current, Guid.NewGuid(), ServiceOperations.Enable,
            ContractJson.ToElement(new EnableRequest([new("link-0", 2)])));
        using var stream = new MemoryStream();

        await NamedPipeProtocol.WriteAsync(stream, request, CancellationToken.None);
        // The frame is a 4-byte little-endian length followed by the body, so the prefix equals
        // the stream length minus 4. GetBuffer exposes the stream's array from index 0.
        Assert.Equal(stream.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(stream.GetBuffer()));
        stream.Position = 0;
        var read = await NamedPipeProtocol.ReadAsync<ServiceRequest>(stream, CancellationToken.None);

        Assert.Equal((request.Version, request.RequestId, request.Operation), (read.Version, read.RequestId, read.Operation));
        // The payload travels as a JsonElement and deserializes back with ContractJson.Options,
        // keeping the weight 2.
        Assert.Equal(2, read.Payload.Deserialize<EnableRequest>(ContractJson.Options)!.Links[0].Weight);
    }

    [Fact]
    public async Task PipeProtocol_RejectsZeroAndOversizedFrameLengths()
    {
        // Zero and one byte past MaximumMessageBytes must both fail as InvalidDataException,
        // although the frame carries only four bytes after the prefix.
        foreach (var length in new[] { 0, NamedPipeProtocol.MaximumMessageBytes + 1 })
        {
            var frame = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(frame, length);

            await Assert.ThrowsAsync<InvalidDataException>(() =>
                NamedPipeProtocol.ReadAsync<ServiceRequest>(new MemoryStream(frame), CancellationToken.None));
        }
    }

    [Fact]
    public async Task Client_WithNoServiceOnThePipe_TimesOut()
    {
        // A fresh random pipe name means no server listens, so the 300 ms connect limit ends in
        // TimeoutException.
        var client = new MultiWanServiceClient(TimeSpan.FromMilliseconds(300), pipeName: "MultiWan.Tests.Absent." + Guid.NewGuid().ToString("N"));

        await Assert.ThrowsAsync<TimeoutException>(() => client.GetStatusAsync());
    }
}
