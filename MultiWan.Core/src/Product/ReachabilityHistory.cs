namespace MultiWan.Core.Product;

/// <summary>A single probe result retained in an interface's reachability window.</summary>
public sealed record ReachabilitySample(DateTimeOffset TimestampUtc, bool Succeeded, TimeSpan? Latency);

/// <summary>Immutable, point-in-time summary of an interface's reachability window.</summary>
public sealed record LinkReachabilitySummary(
    ReachabilityState State,
    double? SmoothedLatencyMilliseconds,
    double? PacketLossPercent,
    DateTimeOffset? LastSuccessUtc,
    int SampleCount);

/// <summary>Contract between the probe owners and status consumers.</summary>
public interface IReachabilityStatusProvider
{
    /// <summary>Returns a snapshot of every tracked interface's reachability summary, keyed ordinally by identity.</summary>
    IReadOnlyDictionary<string, LinkReachabilitySummary> Current { get; }

    /// <summary>Discards the history of the named interfaces; the default is an intentional no-op.</summary>
    void Reset(IReadOnlyCollection<string> interfaceIdentities) { }
}

/// <summary>Tracks a bounded reachability window per interface and derives smoothed status.</summary>
public sealed class ReachabilityHistory : IReachabilityStatusProvider
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Queue<ReachabilitySample>> _samples = new(StringComparer.Ordinal);

    /// <summary>Gets the derived status snapshot for every tracked interface.</summary>
    public IReadOnlyDictionary<string, LinkReachabilitySummary> Current
    {
        get
        {
            lock (_gate)
            {
                // Summaries are built under the lock and returned as a new dictionary, so callers
                // never see a queue while it changes.
                return _samples.ToDictionary(pair => pair.Key, pair => ReachabilityWindow.Summarize(pair.Value), StringComparer.Ordinal);
            }
        }
    }

    /// <summary>Records a sample, returns the previous and new summaries.</summary>
    public (LinkReachabilitySummary Previous, LinkReachabilitySummary Current) Add(string interfaceIdentity, ReachabilitySample sample)
    {
        lock (_gate)
        {
            // A window is created on the first sample for an identity and is kept until Reset
            // removes it.
            if (!_samples.TryGetValue(interfaceIdentity, out var window))
            {
                window = new Queue<ReachabilitySample>();
                _samples.Add(interfaceIdentity, window);
            }

            // The previous summary is taken before the enqueue so callers can spot state changes
            // caused by this sample.
            var previous = ReachabilityWindow.Summarize(window);
            window.Enqueue(sample);
            // The window holds at most six samples; the oldest are dropped first, so a seventh add
            // leaves samples two to seven.
            while (window.Count > 6)
            {
                window.Dequeue();
            }

            return (previous, ReachabilityWindow.Summarize(window));
        }
    }

    /// <summary>Discards the history of the named interfaces.</summary>
    public void Reset(IReadOnlyCollection<string> interfaceIdentities)
    {
        lock (_gate)
        {
            foreach (var identity in interfaceIdentities)
            {
                // Unknown identities are ignored; the next Add for a removed identity starts from
                // an empty window.
                _samples.Remove(identity);
            }
        }
    }
}
