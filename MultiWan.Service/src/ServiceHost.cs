using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MultiWan.Client;
using MultiWan.Contracts;
using MultiWan.Core.Abstractions;
using MultiWan.Core.Product;

namespace MultiWan.Service;

/// <summary>
/// Serves the named pipe, routes network change signals to the coordinator, and runs the
/// controlled shutdown when the service stops.
/// </summary>
public sealed class ServiceHost : BackgroundService
{
    /// <summary>How long a burst of change signals is collected before one evaluation runs.</summary>
    private static readonly TimeSpan ChangeSettleDelay = TimeSpan.FromMilliseconds(500);

    private readonly ProductRuntimeCoordinator _coordinator;
    private readonly INetworkChangeMonitor _monitor;
    private readonly IConnectionSnapshotProvider _connections;
    private readonly ILogger<ServiceHost> _logger;
    private readonly string _pipeName;
    /// <summary>
    /// Initial count 0 and maximum 1: at most one evaluation is ever pending, whatever the number
    /// of signals.
    /// </summary>
    private readonly SemaphoreSlim _changeSignal = new(0, 1);

    public ServiceHost(
        ProductRuntimeCoordinator coordinator,
        INetworkChangeMonitor monitor,
        IConnectionSnapshotProvider connections,
        ILogger<ServiceHost> logger,
        string pipeName = MultiWanEndpoint.PipeName)
    {
        _coordinator = coordinator;
        _monitor = monitor;
        _connections = connections;
        _logger = logger;
        _pipeName = pipeName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _monitor.NetworkChanged += OnNetworkChanged;
        _monitor.Start();
        var changes = HandleNetworkChangesAsync(stoppingToken);
        var clients = new List<Task>();
        var pipe = CreatePipe();
        while (true)
        {
            // The next instance exists before this one connects, so a client arriving meanwhile
            // always finds the pipe listening.
            var next = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Neither instance was handed to a client, so both are disposed here.
                await pipe.DisposeAsync().ConfigureAwait(false);
                await next.DisposeAsync().ConfigureAwait(false);
                break;
            }

            // Drops finished clients so the list does not grow with every connection served.
            clients.RemoveAll(client => client.IsCompleted);
            // From here the client task owns this pipe instance and disposes it when done.
            clients.Add(ServeClientAsync(pipe, stoppingToken));
            pipe = next;
        }

        // Waits for in-flight clients and the change loop, so ExecuteAsync ends only when none of
        // them is still running.
        await Task.WhenAll([.. clients, changes]).ConfigureAwait(false);
    }

    private NamedPipeServerStream CreatePipe() => new(
        _pipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous);

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base call cancels stoppingToken and waits for ExecuteAsync or for cancellationToken.
        // Only after that are change signals detached and the coordinator shut down.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        _monitor.NetworkChanged -= OnNetworkChanged;
        _monitor.StopMonitoring();
        var result = await _coordinator.ShutdownAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Controlled shutdown: {State}, routing changed {Changed}, succeeded {Succeeded}: {Message}",
            result.State, result.RoutingChanged, result.Succeeded, result.Message);
    }

    /// <summary>
    /// The monitor may signal many times for one change, so a signal only marks that an evaluation
    /// is due; signals arriving while one is pending are absorbed by it.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        try
        {
            _changeSignal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    private async Task HandleNetworkChangesAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (true)
            {
                await _changeSignal.WaitAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(ChangeSettleDelay, stoppingToken).ConfigureAwait(false);
                // Takes any signal that arrived during the settle delay, so the same burst does
                // not start a second evaluation; signals after this point queue the next round.
                _changeSignal.Wait(0);
                try
                {
                    await _coordinator.HandleNetworkChangeAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogError(exception, "Network change evaluation failed.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                var request = await NamedPipeProtocol.ReadAsync<ServiceRequest>(pipe, stoppingToken).ConfigureAwait(false);
                var response = await DispatchAsync(request, stoppingToken).ConfigureAwait(false);
                await NamedPipeProtocol.WriteAsync(pipe, response, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or OperationCanceledException)
            {
                _logger.LogWarning(exception, "A pipe client could not be served.");
            }
        }
    }

    private async Task<ServiceResponse> DispatchAsync(ServiceRequest request, CancellationToken cancellationToken)
    {
        if (request.Version != ContractVersion.Current)
        {
            return Failure(request, "unsupportedVersion", $"Contract version {request.Version} is not supported; the service speaks {ContractVersion.Current}.");
        }

        if (!ServiceOperations.Allowlist.Contains(request.Operation))
        {
            return Failure(request, "unknownOperation", $"Operation '{request.Operation}' is not supported.");
        }

        try
        {
            // Any allowlisted operation not matched above returns diagnostics.
            object result = request.Operation switch
            {
                ServiceOperations.GetStatus => await _coordinator.GetStatusAsync(cancellationToken).ConfigureAwait(false),
                ServiceOperations.GetLinks => await _coordinator.GetLinksAsync(cancellationToken).ConfigureAwait(false),
                ServiceOperations.Enable => await _coordinator.EnableAsync(Payload<EnableRequest>(request), cancellationToken).ConfigureAwait(false),
                ServiceOperations.Disable => await _coordinator.DisableAsync(Payload<DisableRequest>(request), cancellationToken).ConfigureAwait(false),
                ServiceOperations.Recover => await _coordinator.RecoverAsync(Payload<RecoverRequest>(request), cancellationToken).ConfigureAwait(false),
                _ => new DiagnosticsDto(
                    await _coordinator.GetStatusAsync(cancellationToken).ConfigureAwait(false),
                    typeof(ServiceHost).Assembly.GetName().Version?.ToString() ?? "unknown",
                    _pipeName,
                    _monitor.IsRunning,
                    await _coordinator.AnalyzeConnectionsAsync(_connections.Capture(), cancellationToken).ConfigureAwait(false)),
            };
            // The runtime type is passed so that every member of the concrete result DTO is
            // serialized, not just those of object.
            return new ServiceResponse(ContractVersion.Current, request.RequestId, true, JsonSerializer.SerializeToElement(result, result.GetType(), ContractJson.Options), null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The status is read again so the client learns whether the failure left recovery
            // required. If that read fails, it is only logged and the flag stays false.
            var recoveryRequired = false;
            try
            {
                recoveryRequired = (await _coordinator.GetStatusAsync(cancellationToken).ConfigureAwait(false)).State
                    == nameof(ProductRuntimeState.RecoveryRequired);
            }
            catch (Exception statusException) when (statusException is not OperationCanceledException)
            {
                _logger.LogWarning(statusException, "Status after a failed operation could not be read.");
            }

            return Failure(request, "operationFailed", exception.Message, recoveryRequired);
        }
    }

    /// <summary>
    /// A JSON null payload throws here and comes back to the client as operationFailed.
    /// </summary>
    private static T Payload<T>(ServiceRequest request) =>
        request.Payload.Deserialize<T>(ContractJson.Options)
        ?? throw new InvalidDataException($"Operation '{request.Operation}' needs a {typeof(T).Name} payload.");

    private static ServiceResponse Failure(ServiceRequest request, string code, string message, bool recoveryRequired = false) =>
        new(ContractVersion.Current, request.RequestId, false, null, new OperationError(code, message, recoveryRequired));
}
