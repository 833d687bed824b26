/*
 * Runs app-level service operations one at a time through a shared one-slot gate, so enable,
 * refresh, startup and shutdown calls never overlap. RunAsync performs an operation, then
 * refreshes state from the service, and turns exceptions into an AppOperationResult carrying an
 * error code, user message and technical details. TryRefreshAsync gives up at once if the gate is
 * busy, while RunAsync, RunStartupAsync and RunShutdownAsync wait their turn. RunShutdownAsync
 * disables only in certain runtime states, then still stops the service and reports both failures
 * together.
 */
using System.IO;
using MultiWan.Contracts;

namespace MultiWan.App.Presentation;

public sealed record AppOperationResult(
    bool Succeeded,
    string? ErrorCode,
    string? Message,
    string? TechnicalDetails)
{
    public static AppOperationResult Success { get; } = new(
        true,
        null,
        null,
        null);

    /// <summary>
    /// Succeeded stays true because the operation itself finished and only the follow-up refresh
    /// failed; the details hold the refresh exception's text.
    /// </summary>
    public static AppOperationResult RefreshPending(Exception exception) => new(
        true,
        "authoritativeRefreshPending",
        "The operation completed. Waiting for the service to report the authoritative state.",
        exception.ToString());
}

public sealed class AppOperationCoordinator
{
    /// <summary>
    /// One permit shared by every async method here, so a caller holding it blocks or turns away
    /// all the others until its finally block releases it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Failure maps the InvalidOperationException to "operationRejected" and shows the status
    /// message to the user unchanged.
    /// </summary>
    public static void EnsureEnableSucceeded(EnableResponse response)
    {
        if (!response.Enabled)
        {
            throw new InvalidOperationException(response.Status.Message);
        }
    }

    public async Task<bool> TryRefreshAsync(
        Func<CancellationToken, Task> refresh,
        CancellationToken cancellationToken)
    {
        // A zero timeout makes this a non-queuing check: if any operation is running, the refresh
        // is skipped and false is returned.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(true))
        {
            return false;
        }

        try
        {
            await refresh(cancellationToken).ConfigureAwait(true);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<AppOperationResult> RunAsync(
        Func<CancellationToken, Task> operation,
        Func<CancellationToken, Task> refresh,
        CancellationToken cancellationToken)
    {
        // Unlike TryRefreshAsync, this waits for the gate, so queued operations run in turn.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            try
            {
                await operation(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // After a failed operation the service is asked for its real state instead of the
                // state being assumed; this is skipped once cancellation is requested.
                if (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await refresh(cancellationToken).ConfigureAwait(true);
                    }
                    catch (Exception refreshException)
                    {
                        return Failure(exception, refreshException);
                    }
                }

                // Reached when the follow-up refresh succeeded or was skipped, so the details hold
                // only the operation's exception.
                return Failure(exception);
            }

            try
            {
                await refresh(cancellationToken).ConfigureAwait(true);
                return AppOperationResult.Success;
            }
            catch (Exception refreshException) when (!cancellationToken.IsCancellationRequested)
            {
                return AppOperationResult.RefreshPending(refreshException);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The service is started before connecting, and both run under the gate; exceptions from
    /// either propagate unchanged.
    /// </summary>
    public async Task RunStartupAsync(
        Func<CancellationToken, Task> startService,
        Func<CancellationToken, Task> connect,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(startService);
        ArgumentNullException.ThrowIfNull(connect);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            await startService(cancellationToken).ConfigureAwait(true);
            await connect(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RunShutdownAsync(
        string runtimeState,
        Func<CancellationToken, Task> disable,
        Func<CancellationToken, Task> stopService,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeState);
        ArgumentNullException.ThrowIfNull(disable);
        ArgumentNullException.ThrowIfNull(stopService);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            var disabled = false;
            Exception? disableFailure = null;
            // Only these states attempt a disable; any other state goes straight to stopping, and
            // the method then returns false.
            if (runtimeState is "Active" or "Degraded" or "Activating"
                or "Deactivating" or "RecoveryRequired")
            {
                try
                {
                    await disable(cancellationToken).ConfigureAwait(true);
                    disabled = true;
                }
                catch (Exception exception)
                {
                    disableFailure = exception;
                }
            }

            // Stop runs even when disable failed; if both fail, one AggregateException holds both,
            // and if only disable failed, its exception is thrown after a successful stop.
            try
            {
                await stopService(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception stopFailure) when (disableFailure is not null)
            {
                throw new AggregateException(
                    "Disable and controlled service stop both failed.",
                    disableFailure,
                    stopFailure);
            }
            if (disableFailure is not null)
            {
                throw disableFailure;
            }

            return disabled;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static AppOperationResult Failure(
        Exception exception,
        Exception? refreshException = null)
    {
        // The first matching case wins and derived types match their base: a TaskCanceledException
        // yields "operationCancelled", and an ObjectDisposedException yields "operationRejected"
        // with its own message.
        var (code, message) = exception switch
        {
            OperationCanceledException => (
                "operationCancelled",
                "The operation was cancelled. MultiNet state was not assumed."),
            TimeoutException => (
                "serviceTimeout",
                "The service did not respond in time. MultiNet state was not assumed."),
            IOException => (
                "serviceTransport",
                "Communication with the Fenverix MultiNet service failed."),
            InvalidDataException => (
                "malformedResponse",
                "The service returned an invalid response."),
            InvalidOperationException => (
                "operationRejected",
                exception.Message),
            _ => (
                "unexpectedUiError",
                "The operation failed unexpectedly. The application remains available.")
        };

        var details = exception.ToString();
        if (refreshException is not null)
        {
            details +=
                $"{Environment.NewLine}Status refresh also failed:" +
                $"{Environment.NewLine}{refreshException}";
        }

        return new AppOperationResult(false, code, message, details);
    }
}
