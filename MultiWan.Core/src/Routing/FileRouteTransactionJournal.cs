using System.Text.Json;
using MultiWan.Core.Measurements;

namespace MultiWan.Core.Routing;

/// <summary>
/// Keeps one JSON file per route transaction in a directory. A save writes a temporary file and
/// then replaces the old one, so a crash leaves either the old or the new version readable. It is
/// also the operation lock: one transaction operation runs at a time.
/// </summary>
public sealed class FileRouteTransactionJournal : IRouteTransactionJournal, IRouteTransactionOperationLock
{
    private readonly string _directory;
    /// <summary>
    /// The operation lock and the file lock are separate, so a caller holding the operation lock
    /// can still save. Neither semaphore is reentrant.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    private readonly SemaphoreSlim _files = new(1, 1);

    public FileRouteTransactionJournal(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
        Directory.CreateDirectory(directory);
    }

    public async Task SaveAsync(RouteTransaction transaction, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        // An invalid transaction throws before the file lock is taken.
        RouteTransactionValidator.Validate(transaction);
        await _files.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = PathOf(transaction.TransactionId);
            if (File.Exists(path))
            {
                // The stored version must read and validate. An unreadable file makes every later
                // save of that transaction throw.
                RouteTransactionValidator.ValidateTransition(await ReadAsync(path, cancellationToken).ConfigureAwait(false), transaction);
            }

            // One temporary name per transaction is enough because saves are serialized by _files.
            // The name ends in .json.tmp, so a leftover file does not match the *.json listing.
            var temporary = path + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, transaction, MeasurementJson.Options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The data reaches the disk before the move, so the replace never exposes a file
                // whose contents were not yet written.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            _files.Release();
        }
    }

    public async Task<RouteTransaction?> LoadAsync(Guid transactionId, CancellationToken cancellationToken = default)
    {
        var path = PathOf(transactionId);
        return File.Exists(path) ? await ReadAsync(path, cancellationToken).ConfigureAwait(false) : null;
    }

    public async Task<IReadOnlyList<RouteTransaction>> LoadAllAsync(CancellationToken cancellationToken = default)
    {
        var transactions = new List<RouteTransaction>();
        // Reading in ordinal name order keeps the result deterministic. Any one unreadable file
        // fails the whole load.
        foreach (var path in Directory.GetFiles(_directory, "*.json").Order(StringComparer.Ordinal))
        {
            transactions.Add(await ReadAsync(path, cancellationToken).ConfigureAwait(false));
        }

        // The sort is stable, so transactions with equal CreatedUtc keep file-name order.
        return [.. transactions.OrderBy(transaction => transaction.CreatedUtc)];
    }

    public async ValueTask<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Disposing the returned handle releases the lock. A second acquire before that waits,
        // even on the same flow.
        return new Release(_operation);
    }

    private string PathOf(Guid transactionId) => Path.Combine(_directory, transactionId.ToString("D") + ".json");

    private static async Task<RouteTransaction> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var transaction = await JsonSerializer.DeserializeAsync<RouteTransaction>(stream, MeasurementJson.Options, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Route transaction journal '{path}' is empty.");
        RouteTransactionValidator.Validate(transaction);
        return transaction;
    }

    private sealed class Release(SemaphoreSlim semaphore) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            semaphore.Release();
            return ValueTask.CompletedTask;
        }
    }
}
