/*
 * Calls a local service over a named pipe, opening a new connection for each operation. Each
 * public method picks an operation name and a timeout and hands its payload to SendAsync.
 * SendAsync connects, writes one framed request, reads one framed response, checks it and
 * deserializes its result. Status, link and diagnostics reads use the short read timeout, and
 * enable, disable and recover use the longer mutation timeout. Parameterless reads send an empty
 * anonymous object as their payload.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using MultiWan.Contracts;

namespace MultiWan.Client;

public static class MultiWanEndpoint
{
    /// <summary>
    /// Default name taken by the constructor; a call only connects if a server is listening under
    /// this same name.
    /// </summary>
    public const string PipeName = "MultiWan.Product.v1";
}

public sealed class MultiWanServiceClient
{
    private readonly string _pipeName;
    private readonly TimeSpan _readTimeout;
    private readonly TimeSpan _mutationTimeout;

    public MultiWanServiceClient(TimeSpan? readTimeout = null, TimeSpan? mutationTimeout = null, string pipeName = MultiWanEndpoint.PipeName)
    {
        _pipeName = pipeName;
        // Unless overridden, reads get 3 seconds and mutations 60, and each budget covers connect,
        // write and read together.
        _readTimeout = readTimeout ?? TimeSpan.FromSeconds(3);
        _mutationTimeout = mutationTimeout ?? TimeSpan.FromSeconds(60);
    }

    public Task<RuntimeStatusDto> GetStatusAsync(CancellationToken token = default) =>
        SendAsync<object, RuntimeStatusDto>(ServiceOperations.GetStatus, new { }, _readTimeout, token);

    public Task<IReadOnlyList<LinkDto>> GetLinksAsync(CancellationToken token = default) =>
        SendAsync<object, IReadOnlyList<LinkDto>>(ServiceOperations.GetLinks, new { }, _readTimeout, token);

    public Task<EnableResponse> EnableAsync(EnableRequest request, CancellationToken token = default) =>
        SendAsync<EnableRequest, EnableResponse>(ServiceOperations.Enable, request, _mutationTimeout, token);

    public Task<DisableResponse> DisableAsync(DisableRequest request, CancellationToken token = default) =>
        SendAsync<DisableRequest, DisableResponse>(ServiceOperations.Disable, request, _mutationTimeout, token);

    public Task<RecoverResponse> RecoverAsync(RecoverRequest request, CancellationToken token = default) =>
        SendAsync<RecoverRequest, RecoverResponse>(ServiceOperations.Recover, request, _mutationTimeout, token);

    public Task<DiagnosticsDto> GetDiagnosticsAsync(CancellationToken token = default) =>
        SendAsync<object, DiagnosticsDto>(ServiceOperations.GetDiagnostics, new { }, _readTimeout, token);

    private async Task<TResult> SendAsync<TRequest, TResult>(
        string operation,
        TRequest payload,
        TimeSpan operationTimeout,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source is cancelled by either the caller's token or this deadline, so a
        // single token bounds every awaited step below.
        timeout.CancelAfter(operationTimeout);
        try
        {
            // The pipe targets the local machine and is disposed when the call ends;
            // Identification lets the server learn who the caller is without acting as the caller.
            await using NamedPipeClientStream pipe = new(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
            Guid requestId = Guid.NewGuid();
            await NamedPipeProtocol.WriteAsync(
                pipe,
                new ServiceRequest(ContractVersion.Current, requestId, operation, ContractJson.ToElement(payload)),
                timeout.Token).ConfigureAwait(false);
            ServiceResponse response = await NamedPipeProtocol.ReadAsync<ServiceResponse>(pipe, timeout.Token).ConfigureAwait(false);
            // The fresh GUID must come back unchanged, so a reply to some other request is
            // rejected before its result is read.
            if (response.RequestId != requestId)
            {
                throw new InvalidDataException("Service response request ID did not match.");
            }
            // A success flag without a result still counts as failure; the service's error text is
            // used when it sent one.
            if (!response.Succeeded || response.Result is null)
            {
                throw new InvalidOperationException(response.Error?.Message ?? "Service operation failed.");
            }
            return JsonSerializer.Deserialize<TResult>(response.Result.Value, ContractJson.Options)
                ?? throw new InvalidDataException("Service response did not contain the expected result.");
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && timeout.IsCancellationRequested)
        {
            // Only a cancellation caused by the deadline becomes a TimeoutException, while a
            // caller's cancellation passes through unchanged; with the 60-second default the
            // message reads "after 60 seconds", and 1.5 seconds would print as "1.5".
            throw new TimeoutException($"The service operation '{operation}' timed out after {operationTimeout.TotalSeconds:0.#} seconds.", ex);
        }
    }
}
